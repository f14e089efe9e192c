using Windows.UI;

namespace PelnoFen.App.Ui.Controls;

/// <summary>How a selectable row is drawn.</summary>
public sealed record RowLook(Color Color, Color FocusedColor, Color? FocusedBorder);
