using Microsoft.UI.Xaml;

namespace PelnoFen.App.Ui.Controls;

/// <summary>
/// Jedan red na početnom ekranu: naslov sa opcionim tekstom desno, pa red kartica.
/// <para>Version je stanje koje mijenja izgled kartica (favorit, pregledani naslovi).</para>
/// </summary>
public sealed record RowSpec(
    string Key,
    string Title,
    string? Trailing,
    IReadOnlyList<object> Items,
    Func<object, FrameworkElement> Card,
    object? Version = null,
    double ItemHeight = 0,
    Action? Open = null);
