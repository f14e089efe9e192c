/*
 * Lays children out left to right and starts a new row when the next child would exceed the width,
 * with Spacing between items and between rows. Measure and Arrange apply the same wrap rule to
 * each child's DesiredSize, so arranged positions match the measured size.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PelnoFen.App.Ui.Screens;

/// <summary>Protočni raspored: djeca se slažu u red dok ima mjesta, pa prelaze u novi red sa zadatim razmakom.</summary>
public sealed class WrapPanel : Panel
{
    public double Spacing { get; set; } = 12;

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size availableSize)
    {
        double x = 0, y = 0, rowH = 0, used = 0;
        foreach (var child in Children)
        {
            // Children are measured without constraint, so a child wider than the panel keeps its
            // full width.
            child.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
            var size = child.DesiredSize;
            // The x > 0 check keeps an oversized child at the start of its own row instead of
            // wrapping endlessly.
            if (x > 0 && x + size.Width > availableSize.Width) { x = 0; y += rowH + Spacing; rowH = 0; }
            x += size.Width + Spacing;
            used = Math.Max(used, x - Spacing);
            rowH = Math.Max(rowH, size.Height);
        }
        // Example: width 300, spacing 12 and three children each 120 wide. The first two fill 252,
        // and the third (264+120=384) wraps. The result is 252 wide and two rows plus 12 high.
        return new(double.IsInfinity(availableSize.Width) ? used : Math.Min(used, availableSize.Width), y + rowH);
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size finalSize)
    {
        double x = 0, y = 0, rowH = 0;
        foreach (var child in Children)
        {
            var size = child.DesiredSize;
            if (x > 0 && x + size.Width > finalSize.Width) { x = 0; y += rowH + Spacing; rowH = 0; }
            child.Arrange(new(x, y, size.Width, size.Height));
            x += size.Width + Spacing;
            rowH = Math.Max(rowH, size.Height);
        }
        // Returns the whole final size, not just the extent the children use.
        return finalSize;
    }
}
