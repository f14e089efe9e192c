/*
 * Builds a TV home launcher that lays out one tile per hub section: an optional Live tile in a
 * left column, and beside it a row of the TV Shows and Movies tiles stacked above strips of the
 * remaining sections. Three state watchers feed it: Chrome features supply the entries, and
 * announcements and the device message drive the notice band. Render rebuilds the whole tile grid
 * from _entries and the hub height measured by SizeChanged, so it does nothing until both are
 * known. Focus is carried across rebuilds by AutomationId, which Tile sets to the section name,
 * while _focusPending and _lastSection steer focus back to the last opened section.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelnoFen.App.Tv;
using PelnoFen.App.Ui.BrowseByAble;
using PelnoFen.App.Ui.Controls;
using PelnoFen.App.Ui.Extensions;
using PelnoFen.App.Ui.Theming;
using PelnoFen.Core.Common;

namespace PelnoFen.App.Ui.Screens;

/// <summary>Big-tile hub launcher: one bias tile beside the stacked featured row and the remaining grid, with a logo and clock band. The last focused tile returns after opening a section.</summary>
public sealed class ClassicHomeScreen : Screen {
  /// <summary>
  /// Column count of each strip below the featured row, and the divisor used to count strip rows.
  /// </summary>
  const int SmallColumns = 4;

  readonly ScrollViewer _scroll;
  readonly Grid _tiles = new();
  readonly Grid _noticesHost = new();
  IReadOnlyList<Hub.Entry> _entries = [];
  IReadOnlyList<PelnoFen.Core.Portal.Announcement> _announcements = [];
  string? _deviceMessage;
  /// <summary>
  /// Stays true until any tile gains focus, so rebuilds before then still move focus to the last
  /// section.
  /// </summary>
  bool _focusPending = true;
  /// <summary>
  /// Set by a tile's Click; Render and FocusInitial fall back to Live while it is null.
  /// </summary>
  Section? _lastSection;
  /// <summary>
  /// Last hub height seen; Render sizes every tile from it.
  /// </summary>
  double _height;

  public ClassicHomeScreen() {
    Palette color = Theme.Colors;
    Grid root = new();
    root.Children.Add(Backdrop.Create(1));
    // The gradient overlay is not hit-testable, so it never takes pointer input from the tiles.
    root.Children.Add(new Border { IsHitTestVisible = false, Background = Theme.Vertical((0.35, Colors.Transparent), (1.0, Theme.Black(0.72f))) });
    var header = new Grid() {
      Height = 128,
      Padding = Dsl.Pad(Theme.Dimens.ScreenPaddingH, 0),
    };
    var status = Dsl.HStack(16, SectionScaffold.Status(color.Muted, true), SectionScaffold.ClockText(false, color.Highlight));
    status.HorizontalAlignment = HorizontalAlignment.Right;
    status.VerticalAlignment = VerticalAlignment.Center;
    Dsl.Add(header, Dsl.Center(SectionScaffold.AppLogo(false, 104, 104)), status);
    _scroll = new ScrollViewer {
      Content = _tiles, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, IsTabStop = false,
    };
    ScrollPivot.Attach(_scroll, _tiles);
    _tiles.Margin = Dsl.Pad(12);
    _tiles.VerticalAlignment = VerticalAlignment.Center;
    // Once focus enters the grid, later rebuilds only restore the tile that had focus rather than
    // pulling focus to the last section.
    _tiles.GotFocus += (_, _) => _focusPending = false;
    var hub = new Grid {
      Margin = new Thickness(Theme.Dimens.ScreenPaddingH + 16, 0, Theme.Dimens.ScreenPaddingH + 16, 34),
    };
    hub.Children.Add(_scroll);
    hub.SizeChanged += (_, e) => {
      // Changes under one unit are ignored, so small layout jitter does not rebuild every tile.
      if (Math.Abs(e.NewSize.Height - _height) < 1) return;
      _height = e.NewSize.Height;
      Render();
    };
    // Header and notices take their natural height; the hub gets the remaining space, and its
    // height drives the tile sizes.
    var layout = Dsl.Grid(null, "Auto,Auto,*");
    Dsl.Add(layout,
      Dsl.At(header, 0, 0),
      Dsl.At(_noticesHost, 1, 0),
      Dsl.At(hub, 2, 0));
    root.Children.Add(layout);
    var version = Dsl.Align(Dsl.Text("v" + AppConfig.VersionName, TextKind.TitleMedium, color.MutedStrong), HorizontalAlignment.Right, VerticalAlignment.Bottom);
    version.Margin = new Thickness(0, 0, Theme.Dimens.ScreenPaddingH, 10);
    root.Children.Add(version);
    Children.Add(root);

    Watch(App.State.Chrome, chrome => {
      var next = Hub.Entries(chrome.Features);
      // Only a change in the order or set of sections rebuilds; a Chrome update that yields the
      // same sections leaves the tiles and focus alone.
      if (next.Select(e => e.Section).SequenceEqual(_entries.Select(e => e.Section))) return;
      _entries = next;
      Render();
    });
    Watch(App.State.Announcements, a => { _announcements = a; RenderNotices(); });
    Watch(App.State.DeviceMessage, m => { _deviceMessage = m; RenderNotices(); });
  }

  void RenderNotices() {
    _noticesHost.Children.Clear();
    // The band stays empty when Hub.Notices returns null.
    if (Hub.Notices(_announcements, _deviceMessage) is { } notices) _noticesHost.Children.Add(notices);
  }

  void Render() {
    // With no entries or no measured height there is nothing to size, and the SizeChanged handler
    // calls Render again later.
    if (_entries.Count == 0 || _height <= 0) return;

    // The bias tile is Live when present; everything else forms the row and the grid.
    string? focused = XamlRoot is { } r
      && FocusManager.GetFocusedElement(r) is FrameworkElement f && Dsl.IsDescendantOf(f, _tiles)
      ? AutomationProperties.GetAutomationId(f) : null;
    Hub.Entry? big = _entries.FirstOrDefault(e => e.Section == Section.Live);
    var featured = _entries.Where(e => e.Section is Section.TvShows or Section.Movies).ToList();
    var rest = _entries.Where(e => e.Section is not (Section.Live or Section.TvShows or Section.Movies)).ToList();
    // For example, a height of 500 gives gap 18; with 5 other sections there are 2 strip rows,
    // featuredHeight is 74 (500 × 0.15 clamped to 74), and bigHeight is 500 − 24 − 92 × 2 = 292.
    double gap = _height < 400 ? 10 : 18;
    // The featured row sits beside the bias tile above the grid; grid rows keep a uniform height.
    int smallRows = Math.Max(1, (rest.Count + SmallColumns - 1) / SmallColumns);
    double featuredHeight = Math.Clamp(_height * 0.150, 52, 74);
    // Despite its name, bigHeight is the height of the TV Shows/Movies row, while featuredHeight
    // is the height of each strip.
    double bigHeight = Math.Clamp(_height - 24 - (featuredHeight + gap) * smallRows, 120, 330);

    // Clearing discards the focused tile, which is why its AutomationId was read first.
    _tiles.Children.Clear();
    _tiles.ColumnDefinitions.Clear();
    _tiles.ColumnSpacing = gap;
    // With Live present, the columns split 0.75 : 1.6 when there is a featured row and 1.0 : 1.6
    // otherwise; without Live, a single column holds everything.
    if (big != null) _tiles.ColumnDefinitions.Add(new() { Width = new GridLength((featured.Count > 0 ? 0.75 : 1.0), GridUnitType.Star) });
    _tiles.ColumnDefinitions.Add(new() { Width = new GridLength(big == null ? 1.0 : 1.6, GridUnitType.Star) });
    if (big is not null) {
      var tile = Tile(big, true); // the bias tile is Live
      // The Live tile spans the featured row plus one strip height and gap for each strip row; in
      // the example above, that is 292 + 184 = 476.
      tile.Height = bigHeight + (featuredHeight + gap) * smallRows;
      tile.VerticalAlignment = VerticalAlignment.Top;
      Dsl.Add(_tiles, Dsl.At(tile, 0, 0));
    }

    var smallGrid = Dsl.VStack(gap);
    if (featured.Count > 0) {
      var items = new Grid { ColumnSpacing = gap, Height = bigHeight };
      for (int i = 0; i < featured.Count; i++) items.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
      for (int i = 0; i < featured.Count; i++) Dsl.Add(items, Dsl.At(Tile(featured[i], true), 0, i));
      smallGrid.Children.Add(items);
    }
    foreach (var row in rest.Chunk(SmallColumns)) {
      var strip = new Grid { ColumnSpacing = gap, Height = featuredHeight };
      // Every strip gets all four columns even when its last chunk is shorter, so tiles keep the
      // width of the strips above.
      for (int i = 0; i < SmallColumns; i++) strip.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
      for (int i = 0; i < row.Length; i++) Dsl.Add(strip, Dsl.At(Tile(row[i], false), 0, i));
      smallGrid.Children.Add(strip);
    }
    Dsl.Add(_tiles, Dsl.At(smallGrid, 0, big == null ? 0 : 1));

    // Re-focus the tile that had focus, or the last opened section while focus is still pending.
    string? again = focused ?? (_focusPending ? (_lastSection ?? Section.Live).ToString() : null);
    // Walk the whole generated tile grid and find the tile that matches the saved AutomationId.
    var restored = again != null
      ? Dsl.Descendants(_tiles).OfType<Control>().FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == again)
      : null;
    // No tile is focused when neither a previously focused tile nor a pending section matches.
    if (restored != null) FocusWhenReady(restored);
  }

  /// <summary>
  /// Large tiles stack a centered icon over the label, and small tiles place the icon left of the
  /// label. Clicking records the section so the next rebuild or FocusInitial returns to it.
  /// </summary>
  TvSurface Tile(Hub.Entry entry, bool large) {
    Palette c = Theme.Colors;
    var label = Dsl.Text(Dsl.S(Sections.LabelKey(entry.Section)), large ? TextKind.HeadlineSmall : TextKind.TitleMedium, large ? c.Foreground : c.MutedStrong, large ? 1 : 2);
    label.FontWeight = FontWeights.Normal;
    var icon = Dsl.Icon(Hub.ClassicIcon(entry.Section), large ? 64 : 26, Colors.White);
    FrameworkElement contents;
    if (large) {
      // This is only a starting size; the SizeChanged handler below replaces it once the tile is
      // measured.
      label.FontSize = 30;
      contents = Dsl.Center(Dsl.VStack(18,
        Dsl.Center(icon),
        Dsl.Center(label)));
    } else {
      var grid = Dsl.Grid("Auto,*", null);
      grid.ColumnSpacing = 12;
      grid.Margin = Dsl.Pad(16, 0);
      Dsl.Add(grid, Dsl.At(Dsl.Center(icon), 0, 0), Dsl.At(Dsl.Align(label, HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 1));
      contents = grid;
    }
    var tile = new TvSurface {
      Click = () => { _lastSection = entry.Section; Go.Section(entry.Section); },
      Color = c.Tile,
      FocusedColor = c.Tile,
      FocusedScale = large ? 1.02f : 1.04f,
      IdleBorder = false,
      IdleGradient = false,
      Glow = false,
      Radius = Theme.Dimens.Radius,
      Content = contents,
    };
    if (!large) {
      // Small tiles brighten their label while focused.
      tile.VisualFocusChanged += f => label.Foreground = Theme.Brush(f ? c.Foreground : c.MutedStrong);
    }
    if (large) {
      // Icon and title scale with the tile's size.
      tile.SizeChanged += (_, e) => {
        // For example, a 300 × 200 tile gets an icon size of 200 × 0.42 = 84 and a label size of
        // 24, because its height is not above 220.
        double size = Math.Clamp(Math.Min(e.NewSize.Width, e.NewSize.Height) * 0.42, 40, 150);
        icon.FontSize = size;
        label.FontSize = e.NewSize.Height > 220 ? 34 : 24;
      };
    }
    // Render and FocusInitial find tiles by this value, so it must stay the section name.
    AutomationProperties.SetAutomationId(tile, entry.Section.ToString());
    AutomationProperties.SetName(tile, Dsl.S(Sections.LabelKey(entry.Section)));
    return tile;
  }

  public override void FocusInitial() {
    // Setting the flag again lets a rebuild that comes before focus lands still target the last
    // section.
    _focusPending = true;
    // Focus the tile of the last opened section, else the first tile of the hub.
    var target = Dsl.Descendants(_tiles).OfType<Control>().FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == (_lastSection ?? Section.Live).ToString())
      ?? Dsl.Descendants(_tiles).OfType<Control>().FirstOrDefault();
    // Falls back to the first Control in the grid when the last section has no tile; with no tiles
    // at all, nothing is focused.
    if (target != null) FocusWhenReady(target);
  }
}
