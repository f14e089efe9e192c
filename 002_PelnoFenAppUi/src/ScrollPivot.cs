using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using PelnoFen.App.Ui.Controls;

namespace PelnoFen.App.Ui;

/// <summary>Keyboard focus reveal policy. An ancestor marked WholeIntoView is revealed as a
/// whole instead of the focused element inside it.</summary>
public static class ScrollPivot
{
    public static readonly DependencyProperty WholeIntoViewProperty = DependencyProperty.RegisterAttached("WholeIntoView", typeof(bool), typeof(ScrollPivot), new PropertyMetadata(false));

    public static void SetWholeIntoView(UIElement element, bool value) => element.SetValue(WholeIntoViewProperty, value);

    public static void Attach(ScrollViewer scroll, FrameworkElement content)
    {
        content.BringIntoViewRequested += (_, args) =>
        {
            if (!InputMode.Keyboard || args.TargetElement is null) return;
            // A focused element inside a marked block reveals the nearest such block.
            UIElement target = args.TargetElement;
            var rect = args.TargetRect;
            for (DependencyObject? parent = target; parent is not null && parent != content; parent = VisualTreeHelper.GetParent(parent))
                if (parent is UIElement element && (bool)element.GetValue(WholeIntoViewProperty)) { target = element; rect = new(0, 0, element.ActualSize.X, element.ActualSize.Y); break; }
            // One deliberate pivot owns the page; child handling would otherwise reveal both.
            args.Handled = true;
            var transformed = target.TransformToVisual(content).TransformBounds(rect);
            var pivot = FocusList<object>.Pivot(transformed.Y, transformed.Height, scroll.ViewportHeight);
            scroll.ChangeView(null, Math.Clamp(pivot, 0, scroll.ScrollableHeight), null, false);
        };
    }
}
