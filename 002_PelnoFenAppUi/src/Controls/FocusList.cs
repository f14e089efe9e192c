/*
 * Shows a list of built items that keeps keyboard and remote focus predictable. The list is a Grid
 * holding a ScrollViewer around an ItemsRepeater whose layout follows the ListKind: a horizontal
 * row, a uniform grid, or a vertical stack by default. Every realized item carries its index in
 * Tag, which IndexOf reads back to map any focused descendant to an item. The last focused index
 * is shared state: GotFocus writes it, OnGettingFocus redirects incoming focus to it, and
 * FocusRemembered restores it. Horizontal rows also pass vertical mouse wheel to the enclosing
 * page scroller and show paging arrows while a mouse hovers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Core;

namespace PelnoFen.App.Ui.Controls;

public sealed class FocusList<T> : Grid
{
    /// <summary>
    /// One scroller per list; its axis is fixed by the kind, so OnBringIntoView and Page only ever
    /// move that axis.
    /// </summary>
    private readonly ScrollViewer _scroll;
    private readonly ItemsRepeater _repeater;
    private readonly Factory _factory;
    private readonly ListKind _kind;
    /// <summary>
    /// Arrow fields stay null for non-horizontal kinds, which UpdateArrows checks before touching
    /// them.
    /// </summary>
    private TvSurface _prevArrow;
    private TvSurface _nextArrow;
    private bool _hovered;
    private IReadOnlyList<T> _items = Array.Empty<T>();
    /// <summary>
    /// -1 means nothing has been focused yet; any other value is kept within the current item count
    /// by the Items setter.
    /// </summary>
    private int _lastFocused = -1;

    public FocusList(ListKind kind, Func<int, T, FrameworkElement> build, double spacing = 8,
        double itemWidth = 160, double itemHeight = 280, Thickness? padding = null)
    {
        _kind = kind;
        _factory = new Factory(build);
        Layout layout = kind switch
        {
            ListKind.Horizontal => new StackLayout { Orientation = Orientation.Horizontal, Spacing = spacing },
            ListKind.Grid => new UniformGridLayout
            {
                MinItemWidth = itemWidth,
                MinItemHeight = itemHeight,
                MinColumnSpacing = spacing,
                MinRowSpacing = spacing,
                ItemsJustification = UniformGridLayoutItemsJustification.Start,
                ItemsStretch = UniformGridLayoutItemsStretch.Fill
            },
            _ => new StackLayout { Orientation = Orientation.Vertical, Spacing = spacing }
        };
        _repeater = new ItemsRepeater
        {
            Layout = layout,
            ItemTemplate = _factory,
            Margin = padding ?? (kind == ListKind.Horizontal ? Dsl.Pad(12, 14) : Dsl.Pad(12, 10)),
            XYFocusKeyboardNavigation = XYFocusKeyboardNavigationMode.Enabled,
            TabFocusNavigation = KeyboardNavigationMode.Cycle
        };

        // For horizontal rows the repeater is wrapped in a transparent Grid, so wheel events over
        // the gaps between items still reach OnRowWheel.
        FrameworkElement content = _repeater;
        if (kind == ListKind.Horizontal)
        {
            // Vertical wheel over the row is handed on to the page's scroller.
            Grid host = new() { Background = new SolidColorBrush(Colors.Transparent) };
            host.Children.Add(_repeater);
            // handledEventsToo is false, so wheel input that an item already handled is not
            // redirected.
            host.AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler(OnRowWheel), false);
            content = host;
        }
        _scroll = new ScrollViewer
        {
            Content = content,
            HorizontalScrollMode = kind == ListKind.Horizontal ? ScrollMode.Enabled : ScrollMode.Disabled,
            HorizontalScrollBarVisibility = kind == ListKind.Horizontal ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Disabled,
            VerticalScrollMode = kind == ListKind.Horizontal ? ScrollMode.Disabled : ScrollMode.Enabled,
            VerticalScrollBarVisibility = kind == ListKind.Horizontal ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Hidden,
            IsTabStop = false
        };
        Children.Add(_scroll);

        // Focus entering the list goes to the remembered item.
        _repeater.GettingFocus += OnGettingFocus;
        // Keyboard-driven bring-into-view requests get a bounded scroll
        // adjustment instead of the platform's own re-centering.
        _repeater.BringIntoViewRequested += OnBringIntoView;
        // Recycled or re-prepared elements get their current repeater index here as well as in
        // Factory, so IndexOf stays correct after the items change.
        _repeater.ElementPrepared += (_, e) =>
        {
            if (e.Element is FrameworkElement fe) fe.Tag = e.Index;
        };
        // Remember the last focused item (drives focus restoration).
        _repeater.GotFocus += (_, e) =>
        {
            // Focus landing on a nested part of an item template still resolves to that item's
            // index through IndexOf.
            if (e.OriginalSource is DependencyObject dep && IndexOf(dep) is { } idx)
            {
                _lastFocused = idx;
                FocusedIndexChanged?.Invoke(idx);
            }
        };

        if (kind == ListKind.Horizontal)
        {
            AddArrows();
        }
    }

    /// <summary>
    /// Raised when focus moves onto an item.
    /// </summary>
    public event Action<int> FocusedIndexChanged;

    public IReadOnlyList<T> Items
    {
        get => _items;
        set
        {
            // The items are wrapped in Entry objects so the factory receives each item's position
            // along with the item.
            _items = value;
            // Clamps the remembered index to the new list: 7 with a new count of 5 becomes 4, and
            // an empty list gives -1.
            if (_lastFocused >= value.Count) _lastFocused = value.Count - 1;
            _repeater.ItemsSource = value.Select((item, i) => new Entry(i, item)).ToList();
            UpdateArrows();
        }
    }

    public int LastFocusedIndex => _lastFocused;

    /// <summary>Index of the item that currently holds system focus, else fallback.</summary>
    public int FocusedIndexOr(int fallback)
    {
        // Reads the real focused element from the XAML root rather than the cached index, so it
        // returns fallback while focus is outside the list.
        if (XamlRoot is { } root
            && FocusManager.GetFocusedElement(root) is DependencyObject dep
            && IndexOf(dep) is { } index)
        {
            return index;
        }
        return fallback;
    }

    public ScrollViewer ScrollViewer => _scroll;
    public ItemsRepeater Repeater => _repeater;

    public void Remember(int index) => _lastFocused = index;

    /// <summary>The realized element for <paramref name="index"/>, if built.</summary>
    public FrameworkElement ElementAt(int index)
    {
        if (index < 0 || index >= _items.Count) return null;
        return _repeater.TryGetElement(index) as FrameworkElement;
    }

    /// <summary>Moves focus onto the item at <paramref name="index"/>; returns whether it took.</summary>
    public bool FocusIndex(int index, FocusState state = FocusState.Programmatic)
    {
        if (index < 0 || index >= _items.Count) return false;
        // An unrealized item is created on demand, and UpdateLayout gives it a position before it
        // is scrolled to and focused.
        UIElement element = _repeater.TryGetElement(index) ?? _repeater.GetOrCreateElement(index);
        _repeater.UpdateLayout();
        // Items whose template root is not a Control cannot take focus, so the call reports false.
        if (element is not Control control) return false;
        // Without animation the item is already in view when Focus runs, placed about 20% in from
        // the leading edge.
        control.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0.2, HorizontalAlignmentRatio = 0.2, AnimationDesired = false });
        return control.Focus(state);
    }

    /// <summary>Restores focus to the item that was last focused.</summary>
    public bool FocusRemembered() => FocusIndex(_lastFocused >= 0 ? _lastFocused : 0);

    /// <summary>Scrolls the item at <paramref name="index"/> into view without grabbing focus.</summary>
    public void ScrollToIndex(int index, double ratio = 0.2)
    {
        if (index < 0 || index >= _items.Count) return;

        // Realizes the item if needed, so indices far outside the current viewport can still be
        // scrolled to.
        UIElement element = _repeater.GetOrCreateElement(index);
        _repeater.UpdateLayout();
        element.StartBringIntoView(new BringIntoViewOptions
        {
            VerticalAlignmentRatio = ratio,
            HorizontalAlignmentRatio = ratio,
            AnimationDesired = false
        });
    }

    /// <summary>
    /// Walks up from source until it reaches the repeater and returns the Tag of the ancestor whose
    /// parent is the repeater itself. This is the item root, which skips any int Tags set inside
    /// item templates.
    /// </summary>
    private int? IndexOf(DependencyObject source)
    {
        DependencyObject current = source;
        while (current is not null && current != _repeater)
        {
            if (current is FrameworkElement fe && fe.Tag is int index && VisualTreeHelper.GetParent(fe) == _repeater)
            {
                return index;
            }
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }

    private void OnGettingFocus(UIElement sender, GettingFocusEventArgs args)
    {
        // Focus moving within the list is left alone.
        if (args.OldFocusedElement is DependencyObject old && Dsl.IsDescendantOf(old, _repeater))
        {
            return;
        }

        // Pointer focus and focus set without a direction or device keep
        // their own target.
        if (args.FocusState == FocusState.Pointer || _lastFocused < 0 || _lastFocused >= _items.Count)
        {
            return;
        }
        // A programmatic Focus call with no direction and no device keeps its own target.
        if (args.Direction == FocusNavigationDirection.None && args.InputDevice == FocusInputDeviceKind.None)
        {
            return;
        }
        // Redirects only when the remembered item is realized and differs from the proposed
        // target; marking Handled claims the change once the swap succeeded.
        if (_repeater.TryGetElement(_lastFocused) is Control target && target != args.NewFocusedElement)
        {
            if (args.TrySetNewFocusedElement(target)) args.Handled = true;
        }
    }

    private void OnBringIntoView(UIElement sender, BringIntoViewRequestedEventArgs args)
    {
        // Pointer interaction must keep the platform's natural feedback.
        if (!InputMode.Keyboard || args.TargetElement is null) return;

        // Handling the request stops the platform's default scroll, and the list then computes its
        // own offset.
        args.Handled = true;

        // The target rect is converted into repeater coordinates; adding the repeater margin turns
        // it into an offset within the scroller's content.
        GeneralTransform transform = args.TargetElement.TransformToVisual(_repeater);
        Rect itemRect = transform.TransformBounds(args.TargetRect);

        if (_kind == ListKind.Horizontal)
        {
            double left = itemRect.X + _repeater.Margin.Left;
            double target = Pivot(left, itemRect.Width, _scroll.ViewportWidth);
            // The offset is clamped to 0..ScrollableWidth so items near either end settle at the
            // edge instead of overscrolling.
            _scroll.ChangeView(Math.Clamp(target, 0, _scroll.ScrollableWidth), null, null, disableAnimation: false);
        }
        else
        {
            double top = itemRect.Y + _repeater.Margin.Top;
            double target = Pivot(top, itemRect.Height, _scroll.ViewportHeight);
            _scroll.ChangeView(null, Math.Clamp(target, 0, _scroll.ScrollableHeight), null, disableAnimation: false);
        }

        // The list asks its own ancestors to bring it into view, so an outer page scroller still
        // reveals the row or grid as a whole.
        StartBringIntoView(new BringIntoViewOptions { AnimationDesired = true });
    }

    /// <summary>
    /// Offset that puts the target's start at 20% of the viewport. A target
    /// that fits the viewport but is larger than the remaining 80% is
    /// aligned to the far edge instead.
    /// </summary>
    internal static double Pivot(double position, double size, double container)
    {
        // With a 1000-pixel viewport the pivot is 200. A 300-pixel item at 900 gives an offset of
        // 700, which puts its start at 200. An 850-pixel item exceeds the remaining 800, so it
        // gives position minus 150 and its end meets the viewport end.
        double pivot = 0.2 * container;
        bool settled = size <= container && container - pivot < size;
        return position - (settled ? container - size : pivot);
    }

    private void AddArrows()
    {
        TvSurface MakeArrow(string glyph, int direction, HorizontalAlignment align)
        {
            var button = Buttons.IconButton(glyph, null, () => Page(direction));
            button.IsTabStop = false; // never in focus order
            button.HorizontalAlignment = align;
            button.VerticalAlignment = VerticalAlignment.Center;
            button.Margin = Dsl.Pad(4, 0);
            button.Visibility = Visibility.Collapsed;
            return button;
        }

        _prevArrow = MakeArrow("\uE76B", -1, HorizontalAlignment.Left);
        _nextArrow = MakeArrow("\uE76C", 1, HorizontalAlignment.Right);
        Children.Add(_prevArrow);
        Children.Add(_nextArrow);

        // Arrows appear only for mouse pointers; touch and pen set _hovered to false.
        PointerEntered += (_, e) => { _hovered = e.Pointer.PointerDeviceType == PointerDeviceType.Mouse; UpdateArrows(); };
        PointerExited += (_, _) => { _hovered = false; UpdateArrows(); };
        // Scroll and size changes re-evaluate the arrows, so they hide at either end of the row.
        _scroll.ViewChanged += (_, _) => UpdateArrows();
        _scroll.SizeChanged += (_, _) => UpdateArrows();
    }

    private void UpdateArrows()
    {
        if (_prevArrow is null || _nextArrow is null) return;
        // The one-pixel tolerance absorbs fractional offsets, so an arrow does not linger at an
        // end the row has effectively reached.
        _prevArrow.Visibility = (_hovered && _scroll.HorizontalOffset > 1).ToVisibility();
        _nextArrow.Visibility = (_hovered && _scroll.HorizontalOffset < _scroll.ScrollableWidth - 1).ToVisibility();
    }

    private void Page(int direction)
    {
        // Pages by 80% of the viewport. At offset 300 with a 1000-pixel viewport, going back
        // targets -500, which the clamp turns into 0.
        double target = _scroll.HorizontalOffset + direction * _scroll.ViewportWidth * 0.8;
        _scroll.ChangeView(Math.Clamp(target, 0, _scroll.ScrollableWidth), null, null);
    }

    private void OnRowWheel(object sender, PointerRoutedEventArgs e)
    {
        PointerPoint point = e.GetCurrentPoint(this);
        // Horizontal wheel and zero deltas are left for the row's own scroller.
        if (point.Properties.IsHorizontalMouseWheel || point.Properties.MouseWheelDelta == 0) return;

        // With Shift held the wheel is left to the row itself.
        if (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
            .HasFlag(CoreVirtualKeyStates.Down)) return;

        // Hand vertical wheel to the page's scroller so the row doesn't swallow it.
        if (PageScroll() is not { } page) return;
        e.Handled = true;
        WheelScroll.Vertical(page, point.Properties.MouseWheelDelta);
    }

    private ScrollViewer PageScroll()
    {
        // The nearest ancestor ScrollViewer that can scroll vertically is treated as the page; the
        // result is null when there is none, and the wheel is then not handled.
        for (var host = VisualTreeHelper.GetParent(this); host is not null; host = VisualTreeHelper.GetParent(host))
        {
            if (host is ScrollViewer { VerticalScrollMode: not ScrollMode.Disabled,
                VerticalScrollBarVisibility: not ScrollBarVisibility.Disabled } outer)
            {
                return outer;
            }
        }
        return null;
    }

    private sealed class Entry
    {
        public Entry(int index, T item) { Index = index; Item = item; }
        public int Index { get; }
        public T Item { get; }
    }

    /// <summary>
    /// Builds item elements through the supplied delegate and stamps the index into Tag, which
    /// IndexOf depends on. RecycleElement keeps nothing, so every request builds a fresh element.
    /// </summary>
    private sealed class Factory : IElementFactory
    {
        private readonly Func<int, T, FrameworkElement> _build;

        public Factory(Func<int, T, FrameworkElement> build) => _build = build;

        public UIElement GetElement(ElementFactoryGetArgs args)
        {
            Entry entry = (Entry)args.Data;
            FrameworkElement element = _build(entry.Index, entry.Item);
            element.Tag = entry.Index;
            return element;
        }

        public void RecycleElement(ElementFactoryRecycleArgs args) { }
    }
}

/// <summary>
/// Maps true to Visible and false to Collapsed, so hidden arrows take no layout space.
/// </summary>
public static class VisibilityExtensions
{
    public static Visibility ToVisibility(this bool visible) =>
        visible ? Visibility.Visible : Visibility.Collapsed;
}
