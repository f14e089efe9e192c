/*
 * Builds the home screen's tile grid from the hub entries that the current features enable, and
 * rebuilds it when the set of sections or the host height changes. The constructor subscribes to
 * three state streams. Chrome features feed _entries and Render, while announcements and the
 * device message feed RenderNotices, which redraws the notice panel above the tiles. Render needs
 * both entries and a measured height, so nothing is drawn until features have arrived and the
 * tiles host has reported its size, in either order. Focus goes back to the previously focused
 * tile, the last opened section or Live, matched by automation id.
 */
using System.Reactive.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.Portal;
using static PelnoFen.App.Ui.Dsl;

namespace PelnoFen.App.Ui.Screens;

/// <summary>
/// Classic hub layout: a tall Live tile beside the big boxes and rows of small section tiles; tile colors come from the theme.
/// </summary>
public sealed class ClassicHomeScreen : Screen
{
    /// <summary>
    /// Small tiles per row. It is also the divisor for the row count and the number of star columns
    /// each small row reserves.
    /// </summary>
    private const int SmallColumns = 4;
    private readonly Grid _tiles = new();
    private readonly Grid _noticesHost = new();
    private readonly ScrollViewer _scroll;
    private IReadOnlyList<Hub.Entry> _entries = [];
    private IReadOnlyList<Announcement> _announcements = [];
    private string? _deviceMessage;
    /// <summary>
    /// Set when a tile is clicked, so returning to this screen focuses the opened tile. While null,
    /// focus falls back to Live.
    /// </summary>
    private Section? _lastSection;
    /// <summary>
    /// Last height of the tiles host. It stays zero until the first SizeChanged, and until then
    /// Render does nothing.
    /// </summary>
    private double _height;
    /// <summary>
    /// True until any element in the tile grid takes focus. While true, Render moves focus to the
    /// remembered tile, and FocusInitial sets it again.
    /// </summary>
    private bool _focusPending = true;

    public ClassicHomeScreen()
    {
        var c = Theme.Colors;
        var root = new Grid();
        root.Children.Add(Backdrop.Create());

        // Bottom legibility scrim (behind tiles, above the backdrop).
        root.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            IsHitTestVisible = false,
            Background = Theme.Vertical((0.35, Microsoft.UI.Colors.Transparent),
                (1.0, c.IsLight ? Palette.WithAlpha(c.Background, 0.72f) : Theme.Black(0.72f))),
        });
        var layout = Grid(null, "Auto,Auto,*");
        var logo = Grid();
        logo.Height = 128;
        logo.Padding = new(Theme.Dimens.ScreenPaddingH, 0, Theme.Dimens.ScreenPaddingH, 0);
        logo.Add(Dsl.Center(SectionScaffold.AppLogo(height: 104, width: 104)));
        var topBar = HStack(16, SectionScaffold.Status(c.Muted, false), SectionScaffold.ClockText(withDate: false, c.Highlight));
        topBar.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right;
        topBar.VerticalAlignment = VerticalAlignment.Center;
        logo.Add(topBar);
        _scroll = new() { Content = _tiles, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, IsTabStop = false };
        ScrollPivot.Attach(_scroll, _tiles);
        _tiles.Margin = Pad(12);
        _tiles.VerticalAlignment = VerticalAlignment.Center;
        _tiles.GotFocus += (_, _) => _focusPending = false;
        var tilesHost = new Grid { Margin = new(Theme.Dimens.ScreenPaddingH + 16, 0, Theme.Dimens.ScreenPaddingH + 16, 34) };
        tilesHost.Children.Add(_scroll);
        tilesHost.SizeChanged += (_, e) =>
        {
            // Height changes under one pixel are ignored, so layout jitter does not rebuild the
            // tiles and reset focus.
            if (Math.Abs(e.NewSize.Height - _height) < 1) return;
            _height = e.NewSize.Height;
            Render();
        };
        layout.Add(logo, 0, 0);
        layout.Add(_noticesHost, 1, 0);
        layout.Add(tilesHost, 2, 0);
        root.Children.Add(layout);

        // Low-contrast version label, bottom-right, always visible.
        var versionLabel = Dsl.Align(
            Text($"v{AppConfig.VersionName}", TextKind.TitleMedium, Theme.Colors.MutedStrong, maxLines: 1),
            Microsoft.UI.Xaml.HorizontalAlignment.Right, VerticalAlignment.Bottom);
        versionLabel.Margin = new(0, 0, Theme.Dimens.ScreenPaddingH, 10);
        root.Children.Add(versionLabel);
        Children.Add(root);
        // Features settle at startup (async resolve). Rebuild only when the hub's sections change —
        // a refresh with the same sections must not re-render and steal remote focus.
        Watch(App.State.Chrome, chrome =>
        {
            var next = Hub.Entries(chrome.Features);
            // Only the section sequence is compared, so a change to descriptions alone does not
            // rebuild.
            if (next.Select(e => e.Section).SequenceEqual(_entries.Select(e => e.Section))) return;
            _entries = next;
            Render();
        });
        Watch(App.State.Announcements, a => { _announcements = a; RenderNotices(); });
        Watch(App.State.DeviceMessage, m => { _deviceMessage = m; RenderNotices(); });
    }

    private void RenderNotices()
    {
        _noticesHost.Children.Clear();
        // Notices returns null when there is nothing to show, which leaves the host empty.
        if (Hub.Notices(_announcements, _deviceMessage) is { } notices) _noticesHost.Children.Add(notices);
    }

    private void Render()
    {
        // Both the features watch and the size handler call Render, so whichever arrives second
        // draws the first layout.
        if (_entries.Count == 0 || _height <= 0) return;
        // Remember which tile owns focus so a relayout (async features resolve, size change)
        // puts it back on the same tile.
        string? focusedId = XamlRoot != null && FocusManager.GetFocusedElement(XamlRoot) is FrameworkElement fe && Dsl.IsDescendantOf(fe, _tiles) ? AutomationProperties.GetAutomationId(fe) : null;
        var live = _entries.FirstOrDefault(e => e.Section == Section.Live);
        var big = _entries.Where(e => e.Section is Section.Movies or Section.Series).ToList();
        var smalls = _entries.Where(e => e.Section is not (Section.Live or Section.Movies or Section.Series)).ToList();
        // 10 when the height is below 400, 18 otherwise.
        double gap = _height < 400 ? 10 : 18;
        // Ceiling division: 7 small sections give (7 + 3) / 4 = 2 rows. With no small sections,
        // one row's height is still reserved.
        int rows = Math.Max(1, (smalls.Count + SmallColumns - 1) / SmallColumns);
        double smallHeight = Math.Clamp(_height * 0.15, 52, 74);
        // The big boxes take the height left over by the small rows, within a floor and a ceiling.
        double bigHeight = Math.Clamp(_height - 24 - (smallHeight + gap) * rows, 120, 330);
        _tiles.Children.Clear();
        _tiles.ColumnDefinitions.Clear();
        _tiles.ColumnSpacing = gap;
        // The Live column takes 0.75 against 1.6 when Movies or Series boxes sit beside it, and 1
        // against 1.6 when only small rows do.
        if (live != null) _tiles.ColumnDefinitions.Add(new() { Width = new(big.Count == 0 ? 1 : 0.75, GridUnitType.Star) }); // portrait column
        _tiles.ColumnDefinitions.Add(new() { Width = new(live == null ? 1 : 1.6, GridUnitType.Star) }); // content column
        if (live != null)
        {
            var portrait = Tile(live, large: true);
            // Box height plus one small row and gap per row equals the stacked content's height
            // when big boxes are present. In the example above that is 292 + 92 * 2 = 476.
            portrait.Height = bigHeight + (smallHeight + gap) * rows;
            portrait.VerticalAlignment = VerticalAlignment.Top;
            _tiles.Add(portrait, 0, 0);
        }
        var content = VStack(gap);
        if (big.Count > 0)
        {
            var boxes = new Grid { ColumnSpacing = gap, Height = bigHeight };
            for (int i = 0; i < big.Count; i++)
            {
                boxes.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                boxes.Add(Tile(big[i], large: true), 0, i);
            }
            content.Children.Add(boxes);
        }
        foreach (var row in smalls.Chunk(SmallColumns))
        {
            var rowGrid = new Grid { ColumnSpacing = gap, Height = smallHeight };
            // All four columns are always defined, so a partly filled last row keeps its tiles as
            // wide as in full rows.
            for (int i = 0; i < SmallColumns; i++) rowGrid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            for (int i = 0; i < row.Length; i++) rowGrid.Add(Tile(row[i], large: false), 0, i);
            content.Children.Add(rowGrid);
        }
        // Without Live, the content goes into column 0, the only column.
        _tiles.Add(content, 0, live != null ? 1 : 0);
        // Focus already inside the grid wins. Otherwise focus moves only while still pending, to
        // the last opened section or Live, and if that tile is not shown no focus is set here.
        var toFocus = focusedId ?? (_focusPending ? (_lastSection ?? Section.Live).ToString() : null);
        if (toFocus != null)
        {
            var tile = _tiles.Descendants().OfType<Microsoft.UI.Xaml.Controls.Control>().FirstOrDefault(c =>
                AutomationProperties.GetAutomationId(c) == toFocus);
            if (tile != null) FocusWhenReady(tile);
        }
    }

    private TvSurface Tile(Hub.Entry entry, bool large)
    {
        var c = Theme.Colors;
        var label = Text(S(Sections.LabelKey(entry.Section)), large ? TextKind.LabelLarge : TextKind.TitleMedium,
            large ? c.Foreground : c.MutedStrong, maxLines: large ? 1 : 2);
        label.FontWeight = FontWeights.Normal;
        var icon = Icon(Hub.ClassicIcon(entry.Section), large ? 64 : 26, c.Foreground);
        FrameworkElement content;
        if (large)
        {
            label.FontSize = 30;
            content = Dsl.Center(VStack(18, Dsl.Center(icon), Dsl.Center(label)));
        }
        else
        {
            var row = Grid("Auto,*");
            row.ColumnSpacing = 12;
            row.Margin = new(16, 0, 16, 0);
            row.Add(Dsl.Center(icon), 0, 0);
            row.Add(Dsl.Align(label, Microsoft.UI.Xaml.HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 1);
            content = row;
        }

        var tile = new TvSurface
        {
            Click = () => { _lastSection = entry.Section; Go.Section(entry.Section); },
            Color = c.Tile, FocusedColor = c.Tile,
            FocusedScale = large ? 1.02f : 1.04f,
            IdleBorder = false, IdleGradient = false, Glow = false,
            Radius = Theme.Dimens.Radius,
            Content = content,
        };
        // Small labels switch to the foreground color only while the tile shows focus.
        if (!large) tile.VisualFocusChanged += f => label.Foreground = Theme.Brush(f ? c.Foreground : c.MutedStrong);
        if (large)
        {
            // Scale glyph and type with the tile size so the content never overflows its edges.
            tile.SizeChanged += (_, e) =>
            {
                // The glyph takes 42% of the shorter side within 40–150; for example, a 300 by 292
                // tile gets 122.64. The label size of 30 set above holds only until the first size
                // change.
                icon.FontSize = Math.Clamp(Math.Min(e.NewSize.Width, e.NewSize.Height) * 0.42, 40, 150);
                label.FontSize = e.NewSize.Height > 220 ? 34 : 24;
            };
        }
        // The automation id doubles as the key that Render and FocusInitial use to find this tile.
        AutomationProperties.SetAutomationId(tile, entry.Section.ToString());
        AutomationProperties.SetName(tile, S(Sections.LabelKey(entry.Section)));
        return tile;
    }

    public override void FocusInitial()
    {
        // Set again so that a later Render, for example after features arrive, also moves focus.
        _focusPending = true;
        // Prefers the tile of the last opened section or Live, and otherwise the first control in
        // the grid. If the grid is still empty nothing is focused here, and the pending flag lets
        // Render do it.
        var first = _tiles.Descendants().OfType<Microsoft.UI.Xaml.Controls.Control>().FirstOrDefault(c =>
            AutomationProperties.GetAutomationId(c) == (_lastSection ?? Section.Live).ToString())
            ?? _tiles.Descendants().OfType<Microsoft.UI.Xaml.Controls.Control>().FirstOrDefault();
        if (first != null) FocusWhenReady(first);
    }
}
