/*
 * Builds a settings screen as a grid of cards, one per settings section, each with an optional
 * status line taken from the current SettingsData. A card's click either runs an immediate action
 * on SettingsParts or opens a dialog built from one of its row builders. Render rebuilds the whole
 * card grid from the data it is given and keeps that data, so the SizeChanged handler can rebuild
 * when the grid's width crosses a column threshold. FocusFirst may be called before any card
 * exists; it then sets a flag that the next Render honours.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.Playback;
using PelnoFen.Core.Portal;
using PelnoFen.Core.Settings;
using Windows.UI;

namespace PelnoFen.App.Ui.Screens;

/// <summary>
/// The classic centered settings hub: a tile grid that, on activation,
/// opens its section as an in-app overlay.
/// </summary>
internal sealed class ClassicSettingsLayout : Grid
{
    /// <summary>
    /// One value per card; the Tiles array below sets the order in which the cards appear.
    /// </summary>
    private enum Tile
    {
        Parental,
        HiddenCategories,
        Account,
        Language,
        Layout,
        Subtitles,
        LiveFormat,
        Player,
        Playback,
        Epg,
        Refresh,
        ClearCache,
        Device,
        SpeedTest,
        Sync,
        About,
    }

    /// <summary>
    /// Display order of the cards; labels are string keys passed through Dsl.S, and Render drops
    /// the Sync entry when SyncEnabled is false.
    /// </summary>
    private static readonly (Tile Tile, string Label, string Icon)[] Tiles =
    [
        (Tile.Parental, "settings_parental", "\uE72E"),
        (Tile.HiddenCategories, "settings_hidden_categories", "\uED1A"),
        (Tile.Account, "settings_account", "\uE77B"),
        (Tile.Language, "settings_language", "\uF2B7"),
        (Tile.Layout, "settings_appearance", "\uE80A"),
        (Tile.Subtitles, "settings_subtitles", "\uE7F0"),
        (Tile.LiveFormat, "settings_stream_format", "\uE7F4"),
        (Tile.Player, "settings_player", "\uE768"),
        (Tile.Playback, "settings_playback", "\uEC4A"),
        (Tile.Epg, "nav_epg", "\uE787"),
        (Tile.Refresh, "settings_refresh_short", "\uE72C"),
        (Tile.ClearCache, "settings_clear_cache_short", "\uE74D"),
        (Tile.Device, "settings_device", "\uE946"),
        (Tile.SpeedTest, "speed_test_title", "\uEC4A"),
        (Tile.Sync, "sync_title", "\uE895"),
        (Tile.About, "settings_about", "\uEA18"),
    ];

    private readonly SettingsParts _parts;
    private readonly TextBlock _deviceLine;
    private readonly TextBlock _versionLine;
    private readonly Grid _tiles = new();
    private readonly ScrollViewer _scroll;

    /// <summary>
    /// Last data passed to Render; it stays null until the first Render, which keeps the
    /// SizeChanged handler from rebuilding before then.
    /// </summary>
    private SettingsData? _data;
    /// <summary>
    /// Column count used by the last Render, compared against the count for a new width to decide
    /// whether a rebuild is needed.
    /// </summary>
    private int _columns;
    /// <summary>
    /// Set when FocusFirst finds no cards yet; Render checks it after building and calls
    /// FocusFirst, which clears it.
    /// </summary>
    private bool _focusFirstPending;

    /// <summary>
    /// Lays out three rows (header, scrolling card grid, device and version lines), but creates no
    /// cards; they first appear when Render is called.
    /// </summary>
    public ClassicSettingsLayout(SettingsParts parts)
    {
        _parts = parts;
        var c = Theme.Colors;
        Children.Add(Backdrop.Create(1));

        var title = Dsl.Text(Dsl.S("nav_settings"), TextKind.HeadlineMedium);
        title.FontWeight = FontWeights.Normal;
        var header = new Grid { Height = 92 };
        Dsl.Add(header,
            Dsl.Align(SectionScaffold.ClassicBackButton(Go.Back), HorizontalAlignment.Left, VerticalAlignment.Center),
            Dsl.Center(title),
            Dsl.Align(SectionScaffold.ClockText(false, c.Highlight), HorizontalAlignment.Right, VerticalAlignment.Center));

        _deviceLine = Dsl.Bold(Dsl.Text("", TextKind.TitleMedium));
        _versionLine = Dsl.Bold(Dsl.Text("", TextKind.TitleMedium));
        var infoLines = Dsl.VStack(0, Dsl.Center(_deviceLine), Dsl.Center(_versionLine));
        infoLines.Margin = Dsl.Pad(0, 14);

        _tiles.ColumnSpacing = 14;
        _tiles.RowSpacing = 14;
        _tiles.VerticalAlignment = VerticalAlignment.Center;
        _tiles.Margin = Dsl.Pad(4, 10);
        _scroll = new ScrollViewer
        {
            Content = _tiles,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            IsTabStop = false,
        };
        ScrollPivot.Attach(_scroll, _tiles);

        var content = Dsl.Grid(null, "Auto,*,Auto");
        content.Margin = Dsl.Pad(48, 0);
        Dsl.Add(content, Dsl.At(header, 0, 0), Dsl.At(_scroll, 1, 0), Dsl.At(infoLines, 2, 0));
        Children.Add(content);
        _tiles.SizeChanged += (_, e) =>
        {
            // Same thresholds as Render: 960 or wider gives 4 columns, 620 to 959 gives 3,
            // anything narrower 2. A rebuild happens only when the count changes, so widening from
            // 700 to 800 keeps 3 and does nothing, while 1000 switches to 4.
            var columns = e.NewSize.Width >= 960 ? 4 : e.NewSize.Width >= 620 ? 3 : 2;
            if (columns != _columns && _data is not null) Render(_data);
        };
    }

    public void Render(SettingsData d)
    {
        _data = d;
        // Shows only the first eight characters of InstallId, upper-cased; shorter ids are shown
        // unchanged.
        _deviceLine.Text = Dsl.S("device_id_label") + ": " +
            (d.InstallId.Length >= 8 ? d.InstallId[..8].ToUpperInvariant() : d.InstallId);
        _versionLine.Text = $"{Dsl.S("settings_app_version")}: {AppConfig.VersionName} ({AppConfig.VersionCode})";

        // Before layout ActualWidth is 0, so 1100 is assumed, giving 4 columns; the SizeChanged
        // handler corrects this once the real width is known.
        var width = _tiles.ActualWidth > 0 ? _tiles.ActualWidth : 1100;
        var columns = width >= 960 ? 4 : width >= 620 ? 3 : 2;
        _columns = columns;
        var tiles = Tiles.Where(t => t.Tile != Tile.Sync || d.SyncEnabled).ToList();

        // Everything is cleared and rebuilt, so earlier cards and any focus on them are discarded.
        _tiles.Children.Clear();
        _tiles.ColumnDefinitions.Clear();
        _tiles.RowDefinitions.Clear();
        for (var c = 0; c < columns; c++)
            _tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Ceiling division: 16 cards in 3 columns give (16 + 2) / 3 = 6 rows, each 84 pixels tall.
        var rows = (tiles.Count + columns - 1) / columns;
        for (var r = 0; r < rows; r++)
            _tiles.RowDefinitions.Add(new RowDefinition { Height = new GridLength(84) });

        for (var i = 0; i < tiles.Count; i++)
        {
            var (tile, label, icon) = tiles[i];
            var status = Status(tile, d);
            // The lambda captures this iteration's tile, so each card opens its own section.
            var card = TileView(label, icon, status, () => Open(tile));
            // Ids take the form "tile." plus the enum name, for example "tile.Account", which is
            // what FindTile matches against.
            AutomationProperties.SetAutomationId(card, "tile." + tile);
            // Row-major placement: with 4 columns, index 5 lands in row 1, column 1.
            Dsl.Add(_tiles, Dsl.At(card, i / columns, i % columns));
        }
        if (_focusFirstPending) FocusFirst();
    }

    /// <summary>The focusable tile grid.</summary>
    public FrameworkElement TilesHost => _tiles;

    /// <summary>
    /// The tile whose automation id is <paramref name="id"/>.
    /// </summary>
    public Control? FindTile(string id) =>
        _tiles.Children.OfType<Control>()
            .FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == id);

    /// <summary>
    /// Returns false only when a loaded first card refuses focus; a deferred focus and the no-cards
    /// case both report true.
    /// </summary>
    public bool FocusFirst()
    {
        _focusFirstPending = false;
        if (_tiles.Children.OfType<Control>().FirstOrDefault() is { } first)
        {
            if (first.IsLoaded) return first.Focus(FocusState.Programmatic);
            // Declared before assignment so the handler can unsubscribe itself, making the
            // deferred focus happen once.
            RoutedEventHandler? onLoaded = null;
            onLoaded = (_, _) =>
            {
                first.Loaded -= onLoaded;
                first.Focus(FocusState.Programmatic);
            };
            first.Loaded += onLoaded;
            return true;
        }
        _focusFirstPending = true;
        return true;
    }

    /// <summary>
    /// Gives the status line shown under a card, or null for cards without one; HiddenCategories
    /// sums the counts across all entries of HiddenCounts.
    /// </summary>
    private static string? Status(Tile tile, SettingsData d) => tile switch
    {
        Tile.Account => d.Playlists.Active is { } p ? PlaylistLabels.Name(p) : null,
        Tile.Layout => SettingsParts.LayoutOptions().FirstOrDefault(o => o.Value == d.Style).Label,
        Tile.Language => SettingsParts.LanguageOptions().FirstOrDefault(o => o.Value == d.Prefs.Language).Label,
        Tile.Subtitles => Dsl.S(d.Prefs.SubtitlesEnabled ? "on" : "off"),
        Tile.LiveFormat => d.Prefs.LiveFormat switch
        {
            LiveFormat.Ts => Dsl.S("settings_live_format_ts"),
            LiveFormat.Hls => Dsl.S("settings_live_format_hls"),
            _ => Dsl.S("settings_live_format_auto_short"),
        },
        Tile.HiddenCategories => SettingsParts.HiddenCountText(d.HiddenCounts.Values.Sum()),
        Tile.Sync => Dsl.S(d.Sync.Linked ? "on" : "off"),
        _ => null,
    };

    private static TvSurface TileView(string label, string icon, string? status, Action onClick)
    {
        var c = Theme.Colors;
        // Without a status line the label may wrap to two lines; with one it is held to a single
        // line so the status fits below it.
        var text = Dsl.Text(Dsl.S(label), TextKind.TitleMedium, null, status is null ? 2 : 1);
        text.FontWeight = FontWeights.Normal;
        var lines = Dsl.VStack(0,
            text,
            status is null ? null : Dsl.Text(status, TextKind.LabelMedium, c.Highlight));
        lines.VerticalAlignment = VerticalAlignment.Center;

        var row = Dsl.Grid("Auto,*", null);
        row.ColumnSpacing = 16;
        row.Margin = Dsl.Pad(20, 0);
        Dsl.Add(row,
            Dsl.At(Dsl.Center(Dsl.Icon(icon, 30)), 0, 0),
            Dsl.At(lines, 0, 1));

        // Focused and idle colours are the same value, so the colour does not change when the card
        // gains focus.
        var surface = new TvSurface
        {
            Click = onClick,
            Color = c.Tile,
            FocusedColor = c.Tile,
            FocusedScale = 1.03f,
            IdleBorder = false,
            IdleGradient = false,
            Glow = false,
            Radius = Theme.Dimens.Radius,
            Content = row,
        };
        // The accessible name is the localized label alone, without the status text.
        AutomationProperties.SetName(surface, Dsl.S(label));
        return surface;
    }

    private void Open(Tile tile)
    {
        // Refresh, ClearCache and SpeedTest act at once and return; every other tile falls through
        // to open a dialog.
        switch (tile)
        {
            case Tile.Refresh: _parts.RefreshContent(); return;
            case Tile.ClearCache: _parts.ClearCache(); return;
            case Tile.SpeedTest:
                SpeedTestDialog.Show();
                return;
        }
        // The cast on the first arm fixes the tuple's delegate type, letting the method groups in
        // later arms convert to it. The default arm covers About and any tile not listed;
        // Subtitles, Sync and About get 820 wide dialogs, the rest 720.
        var (title, width, build) = tile switch
        {
            Tile.Parental => (Dsl.S("settings_parental"), 720d, (Func<SettingsData, RowLook, IEnumerable<FrameworkElement>>)_parts.Parental),
            Tile.HiddenCategories => (Dsl.S("settings_hidden_categories"), 720d, _parts.HiddenCategoriesRows),
            Tile.Account => (Dsl.S("settings_account"), 720d, _parts.Account),
            Tile.Language => (Dsl.S("settings_language"), 720d, _parts.LanguageChoices),
            Tile.Layout => (Dsl.S("settings_appearance"), 720d, _parts.LayoutChoices),
            Tile.Subtitles => (Dsl.S("settings_subtitles"), 820d, _parts.Subtitles),
            Tile.LiveFormat => (Dsl.S("settings_live_format"), 720d, _parts.LiveFormatChoices),
            Tile.Player => (Dsl.S("settings_player"), 720d, _parts.PlayerChoices),
            Tile.Playback => (Dsl.S("settings_playback"), 720d, _parts.PlaybackToggles),
            Tile.Epg => (Dsl.S("nav_epg"), 720d, _parts.EpgSettings),
            Tile.Device => (Dsl.S("settings_device"), 720d, _parts.Device),
            Tile.Sync => (Dsl.S("sync_title"), 820d, _parts.SyncPanel),
            _ => (Dsl.S("settings_about"), 820d, _parts.About),
        };
        // Hands over the row builder itself rather than built rows, together with the title and
        // width.
        _parts.ShowLiveDialog(title, width, build);
    }
}
