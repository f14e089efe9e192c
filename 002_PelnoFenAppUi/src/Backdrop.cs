using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PelnoFen.App.Ui;

/// <summary>
/// The bottom layer of a screen: the palette's background over the window's brand backdrop, at an
/// opacity that lets the backdrop show through (1 hides it).
/// </summary>
public static class Backdrop
{
    public static FrameworkElement Create(double opacity = 0.85) => new Grid
    {
        Background = Theme.Brush(Theme.Colors.Background, (float)opacity),
        IsHitTestVisible = false,
    };

    /// <summary>A shade from the left edge, so text on that side stays readable over an image.</summary>
    public static FrameworkElement LeftShade() => new Grid
    {
        Background = Theme.Horizontal((0, Theme.Colors.Background), (0.6, Palette.WithAlpha(Theme.Colors.Background, 0.6f)), (1, Colors.Transparent)),
        IsHitTestVisible = false,
    };
}
