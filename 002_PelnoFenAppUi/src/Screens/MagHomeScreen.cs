/*
 * Home menu: a horizontal row of section tiles built from the server's feature set. A title and
 * description line under the row follows the focused tile, and a notice strip sits above it,
 * between a top bar and a hint bar. Three watched states feed the screen: Chrome decides the tile
 * set, while Announcements and DeviceMessage refill the notice strip. RenderMenu rebuilds the row
 * when the entries change or the stage height changes the tile size. It restores the last index
 * and takes focus only if the menu already had it or initial focus is still pending. Each tile
 * restyles itself on visual focus changes, with one of two looks chosen by palette.FromLook.
 */
using PelnoFen.App.Ui.Controls;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelnoFen.Core.I18n;
using PelnoFen.Core.Portal;
using System.Numerics;
using Windows.UI;

namespace PelnoFen.App.Ui.Screens;

/// <summary>
/// Landing menu: a wide row of tiles, one per section, with the focused section's title and
/// description shown beneath it. OK on a tile opens that section. The notification strip sits
/// above the row whenever the portal has anything to show.
/// </summary>
public sealed class MagHomeScreen : Screen
{
    private readonly FocusList<Hub.Entry> _menu;
    private readonly TextBlock _title, _description;
    private readonly Grid _noticesHost = new();
    private IReadOnlyList<Hub.Entry> _entries = [];
    private IReadOnlyList<Announcement> _announcements = [];
    private string? _deviceMessage;
    /// <summary>
    /// Index restored after each rebuild and by FocusInitial; updated by focus moves in the row and
    /// by tile clicks.
    /// </summary>
    private int _lastIndex;
    /// <summary>
    /// Tile edge length, read by MenuItem when tiles are built, so a new value only shows after
    /// RenderMenu rebuilds the row.
    /// </summary>
    private double _itemSize = 150;
    /// <summary>
    /// True until the menu first receives focus, and set again by FocusInitial, so that the first
    /// RenderMenu takes focus even though nothing in the menu is focused yet.
    /// </summary>
    private bool _focusPending = true;

    public MagHomeScreen()
    {
        var c = Theme.Colors;
        _title = Dsl.Bold(Dsl.Text("", TextKind.HeadlineSmall, c.Highlight));
        _description = Dsl.Text("", TextKind.TitleMedium, c.MutedStrong);
        _menu = new FocusList<Hub.Entry>(ListKind.Horizontal, (_, entry) => MenuItem(entry),
            spacing: 34, itemWidth: 160, itemHeight: 280, padding: Dsl.Pad(90, 30));
        _menu.GotFocus += (_, _) => _focusPending = false;
        _menu.FocusedIndexChanged += i =>
        {
            // Ignores indices outside the current entries, such as -1 or an index left from a
            // longer list.
            if (i is < 0 || i >= _entries.Count) return;
            _lastIndex = i;
            ShowCurrent(_entries[i]);
        };

        var stage = new Grid();
        var column = Dsl.VStack(6, _menu, Dsl.Center(_title), Dsl.Center(_description));
        column.VerticalAlignment = VerticalAlignment.Center;
        stage.Children.Add(column);
        // Scale the tiles to the window.
        stage.SizeChanged += (_, e) =>
        {
            // Tiles take 40% of the stage height, kept between 84 and 150: a 300-pixel stage gives
            // 120, a 500-pixel stage is capped at 150, and a 150-pixel stage is raised to 84.
            var size = Math.Clamp(e.NewSize.Height * 0.40, 84, 150);
            // Changes under one pixel do not trigger a rebuild.
            if (Math.Abs(size - _itemSize) < 1) return;
            _itemSize = size;
            RenderMenu();
        };
        var root = new Grid();
        root.Children.Add(Backdrop.Create());
        var content = Dsl.Grid(rows: "Auto,Auto,*,Auto");
        Dsl.Add(content,
            Dsl.At(SectionScaffold.MagTopBar(App.State.Chrome.Value.AppName, onBack: null), 0, 0),
            Dsl.At(_noticesHost, 1, 0),
            Dsl.At(stage, 2, 0),
            Dsl.At(SectionScaffold.MagHintBar([new MagHint(MagKey.Ok, Dsl.S("mag_hint_open")), new MagHint(MagKey.Arrows, Dsl.S("mag_hint_navigate"))]), 3, 0));
        root.Children.Add(content);
        Children.Add(root);

        // React to the server's setup: the tile set depends on what's configured.
        Watch(App.State.Chrome, chrome =>
        {
            var entries = Hub.Entries(chrome.Features);
            // Rebuilds only when the ordered section list differs; a Chrome update with the same
            // sections keeps the existing tiles and focus.
            if (entries.Select(e => e.Section).SequenceEqual(_entries.Select(e => e.Section))) return;
            _entries = entries;
            RenderMenu();
        });
        Watch(App.State.Announcements, a =>
        {
            _announcements = a;
            RenderNotices();
        });
        Watch(App.State.DeviceMessage, m =>
        {
            _deviceMessage = m;
            RenderNotices();
        });
    }

    /// <summary>Shown (or removed) whenever the portal's announcements, or a device alert, change.</summary>
    private void RenderNotices()
    {
        _noticesHost.Children.Clear();
        // A null result leaves the strip empty, which removes any earlier notice.
        if (Hub.Notices(_announcements, _deviceMessage) is { } notices)
            _noticesHost.Children.Add(notices);
    }

    private void ShowCurrent(Hub.Entry entry)
    {
        _title.Text = Dsl.S(Sections.LabelKey(entry.Section)).ToUpper(Strings.Culture);
        _description.Text = Dsl.S(entry.Description);
    }

    private void RenderMenu()
    {
        // Nothing is built until entries arrive; size changes before then only update _itemSize.
        if (_entries.Count == 0) return;
        // Checked before Items is replaced, so it reflects whether focus sat on one of the old
        // tiles.
        var hadFocus = XamlRoot is { } root &&
                       FocusManager.GetFocusedElement(root) is DependencyObject f && f.IsDescendantOf(_menu);
        // For a 150-pixel tile the row is 270 pixels tall, leaving room for the 1.16 focus scale.
        _menu.Height = _itemSize * 1.8; // headroom for the focus zoom
        _menu.Items = _entries;
        // Clamped because the new entry list may be shorter than the one _lastIndex came from.
        var index = Math.Clamp(_lastIndex, 0, _entries.Count - 1);
        _menu.Remember(index);
        ShowCurrent(_entries[index]);
        if (hadFocus || _focusPending)
            DispatcherQueue.TryEnqueue(() => _menu.FocusIndex(index));
    }

    private Microsoft.UI.Xaml.FrameworkElement MenuItem(Hub.Entry entry)
    {
        var palette = Theme.Colors;
        // Captured so all parts of the tile use one size, even if _itemSize changes later.
        var size = _itemSize;
        var box = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(palette.FromLook ? Theme.Dimens.Radius : 8),
            BorderThickness = new Thickness(1),
            Child = Dsl.Center(Dsl.Icon(Sections.Icon(entry.Section), size * 0.47, Microsoft.UI.Colors.White))
        };
        var label = Dsl.Bold(Dsl.Text(Dsl.S(Sections.LabelKey(entry.Section)).ToUpper(Strings.Culture),
            TextKind.LabelLarge, palette.MutedStrong));
        label.Width = size + 20; // lets labels breathe past the tile
        label.TextAlignment = TextAlignment.Center;
        var column = Dsl.VStack(size * 0.09, Dsl.Center(box), Dsl.Center(label));

        // Applies idle or focused styling; called once with false at build time and again on every
        // visual focus change.
        void Style(bool focused)
        {
            if (palette.FromLook)
            {
                box.Background = Theme.Brush(focused ? palette.MenuActive : palette.MenuPanel);
                box.BorderBrush = Theme.Brush(focused ? palette.Focus ?? palette.MenuActiveText : palette.BorderStrong);
                if (box.Child is FontIcon icon)
                    icon.Foreground = Theme.Brush(focused ? palette.MenuActiveText : palette.MenuText);
                label.Foreground = Theme.Brush(focused ? palette.Highlight : palette.MenuText);
            }
            else
            {
                box.Background = Theme.Vertical(focused
                    ? [(0, palette.CtaFocused), (1, palette.PrimaryDeep)]
                    : [(0, Palette.Lerp(palette.Bar, palette.Primary, 0.1f)), (1, palette.BarDeep)]);
                box.BorderBrush = Theme.Brush(focused ? palette.Highlight : palette.BorderStrong);
                label.Foreground = Theme.Brush(focused ? palette.Highlight : palette.MutedStrong);
            }
            box.BorderThickness = new Thickness(focused ? 3 : 1);
            // The 1.16 zoom is animated by ScaleTransition and grows from the CenterPoint kept at
            // the box's middle.
            box.Scale = focused ? new Vector3(1.16f, 1.16f, 1) : Vector3.One;
            // A focused tile's circle grows, so its label gets more room below it.
            column.Spacing = focused ? size * 0.16 : size * 0.09;
        }

        box.ScaleTransition = new Vector3Transition { Duration = TimeSpan.FromMilliseconds(150) };
        box.SizeChanged += (_, e) =>
            box.CenterPoint = new Vector3((float)e.NewSize.Width / 2, (float)e.NewSize.Height / 2, 0);

        // The surface's own focus visuals are turned off (transparent colors, no glow, scale 1),
        // so only Style shows focus.
        var button = new TvSurface
        {
            Click = () =>
            {
                // The index is looked up by section in the current entries, so returning to the
                // menu restores this tile.
                _lastIndex = _entries.ToList().FindIndex(e => e.Section == entry.Section);
                Go.Section(entry.Section);
            },
            Color = Microsoft.UI.Colors.Transparent,
            FocusedColor = Microsoft.UI.Colors.Transparent,
            FocusedBorderColor = Microsoft.UI.Colors.Transparent,
            IdleBorder = false,
            IdleGradient = false,
            Glow = false,
            FocusedScale = 1f,
            Content = column
        };
        button.VisualFocusChanged += Style;
        button.GotFocus += (_, _) => ShowCurrent(entry);
        button.PointerEntered += (_, _) => ShowCurrent(entry);
        Style(false);
        AutomationProperties.SetName(button, Dsl.S(Sections.LabelKey(entry.Section)));
        return button;
    }

    public override void FocusInitial()
    {
        // Setting the flag first means a RenderMenu that runs later, once entries arrive, still
        // takes focus.
        _focusPending = true;
        if (_entries.Count > 0) DispatcherQueue.TryEnqueue(() => _menu.FocusIndex(Math.Clamp(_lastIndex, 0, _entries.Count - 1)));
    }
}
