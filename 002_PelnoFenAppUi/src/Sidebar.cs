/*
 * Builds the left navigation rail, a narrow strip of section icons that widens to show the
 * wordmark and labels while keyboard focus is inside it or a mouse hovers over it. The constructor
 * lays out the header, a scrolling list of enabled sections and a bottom Settings slot. It then
 * wires focus and pointer events that all feed UpdateExpanded. Item builds each button, records it
 * in _items for showing and hiding labels, and keeps the current section's button in _selected,
 * which the GettingFocus handler uses as the target for keyboard focus entering from outside.
 */
using PelnoFen.Core.Settings;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using Windows.Foundation;

namespace PelnoFen.App.Ui;

public sealed class Sidebar : Grid
{
    private readonly Border _panel;
    private readonly FrameworkElement _logoWide;
    private readonly FrameworkElement _logoMark;
    /// <summary>
    /// Pairs each button with its label, so UpdateExpanded can toggle every label and realign every
    /// button's content together.
    /// </summary>
    private readonly List<(Controls.TvSurface Button, TextBlock Label)> _items = new();
    /// <summary>
    /// This stays null when the current section has no button here, and then focus redirection is
    /// off.
    /// </summary>
    private Controls.TvSurface? _selected;
    private bool _focusInside, _hovered;
    /// <summary>
    /// Static and so shared by every Sidebar: a mouse click sets it, and PointerEntered on any
    /// instance won't expand until a PointerExited clears it.
    /// </summary>
    private static bool _collapsedAfterClick;

    public Sidebar(Section current, Action<Section> navigate)
    {
        var c = Theme.Colors;
        var d = Theme.Dimens;

        HorizontalAlignment = HorizontalAlignment.Left;
        _panel = new Border
        {
            Width = d.SidebarCollapsed,
            Background = Theme.Brush(c.Sidebar),
            BorderBrush = Theme.Brush(c.Border),
            BorderThickness = new(0, 0, 1, 0),
        };
        _logoWide = SectionScaffold.AppLogo(wordmark: true, width: 170, height: 30);
        _logoMark = SectionScaffold.AppLogo(wordmark: false, width: 34, height: 34);
        var header = new Grid { Height = d.TopBarHeight, Padding = Dsl.Pad(20, 8, 12, 0) };
        _logoWide.HorizontalAlignment = HorizontalAlignment.Left;
        _logoMark.HorizontalAlignment = HorizontalAlignment.Left;
        // The rail starts collapsed with only the square mark showing.
        _logoWide.Visibility = Visibility.Collapsed;
        header.Add(_logoWide, _logoMark);

        var features = App.State.Chrome.Value.Features;
        var sections = Sections.All.Where(s => Sections.Enabled(s, features)).ToList();
        var middle = Dsl.VStack(4);
        middle.Padding = Dsl.Pad(12);
        // Settings is kept out of the middle list and is always built into the bottom slot,
        // regardless of the enabled filter.
        foreach (var section in sections.Where(s => s != Section.Settings))
            middle.Children.Add(Item(section, current, navigate));

        var bottom = Dsl.VStack(0, Item(Section.Settings, current, navigate));
        bottom.Padding = Dsl.Pad(12, 8);
        // Rows: header, divider, the section list taking the remaining height, divider, Settings.
        var root = Dsl.Grid(null, "Auto,Auto,*,Auto,Auto");
        root.Add(
            header.At(0),
            Dsl.HLine(c.Border).At(1),
            new ScrollViewer { Content = middle, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, IsTabStop = false }.At(2),
            Dsl.HLine(c.Border).At(3),
            bottom.At(4));
        _panel.Child = root;
        Children.Add(_panel);

        GettingFocus += (_, args) =>
        {
            // Moves between elements already inside the rail pass through untouched.
            if (args.OldFocusedElement is DependencyObject previous && Dsl.IsDescendantOf(previous, this)) return;
            // Focus arriving with no navigation direction from an element outside the window's
            // content tree is cancelled where the platform allows it.
            if (args.OldFocusedElement is DependencyObject { } previousChrome && XamlRoot?.Content is { } page
                && !Dsl.IsDescendantOf(previousChrome, page)
                && args.Direction == Microsoft.UI.Xaml.Input.FocusNavigationDirection.None
                && args.TryCancel())
            {
                args.Handled = true;
                return;
            }
            // Pointer-driven focus is left alone so that a click lands on the clicked item.
            if (args.FocusState == FocusState.Pointer || _selected is null) return;
            if (args.NewFocusedElement != _selected && args.TrySetNewFocusedElement(_selected))
                args.Handled = true;
        };
        GotFocus += (_, _) => { _focusInside = true; UpdateExpanded(); };
        LostFocus += (_, _) =>
        {
            // LostFocus is routed, so moving between two items also arrives here; checking the
            // newly focused element keeps _focusInside true in that case.
            var focused = XamlRoot is null ? null : Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
            _focusInside = focused is not null && Dsl.IsDescendantOf(focused, this);
            UpdateExpanded();
        };
        // Only a mouse pointer expands the rail, so touch and pen leave _hovered false.
        PointerEntered += (_, e) => { _hovered = e.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Mouse && !_collapsedAfterClick; UpdateExpanded(); };
        PointerExited += (_, _) => { _hovered = false; _collapsedAfterClick = false; UpdateExpanded(); };
    }

    private void UpdateExpanded()
    {
        // Focus expands the rail only in keyboard mode; after a mouse click puts InputMode in
        // pointer mode, the rail stays collapsed unless it is hovered.
        var expanded = (_focusInside && InputMode.Keyboard) || _hovered;
        var d = Theme.Dimens;
        _panel.Width = expanded ? d.SidebarExpanded : d.SidebarCollapsed;
        _logoWide.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        _logoMark.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
        foreach (var (button, text) in _items)
        {
            text.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            ((FrameworkElement)button.Content).HorizontalAlignment = expanded ? HorizontalAlignment.Left : HorizontalAlignment.Center;
            ((FrameworkElement)button.Content).Margin = expanded ? Dsl.Pad(15, 0) : Dsl.Pad(0);
        }
    }

    private Controls.TvSurface Item(Section section, Section current, Action<Section> navigate)
    {
        var c = Theme.Colors;
        // Computed once at build time and not updated later in this class.
        var selected = section == current;
        var icon = Dsl.Icon(Sections.Icon(section), 20);
        var text = Dsl.Text(Dsl.S(Sections.LabelKey(section)), TextKind.BodyLarge);
        text.Visibility = Visibility.Collapsed;
        var panel = Dsl.HStack(14, icon.Center(), text.Center());
        panel.HorizontalAlignment = HorizontalAlignment.Center;
        var button = new Controls.TvSurface
        {
            Content = panel,
            Click = () =>
            {
                // With pointer input the rail collapses at once and stays collapsed while the
                // pointer remains over it; with keyboard input, focus keeps it open.
                if (!InputMode.Keyboard)
                {
                    _collapsedAfterClick = true;
                    _hovered = false;
                    UpdateExpanded();
                }
                navigate(section);
            },
            Height = 44,
            Radius = Theme.Dimens.ButtonRadius,
            Color = Microsoft.UI.Colors.Transparent,
            FocusedColor = c.MenuFocus,
            FocusedBorderColor = c.Focus ?? Microsoft.UI.Colors.Transparent,
            SelectedColor = c.MenuActive,
            FocusedOverSelected = true,
            IdleBorderColor = Palette.WithAlpha(c.MenuActive, 0.28f),
            FocusedScale = 1f,
            IdleBorder = selected && !c.FromLook,
            IdleGradient = false,
            FocusOnPointer = false,
        };
        button.SetSelected(selected);
        void tint(bool focused)
        {
            // TV rail states: accent capsule = focused (its own states),
            // white capsule = current section, plain text otherwise.
            var ink = focused ? c.MenuFocusText : selected ? c.MenuActiveText : c.MenuText;
            icon.Foreground = Theme.Brush(ink);
            // The label differs from the icon only for the current, unfocused item, which uses
            // MenuActiveLabel.
            text.Foreground = Theme.Brush(selected && !focused ? c.MenuActiveLabel : ink);
        }

        // Paints the idle colors before any focus change arrives.
        tint(false);
        button.VisualFocusChanged += tint;
        // Name and tooltip carry the label, so the item stays identifiable while collapsed with
        // its text hidden.
        AutomationProperties.SetName(button, Dsl.S(Sections.LabelKey(section)));
        ToolTipService.SetToolTip(button, Dsl.S(Sections.LabelKey(section)));
        if (selected) _selected = button;
        _items.Add((button, text));
        return button;
    }
}
