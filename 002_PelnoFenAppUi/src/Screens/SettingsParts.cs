/*
 * Builds the WinUI elements of the settings screen from a SettingsData snapshot. Cards yields each
 * titled section in display order. The section methods (Account, Device, Subtitles and the rest)
 * return element sequences that are reused inside side panels, where a RowLook restyles their
 * rows. Every row or button gets an automation id, and the live panels use these ids to put
 * keyboard focus back after a rebuild. Changes are sent through Prefs and never mutate a row in
 * place; the rows show a new value only when they are built again from fresh data. One open panel
 * is tracked in _dialog and _refreshDialog, and most actions call CloseDialog first so a new
 * dialog or a window rebuild does not sit on top of it.
 */
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PelnoFen.Core;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.I18n;
using PelnoFen.Core.Playback;
using PelnoFen.Core.Portal;
using PelnoFen.Core.Settings;
using PelnoFen.App.Ui.Controls;

namespace PelnoFen.App.Ui.Screens;

/// <summary>
/// The settings sections and their choice panels, built from the current settings data.
/// </summary>
public sealed class SettingsParts
{
    /// <summary>
    /// Shared services; Prefs, Session, Catalog, Epg, Images and Portal are all reached through
    /// this field.
    /// </summary>
    private readonly AppServices _s;
    /// <summary>
    /// Passed unchanged to SyncUi.Panel when the sync section is built.
    /// </summary>
    private readonly SyncController _sync;
    /// <summary>
    /// Returns the current settings or null. It is called anew on every panel rebuild and in
    /// PickPlayer, so those see the latest data rather than the snapshot a section was built from.
    /// </summary>
    private readonly Func<SettingsData?> _data;

    /// <summary>The dialog behind the current choice, for in-place refresh.</summary>
    private Action? _refreshDialog;

    /// <summary>
    /// Handle of the panel opened by ShowLiveDialog; CloseDialog closes it and clears it. Panels
    /// opened by other methods are not stored here.
    /// </summary>
    private DialogHandle? _dialog;

    /// <summary>
    /// Only stores its arguments; nothing is built until Cards or a section method is enumerated.
    /// </summary>
    internal SettingsParts(AppServices services, SyncController sync, Func<SettingsData?> data)
    {
        _s = services;
        _sync = sync;
        _data = data;
    }

    /// <summary>Rebuild the open choice dialog.</summary>
    public void Refresh() => _refreshDialog?.Invoke();

    /// <summary>Every settings section in its display order, with its title.</summary>
    internal IEnumerable<(string Title, FrameworkElement Content)> Cards(SettingsData d)
    {
        // Section methods get a null look here, so their rows fall back to the plain card colours;
        // the panels pass a real RowLook instead.
        yield return (Dsl.S("settings_account"), Column(Account(d, null)));
        yield return (Dsl.S("settings_device"), Column(Device(d, null)));
        // The sync section is yielded only when SyncEnabled is set, so the card count and order
        // change with that flag.
        if (d.SyncEnabled) yield return (Dsl.S("sync_title"), Column(SyncPanel(d, null)));
        yield return (Dsl.S("settings_player"), Column(PlayerCard(d)));
        yield return (Dsl.S("settings_subtitles"), Column(Subtitles(d, null)));
        yield return (Dsl.S("settings_appearance"), Column(Appearance(d)));
        yield return (Dsl.S("settings_content"), Column(ContentCard(d)));
        yield return (Dsl.S("settings_hidden_categories"), Column(HiddenCategoriesRows(d, null)));
        // Language has no section method of its own: its chips are built inline, and a pick goes
        // to SetLanguage, which rebuilds the whole window.
        yield return (Dsl.S("settings_language"),
            Column([Chips("lang", LanguageOptions(), d.Prefs.Language, SetLanguage)]));
        yield return (Dsl.S("settings_parental"), Column(Parental(d, null)));
        yield return (Dsl.S("settings_about"), Column(About(d, null)));
    }

    /// <summary>
    /// Spacing is zero because the rows carry their own vertical margins, for example the Pad(0, 3)
    /// that Row sets.
    /// </summary>
    private static StackPanel Column(IEnumerable<FrameworkElement> items)
    {
        var column = new StackPanel { Spacing = 0 };
        foreach (var item in items)
            column.Children.Add(item);
        return column;
    }

    /// <summary>One card: the title above its content on the card surface.</summary>
    public static FrameworkElement Card(string title, FrameworkElement content)
    {
        // The card fill is a vertical gradient from CardTop at offset 0 to Card at offset 1, under
        // a one-pixel border and large corner radius.
        var colors = Theme.Colors;
        var card = new Border();
        card.Background = Theme.Vertical((0, colors.CardTop), (1, colors.Card));
        card.BorderBrush = Theme.Brush(colors.Border);
        card.BorderThickness = new Thickness(1);
        card.CornerRadius = new CornerRadius(Theme.Dimens.RadiusLarge);
        card.Padding = Dsl.Pad(20);
        card.Child = Dsl.VStack(12, Dsl.Text(title, TextKind.TitleLarge), content);
        return card;
    }

    /// <summary>One label/value line inside a card.</summary>
    public static FrameworkElement InfoRow(string label, string value)
    {
        // The label column is a fixed 220 wide and the value takes the rest, so labels of
        // different lengths still line the values up; the Device portal row reuses the same 220
        // width.
        var row = Dsl.Grid("220,*");
        row.Margin = Dsl.Pad(0, 4);
        Dsl.Add(row,
            Dsl.At(Dsl.Text(label, TextKind.BodyMedium, Theme.Colors.Muted), 0, 0),
            Dsl.At(Dsl.Text(value, TextKind.BodyMedium, null, 2), 0, 1));
        return row;
    }

    /// <summary>Settings hint line under a card or dialog.</summary>
    public static FrameworkElement Note(string text, double top = 6) =>
        Dsl.Margin(Dsl.Text(text, TextKind.BodySmall, Theme.Colors.Subtle, 4), 0, top, 0, 0);

    /// <summary>
    /// Settings rows share the dark card skin, so the remote focus highlight lands on the
    /// same surfaces everywhere. The id is the row's automation id.
    /// </summary>
    private static TvSurface Row(string id, Action onClick, FrameworkElement content,
        RowLook? look, double height = 52)
    {
        // Each colour falls back to the card palette when look is null or the look leaves that
        // colour unset; FocusedBorderColor may stay null.
        var colors = Theme.Colors;
        var row = new TvSurface { Click = onClick, MinHeight = height, Margin = Dsl.Pad(0, 3) };
        row.Color = look?.Color ?? colors.Card;
        row.FocusedColor = look?.FocusedColor ?? colors.CardFocused;
        row.FocusedBorderColor = look?.FocusedBorder;
        // A slight scale and no glow keep focus feedback subtle on wide rows; RowButton uses a
        // larger scale for its small buttons.
        row.FocusedScale = 1.01f;
        row.Glow = false;
        row.Radius = Theme.Dimens.Radius;
        row.Content = Dsl.Margin(content, 14, 0);
        // Focus restoration in ShowLiveDialog and ShowHiddenCategories matches on this id, so it
        // must stay the same for the same row across rebuilds.
        AutomationProperties.SetAutomationId(row, id);
        return row;
    }

    /// <summary>An option row: label on the left, current value and a chevron on the right.</summary>
    public static TvSurface ValueRow(string id, string label, string value, Action onClick, RowLook? look)
    {
        var colors = Theme.Colors;
        // Three columns: the label stretches, while the current value and the chevron take only
        // their own width at the right edge.
        var content = Dsl.Grid("*,Auto,Auto");
        content.ColumnSpacing = 6;
        Dsl.Add(content,
            Dsl.At(Dsl.Align(Dsl.Text(label, TextKind.LabelLarge), HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 0),
            Dsl.At(Dsl.Align(Dsl.Text(value, TextKind.LabelLarge, colors.Muted), HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 1),
            Dsl.At(Dsl.Center(Dsl.Icon("\uE76C", 16, colors.Subtle)), 0, 2));
        var row = Row(id, onClick, content, look);
        // The accessible name is the label alone; the current value is not part of it.
        AutomationProperties.SetName(row, label);
        return row;
    }

    /// <summary>
    /// A toggle row: the whole row flips the setting, the pill states it. The icon leads.
    /// </summary>
    public static TvSurface ToggleRow(string id, string label, bool on, Action onToggle,
        RowLook? look, string? icon = null)
    {
        var colors = Theme.Colors;
        // The first column is Auto, so when no icon is given it collapses to zero width and the
        // label starts at the left edge.
        var content = Dsl.Grid("Auto,*,Auto");
        if (icon != null)
            Dsl.Add(content, Dsl.At(Dsl.Margin(Dsl.Center(Dsl.Icon(icon, 22)), 0, 0, 14, 0), 0, 0));
        Dsl.Add(content,
            Dsl.At(Dsl.Align(Dsl.Text(label, TextKind.LabelLarge), HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 1),
            Dsl.At(Dsl.Center(Buttons.Pill(Dsl.S(on ? "on" : "off"), on ? colors.Success : colors.Subtle)), 0, 2));
        // Clicking runs onToggle only; the row does not flip its own pill, so the new state shows
        // once the row is built again from updated data.
        var row = Row(id, onToggle, content, look);
        AutomationProperties.SetName(row, label);
        return row;
    }

    /// <summary>
    /// A card-sized row with its own controls: icon, label (and optional second line),
    /// then the control (a stepper or a swatch row). Rows without controls use ValueRow/ToggleRow.
    /// </summary>
    private static FrameworkElement ControlRow(string label, string? value, string? icon,
        FrameworkElement controls, RowLook? look)
    {
        // The result is a plain Border, not a TvSurface, so the row itself takes no focus; focus
        // lands on the controls placed in its third column.
        var colors = Theme.Colors;
        var content = Dsl.Grid("Auto,*,Auto");
        content.ColumnSpacing = 12;
        if (icon != null)
            Dsl.Add(content, Dsl.At(Dsl.Center(Dsl.Icon(icon, 22)), 0, 0));
        Dsl.Add(content,
            Dsl.At(Dsl.Align(Dsl.VStack(0,
                    Dsl.Text(label, TextKind.LabelLarge),
                    value == null ? null : Dsl.Text(value, TextKind.LabelMedium, colors.Highlight)),
                HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 1),
            Dsl.At(Dsl.Center(controls), 0, 2));
        // MinHeight 56 and the Pad(0, 3) margin match the spacing of the clickable rows so mixed
        // lists line up; when value is null, null is passed in place of the second text line.
        return new Border
        {
            MinHeight = 56,
            Margin = Dsl.Pad(0, 3),
            Background = Theme.Brush(look?.Color ?? colors.Card),
            CornerRadius = new CornerRadius(Theme.Dimens.Radius),
            Padding = Dsl.Pad(14, 6),
            Child = content,
        };
    }

    /// <summary>A small control button: a − or + stepper, or a colour swatch.</summary>
    private static TvSurface RowButton(string id, UIElement content,
        Action onClick, RowLook? look, string? name = null)
    {
        // Fixed 52 by 42 with a white tint; the 1.06 focus scale is larger than a row's 1.01 so
        // the small target still shows focus clearly.
        var button = new TvSurface
        {
            Click = onClick,
            Width = 52,
            Height = 42,
            Radius = Theme.Dimens.RadiusSmall,
            Color = Theme.White(0.1f),
            FocusedColor = Theme.White(0.22f),
            FocusedBorderColor = look?.FocusedBorder,
            FocusedScale = 1.06f,
            IdleBorder = false,
            IdleGradient = false,
            Glow = false,
            Content = content,
        };
        AutomationProperties.SetAutomationId(button, id);
        // The name is optional; when given it becomes both the accessible name and the tooltip,
        // which for the − and + glyph buttons and the colour swatches is their only text.
        if (name != null)
        {
            AutomationProperties.SetName(button, name);
            ToolTipService.SetToolTip(button, name);
        }
        return button;
    }

    /// <summary>A shared action button carrying its test id.</summary>
    private static TvSurface IdButton(string id, string text, Action onClick,
        string? icon = null, TvButtonStyle style = TvButtonStyle.Secondary, bool enabled = true)
    {
        // Wraps Buttons.Button and only adds the automation id, which is also what focus
        // restoration looks for.
        var button = Buttons.Button(text, onClick, icon, style, enabled);
        AutomationProperties.SetAutomationId(button, id);
        return button;
    }

    /// <summary>Option chips; the selected one is marked.</summary>
    private static FrameworkElement Chips<T>(string id, IReadOnlyList<(T Value, string Label)> options,
        T selected, Action<T> onSelect)
    {
        // Chip ids are the prefix plus the option index, such as "lang.0" and "lang.1", so they
        // follow list order and change if the options are reordered.
        var layout = new WrapPanel { Spacing = 10, Margin = Dsl.Pad(0, 4) };
        for (var i = 0; i < options.Count; i++)
        {
            var (value, label) = options[i];
            // The default comparer handles null, so for languages a selected value of null marks
            // the first, device-language chip as chosen.
            var chip = Buttons.Chip(label, EqualityComparer<T>.Default.Equals(value, selected),
                () => onSelect(value));
            AutomationProperties.SetAutomationId(chip, $"{id}.{i}");
            layout.Children.Add(chip);
        }
        return layout;
    }

    /// <summary>
    /// Options as rows for the choice panels: the selected one is marked, and
    /// every row shares the dark card skin.
    /// </summary>
    private static IEnumerable<FrameworkElement> ChoiceList<T>(
        string id, IReadOnlyList<(T Value, string Label)> options, T selected,
        Action<T> onSelect, RowLook? look)
    {
        // An iterator: rows are created only as the sequence is enumerated, and each panel rebuild
        // enumerates it again and gets new rows.
        for (var i = 0; i < options.Count; i++)
        {
            var (value, label) = options[i];
            var row = Dialogs.OptionRow(label, EqualityComparer<T>.Default.Equals(value, selected),
                () => onSelect(value), look);
            AutomationProperties.SetAutomationId(row, $"{id}.{i}");
            // The margin is set after OptionRow returns, so it replaces whatever margin that row
            // came with.
            row.Margin = Dsl.Pad(0, 3);
            yield return row;
        }
    }

    /// <summary>The three appearance layouts, with their translated names.</summary>
    public static IReadOnlyList<(UiStyle Value, string Label)> LayoutOptions() =>
    [
        (UiStyle.Modern, Dsl.S("ui_style_modern")),
        (UiStyle.Classic, Dsl.S("ui_style_classic")),
        (UiStyle.Mag, Dsl.S("ui_style_mag")),
    ];

    /// <summary>Interface language; null follows the device.</summary>
    public static IReadOnlyList<(string? Value, string Label)> LanguageOptions() =>
    [
        (null, Dsl.S("settings_language_system")),
        ("en", "English"),
        ("bs", "Bosanski"),
        ("hr", "Hrvatski"),
        ("sr", "Srpski"),
    ];

    /// <summary>How live channels play: decide per channel, or force one transport.</summary>
    public static IReadOnlyList<(LiveFormat Value, string Label)> LiveFormatOptions() =>
    [
        (LiveFormat.Auto, Dsl.S("settings_live_format_auto")),
        (LiveFormat.Ts, Dsl.S("settings_live_format_ts")),
        (LiveFormat.Hls, Dsl.S("settings_live_format_hls")),
    ];

    /// <summary>The hidden-categories row label: empty state or a count.</summary>
    public static string HiddenCountText(int count) =>
        count == 0 ? Dsl.S("hidden_categories_none") : Dsl.P("hidden_categories_count", count, count);

    /// <summary>Translated label of a player choice; an unknown external player shows its file name.</summary>
    private static string PlayerLabel(string choice, IReadOnlyList<ExternalPlayer> external)
    {
        // "builtin_sw" is matched before anything else; any other choice for which ExternalProgram
        // gives no path is shown as the built-in player.
        if (choice == "builtin_sw") return Dsl.S("player_choice_builtin_sw");
        var path = PlayerChoice.ExternalProgram(choice);
        if (path == null) return Dsl.S("player_choice_builtin");
        // A stored path is matched to a found player case-insensitively; with no match the label
        // is the file name without extension, so a choice for a path ending in "app.exe" shows
        // "app".
        return external.FirstOrDefault(p => string.Equals(p.Path, path, StringComparison.OrdinalIgnoreCase))?.Label
               ?? Path.GetFileNameWithoutExtension(path);
    }

    // -- Pane content --------------------------------------------------------

    private void Done() => Toasts.Show(Dsl.S("settings_done"));

    /// <summary>
    /// Fire-and-forget: the change runs on the app scope under the "Settings" tag and the caller
    /// does not wait for it.
    /// </summary>
    private void Prefs(Func<UserPreferences, Task> change) =>
        AppScope.Launch(_ => change(_s.Prefs), "Settings");

    /// <summary>Put the content list into its loading state.</summary>
    public void RefreshContent() => App.Window?.ShowListLoading(true);

    /// <summary>
    /// Ask for an update. The dialog rebuilds when the check starts and when the answer
    /// lands, so the checking label clears.
    /// </summary>
    private void CheckForUpdates()
    {
        // Check returns true when a check starts, and the dialog is rerendered at once so the
        // button shows its checking label. When the result arrives the callback rerenders again,
        // closes the open panel if a new version is available, and then shows the result.
        if (UpdateUi.Check(result =>
        {
            Rerender?.Invoke(); // re-render the dialog (this screen's settings parts)
            if (result is UpdateCheck.Checked { Kind: UpdateKind.NewAvailable })
                CloseDialog();
            UpdateUi.ShowResult(result, true);
        })) Rerender?.Invoke();
    }

    /// <summary>Rebuild callback for dialogs, set by the screen that owns this section.</summary>
    internal Action? Rerender { get; set; }

    /// <summary>Clear image, detail and EPG caches.</summary>
    public void ClearCache() => AppScope.Launch(async _ =>
    {
        // The image, detail and guide caches are cleared one after another. The last import time
        // is then reset to 0, and the toast is queued on the window's dispatcher so it runs on the
        // UI thread; with no window there is no toast.
        await _s.Images.Clear();
        await _s.Catalog.ClearDetails();
        await _s.Epg.Clear();
        await _s.Prefs.SetEpgLastImport(0);
        App.Window?.DispatcherQueue.TryEnqueue(Done);
    }, "Settings");

    /// <summary>Pull and import the full programme guide (EPG) now; the result is reported after.</summary>
    private void RefreshEpg() => AppScope.Launch(async _ =>
    {
        // The XMLTV address comes from the portal config and is null when no config is loaded; the
        // toast is "done" only when the import result reports success.
        var result = await _s.Epg.ImportXmltvNow(_s.Portal.Config.Value?.Player.EpgXmltvUrl);
        App.Window?.DispatcherQueue.TryEnqueue(() => Toasts.Show(Dsl.S(result.IsSuccess
            ? "settings_done"
            : "error_epg_unavailable")));
    }, "Settings");

    /// <summary>Sync the portal now, then refresh the account state.</summary>
    private void SyncPortal() => AppScope.Launch(async _ =>
    {
        // The portal sync is awaited first, so RefreshAuth runs after it has finished.
        await _s.Session.SyncNow();
        _s.Session.RefreshAuth();
    }, "Settings");

    /// <summary>Switch the interface language; <c>null</c> follows the device again.</summary>
    private void SetLanguage(string? tag) => AppScope.Launch(async _ =>
    {
        // The preference is saved first. On the UI thread the string table is then switched,
        // remote strings are told, the panel is closed and the window rebuilt, so the rebuild
        // reads the new language.
        await _s.Prefs.SetLanguage(tag);
        App.Window?.DispatcherQueue.TryEnqueue(() =>
        {
            Strings.SetLanguage(tag);
            _s.RemoteStrings.OnLanguageChanged();
            CloseDialog();
            App.Window?.Rebuild();
        });
    }, "Settings");

    /// <summary>
    /// The panel is closed before the style is saved, so it is not left open over a layout that is
    /// about to change.
    /// </summary>
    private void SetStyle(UiStyle style)
    {
        CloseDialog();
        Prefs(p => p.SetUiStyle(style));
    }

    // -- Sections -------------------------------------------------------

    /// <summary>Playlists first (list + add/remove), then the active one's status and actions.</summary>
    internal IEnumerable<FrameworkElement> Account(SettingsData d, RowLook? look)
    {
        // The playlists heading appears only when at least one playlist exists; the add button and
        // note are always shown.
        var lists = d.Playlists;
        if (lists.All.Count > 0)
            yield return Dsl.Margin(Dsl.Text(Dsl.S("win_settings_playlists"), TextKind.TitleSmall, Theme.Colors.Muted),
                0, 0, 0, 4);
        foreach (var playlist in lists.All)
            yield return PlaylistRow(playlist, playlist.Key == lists.Active?.Key, look);
        var actions = new WrapPanel { Margin = Dsl.Pad(0, 8, 0, 0) };
        actions.Children.Add(IdButton("acc.add", Dsl.S("win_playlist_add"), AddPlaylist,
            icon: "\uE710"));
        // The remove button appears only when the active playlist is a manual one, and the pattern
        // hands that playlist to the click handler.
        if (lists.Active is { IsManual: true } manual)
            actions.Children.Add(IdButton("acc.remove", Dsl.S("win_playlist_remove"),
                () => RemovePlaylist(manual), icon: "\uE74D", style: TvButtonStyle.Danger));
        yield return actions;
        yield return Note(Dsl.S("win_playlist_note"), 8);

        // info may be null; every account row below then falls back to a dash.
        var info = d.Auth?.Account;
        yield return new Border { Height = 10 };
        // An M3U account shows the literal "M3U" instead of a user name; otherwise the user name,
        // or a dash when there is no account.
        yield return InfoRow(Dsl.S("login_username"), d.Account?.IsM3u == true ? "M3U" : d.Account?.Username ?? "—");
        yield return InfoRow(Dsl.S("settings_status"), info?.Status ?? "—");
        // No account info gives a dash; an expiry date gives the formatted date, plus a trial
        // suffix when IsTrial is set; no expiry date gives the translated unlimited text.
        yield return InfoRow(Dsl.S("settings_expires"), info == null ? "—"
            : info.ExpiresAt is { } expires ? Format.Date(expires) + (info.IsTrial ? " · " + Dsl.S("trial") : "")
            : Dsl.S("unlimited"));
        // Shown as "active / max", each side "?" when unknown, so one active connection with no
        // known limit reads "1 / ?".
        yield return InfoRow(Dsl.S("settings_connections"), info == null ? "—"
            : $"{info.ActiveConnections?.ToString() ?? "?"} / {info.MaxConnections?.ToString() ?? "?"}");
        yield return InfoRow(Dsl.S("settings_timezone"), d.Auth?.Server.Timezone ?? "—");
        var sync = IdButton("acc.sync", Dsl.S("settings_sync_now"), SyncPortal,
            icon: "\uE72C");
        sync.HorizontalAlignment = HorizontalAlignment.Left;
        yield return Dsl.Margin(sync, 0, 10, 0, 0);
    }

    private TvSurface PlaylistRow(Playlist playlist, bool active, RowLook? look)
    {
        var colors = Theme.Colors;
        // The brand logo is looked up in the image cache; the cached string is used as an image
        // URI, and with nothing cached an icon is shown whose glyph depends on IsManual.
        var cached = App.Services.BrandImages.Cached(BrandLook.From(playlist.Branding).LogoUrl);
        FrameworkElement logo = cached == null
            ? Dsl.Center(Dsl.Icon(playlist.IsManual ? "\uE77B" : "\uE8FD", 22, colors.Muted))
            : new Image
            {
                Source = new BitmapImage(new Uri(cached)),
                Stretch = Stretch.Uniform,
                Width = 96,
                Height = 40,
            };
        // The fixed 96 by 40 holder keeps playlist names aligned whether a logo or the smaller
        // icon is shown.
        var marker = new Grid { Width = 96, Height = 40 };
        marker.Children.Add(logo);
        var row = Dsl.Grid("Auto,*,Auto");
        row.ColumnSpacing = 14;
        Dsl.Add(row,
            Dsl.At(Dsl.Center(marker), 0, 0),
            Dsl.At(Dsl.Align(Dsl.VStack(0,
                    Dsl.Text(PlaylistLabels.Name(playlist), TextKind.LabelLarge),
                    Dsl.Text(PlaylistLabels.Source(playlist), TextKind.LabelMedium, colors.Muted)),
                HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 1));
        if (active)
            Dsl.Add(row, Dsl.At(Dsl.Center(Buttons.Pill(Dsl.S("win_playlist_active"), colors.Success)), 0, 2));
        // The row id uses the playlist key. Clicking the active playlist does nothing; any other
        // row closes the panel and starts SelectPlaylist on the app scope.
        var entry = Row($"playlist.{playlist.Key}", () =>
        {
            if (active) return;
            CloseDialog();
            AppScope.Launch(_ => _s.Session.SelectPlaylist(playlist.Key), "Settings");
        }, row, look, 60);
        // The accessible name joins name and source with a comma, matching the two lines the row
        // shows.
        AutomationProperties.SetName(entry, PlaylistLabels.Name(playlist) + ", " + PlaylistLabels.Source(playlist));
        return entry;
    }

    private void AddPlaylist()
    {
        // The panel is closed before the manual login form is shown, so the two dialogs never
        // overlap.
        CloseDialog();
        ManualLoginForm.ShowDialog(_s);
    }

    private void RemovePlaylist(Playlist playlist)
    {
        CloseDialog();
        // The panel is closed first, and the playlist is removed only from the confirm callback;
        // cancelling leaves it in place.
        Dialogs.Confirm(Dsl.S("win_playlist_remove_confirm", PlaylistLabels.Name(playlist)),
            Dsl.S("win_playlist_remove"), Dsl.S("action_cancel"),
            onConfirm: () => AppScope.Launch(_ => _s.Session.RemoveManualPlaylist(playlist.Key), "Settings"));
    }

    internal IEnumerable<FrameworkElement> Device(SettingsData d, RowLook? look)
    {
        var colors = Theme.Colors;
        // Only the first 8 characters of the install id are shown, upper-cased, so "3fa85f64-5717"
        // becomes "3FA85F64"; a shorter id is shown as it is.
        yield return InfoRow(Dsl.S("device_id_label"),
            d.InstallId.Length >= 8 ? d.InstallId[..8].ToUpperInvariant() : d.InstallId);
        // The activation code row appears only when the config carries a code.
        if (d.Config?.Activation?.Code is { } code)
            yield return InfoRow(Dsl.S("activation_code_label"), code);
        yield return InfoRow(Dsl.S("settings_device_name"), _s.DeviceInfo.DisplayName);
        yield return InfoRow(Dsl.S("settings_android"), AppConfig.OsDescription);
        yield return InfoRow(Dsl.S("settings_app_version"), $"{AppConfig.VersionName} ({AppConfig.VersionCode})");
        // Each portal status maps to a label and pill colour; any other value, including null,
        // gives a dash in the muted colour.
        var portal = d.Portal switch
        {
            PortalStatus.Online => (Dsl.S("settings_portal_online"), colors.Success),
            PortalStatus.Syncing => (Dsl.S("settings_portal_syncing"), colors.Primary),
            PortalStatus.Offline => (Dsl.S("settings_portal_offline"), colors.Warning),
            _ => ("—", colors.Muted),
        };
        // The first column is 220 wide like InfoRow's label column, so this row lines up with the
        // info rows above it.
        var status = Dsl.Grid("220,Auto,*");
        status.Margin = Dsl.Pad(0, 4);
        Dsl.Add(status,
            Dsl.At(Dsl.Align(Dsl.Text(Dsl.S("settings_portal"), TextKind.BodyMedium, colors.Muted),
                HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 0),
            Dsl.At(Dsl.Center(Buttons.Pill(portal.Item1, portal.Item2)), 0, 1));
        // The last sync time is added only for the Online status, whose LastSync the pattern
        // binds.
        if (d.Portal is PortalStatus.Online online)
        {
            Dsl.Add(status, Dsl.At(Dsl.Align(Dsl.Text("  " + Dsl.S("settings_portal_last_sync") + ": " + Format.Time(online.LastSync),
                TextKind.BodySmall, colors.Subtle), HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 2));
        }
        yield return status;
        if (App.State.SupportText is { } support)
            yield return InfoRow(Dsl.S("settings_support"), support);
        // The new value is the negation of the snapshot in d. It is applied to the system
        // autostart first and then saved as a preference.
        yield return Dsl.Margin(ToggleRow("dev.autostart", Dsl.S("win_autostart"), d.Prefs.Autostart, () =>
        {
            var enabled = !d.Prefs.Autostart;
            Autostart.Set(enabled);
            Prefs(p => p.SetAutostart(enabled));
        }, look), 0, 10, 0, 0);
        // The speed test button opens its own dialog directly and does not close the current
        // panel.
        var speed = IdButton("dev.speed", Dsl.S("speed_test_title"), SpeedTestDialog.Show,
            icon: "\uEC4A");
        speed.HorizontalAlignment = HorizontalAlignment.Left;
        yield return Dsl.Margin(speed, 0, 10, 0, 0);
    }

    private IEnumerable<FrameworkElement> PlayerCard(SettingsData d)
    {
        // The card lays out, in order, the live format chips, the playback toggles, a spacer and
        // the player rows.
        yield return Dsl.Text(Dsl.S("settings_live_format"), TextKind.BodyMedium, Theme.Colors.Muted);
        yield return Dsl.Margin(Chips("fmt", LiveFormatOptions(),
                d.Prefs.LiveFormat, v => Prefs(p => p.SetLiveFormat(v))), 0, 8);
        // The toggles and player rows get a null look here; their panels call the same methods
        // with a real look.
        foreach (var toggle in PlaybackToggles(d, null))
            yield return toggle;
        yield return new Border { Height = 8 };
        foreach (var player in PlayerChoices(d, null))
            yield return player;
    }

    /// <summary>The playback toggles, shared between the settings card and its choice panel.</summary>
    internal IEnumerable<FrameworkElement> PlaybackToggles(SettingsData d, RowLook? look)
    {
        // Each toggle saves the negation of the value in the snapshot it was built from.
        yield return ToggleRow("play.autonext", Dsl.S("settings_autoplay_next"), d.Prefs.AutoPlayNextEpisode,
            () => Prefs(p => p.SetAutoPlayNextEpisode(!d.Prefs.AutoPlayNextEpisode)), look);
        yield return ToggleRow("play.preview", Dsl.S("settings_live_preview"), d.Prefs.LivePreview,
            () => Prefs(p => p.SetLivePreview(!d.Prefs.LivePreview)), look);
    }

    /// <summary>
    /// Default player as value rows: one for every section, then one override each for
    /// live, movies, series and catch-up.
    /// </summary>
    internal IEnumerable<FrameworkElement> PlayerChoices(SettingsData d, RowLook? look)
    {
        // The global row opens PickPlayer with null, which means every section at once.
        yield return ValueRow("player.all", Dsl.S("settings_player_all"),
            PlayerLabel(d.Prefs.PlayerGlobal, d.Players), () => PickPlayer(null), look);
        foreach (var (kind, label) in PlayerSections)
        {
            // A null section player means no override, and the row then reads "same as all"
            // instead of a player name.
            var section = d.Prefs.SectionPlayer(kind);
            yield return ValueRow($"player.{kind}", Dsl.S(label),
                section == null ? Dsl.S("player_choice_same") : PlayerLabel(section, d.Players),
                () => PickPlayer(kind), look);
        }
        yield return Note(Dsl.S("settings_player_external_note"), 6);
    }

    /// <summary>
    /// The panel with the player choices: for a section first "same as all", then the two
    /// built-in players and every external player found.
    /// </summary>
    private void PickPlayer(PlaybackKind? kind)
    {
        // With no current data no panel opens.
        var d = _data();
        if (d == null) return;
        var candidates = new List<string?>();
        // The null candidate, "same as all", is offered only for a section; the global choice must
        // name a real player.
        if (kind != null)
            candidates.Add(null);
        candidates.Add("builtin");
        candidates.Add("builtin_sw");
        // Each external player found is added as a choice encoded by PlayerChoice.External, after
        // the two built-in ones.
        candidates.AddRange(d.Players.Select(p => PlayerChoice.External(p.Path)));
        var options = candidates
            .Select(c => (value: c, label: c == null ? Dsl.S("player_choice_same") : PlayerLabel(c, d.Players)))
            .ToList();
        // The title is the global label or the section's label from PlayerSections. A global pick
        // that comes back null is stored as "builtin"; a section pick of null is stored as null,
        // which removes that section's override.
        Dialogs.Options(kind == null ? Dsl.S("settings_player_all") : Dsl.S(PlayerSections.First(s => s.Kind == kind).Label),
            options, kind == null ? d.Prefs.PlayerGlobal : d.Prefs.SectionPlayer(kind.Value),
            choice => Prefs(p => p.SetPlayer(kind, kind == null ? choice ?? "builtin" : choice)),
            note: Dsl.S("settings_player_external_note"));
    }

    /// <summary>The live-format list as rows for its panel; a pick closes the panel.</summary>
    internal IEnumerable<FrameworkElement> LiveFormatChoices(SettingsData d, RowLook? look) =>
        ChoiceList("fmt", LiveFormatOptions(), d.Prefs.LiveFormat, v =>
        {
            // The panel closes before the format is saved, so a pick ends the choice.
            CloseDialog();
            Prefs(p => p.SetLiveFormat(v));
        }, look);

    /// <summary>The language list as rows for its panel; the window rebuilds in the pick.</summary>
    internal IEnumerable<FrameworkElement> LanguageChoices(SettingsData d, RowLook? look) =>
        ChoiceList("lang", LanguageOptions(), d.Prefs.Language, SetLanguage, look);

    /// <summary>The three layouts as rows for their panel.</summary>
    internal IEnumerable<FrameworkElement> LayoutChoices(SettingsData d, RowLook? look)
    {
        // SetStyle closes the panel on a pick; the note is added after the rows.
        foreach (var row in ChoiceList("layout", LayoutOptions(), d.Style, SetStyle, look))
            yield return row;
        yield return Note(Dsl.S("settings_appearance_note"), 10);
    }

    /// <summary>The three layout choices; the active one is marked.</summary>
    private IEnumerable<FrameworkElement> Appearance(SettingsData d)
    {
        // The chip ids share the "layout" prefix with the panel rows, so the same option gets the
        // same index-based id in both.
        yield return Chips("layout", LayoutOptions(), d.Style, SetStyle);
        yield return Note(Dsl.S("settings_appearance_note"), 10);
    }

    /// <summary>Cache maintenance: the content button, the guide button and clearing side by side.</summary>
    private IEnumerable<FrameworkElement> ContentCard(SettingsData d)
    {
        // Three buttons in a wrap panel: refresh only puts the content list into its loading
        // state, while the guide and clear buttons start background work.
        var actions = new WrapPanel();
        actions.Children.Add(IdButton("content.refresh", Dsl.S("settings_refresh_content"), RefreshContent,
            icon: "\uE72C"));
        actions.Children.Add(IdButton("content.epg", Dsl.S("settings_epg_refresh"), RefreshEpg,
            icon: "\uE72C"));
        actions.Children.Add(IdButton("content.clear", Dsl.S("settings_clear_cache"), ClearCache,
            icon: "\uE74D"));
        yield return actions;
        // The XMLTV toggle here uses a null look; EpgSettings builds the same toggle for its panel
        // with a separate id.
        yield return Dsl.Margin(ToggleRow("content.xmltv", Dsl.S("settings_epg_xmltv"), d.Prefs.EpgUseXmltv,
            () => Prefs(p => p.SetEpgUseXmltv(!d.Prefs.EpgUseXmltv)), null), 0, 8, 0, 0);
    }

    /// <summary>The guide source toggle and manual refresh, for its panel.</summary>
    internal IEnumerable<FrameworkElement> EpgSettings(SettingsData d, RowLook? look)
    {
        // Flips the snapshot value of EpgUseXmltv, like the card toggle.
        yield return ToggleRow("epg.xmltv", Dsl.S("settings_epg_xmltv"), d.Prefs.EpgUseXmltv,
            () => Prefs(p => p.SetEpgUseXmltv(!d.Prefs.EpgUseXmltv)), look);
        var refresh = IdButton("epg.refresh", Dsl.S("settings_epg_refresh"), RefreshEpg,
            icon: "\uE72C");
        refresh.HorizontalAlignment = HorizontalAlignment.Left;
        yield return Dsl.Margin(refresh, 0, 10, 0, 0);
    }

    /// <summary>The three content types a category can be hidden in, with their labels.</summary>
    private static readonly (ContentType Type, string Label)[] HiddenSections =
    [
        (ContentType.Live, "nav_live"),
        (ContentType.Movie, "nav_movies"),
        (ContentType.Series, "nav_series"),
    ];

    /// <summary>One row per content type with the count hidden, opening that type's category list.</summary>
    internal IEnumerable<FrameworkElement> HiddenCategoriesRows(SettingsData d, RowLook? look)
    {
        // Row ids are "hidden." plus the type. A type with no entry in HiddenCounts counts as 0
        // and shows the "none" text.
        foreach (var (type, label) in HiddenSections)
        {
            yield return ValueRow($"hidden.{type}", Dsl.S(label),
                HiddenCountText(d.HiddenCounts.GetValueOrDefault(type)),
                () => ShowHiddenCategories(type, label), look);
        }
        yield return Note(Dsl.S("settings_hidden_categories_note"), 6);
    }

    // One content type's categories, each row toggling whether the category is hidden.
    private void ShowHiddenCategories(ContentType type, string label)
    {
        // Opens a 600-wide panel listing one content type's categories. Both streams below call
        // Build, so the list follows category loads and hidden-set changes while the panel is
        // open.
        CloseDialog();
        var (panel, content, look) = Dialogs.Panel($"{Dsl.S("settings_hidden_categories")} · {Dsl.S(label)}", 600);
        var list = new StackPanel { Spacing = 6 };
        // A dedicated host for the show-all button, so Build can add or drop it without moving the
        // note or the list.
        var showAllHost = new Grid();
        content.Children.Add(Note(Dsl.S("settings_hidden_categories_note"), 0));
        content.Children.Add(Dsl.Margin(showAllHost, 0, 6, 0, 0));

        content.Children.Add(new ScrollViewer
        {
            Content = list, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = Dsl.Pad(4, 4, 12, 4)
        });

        // categories stays null until the first catalog emission; hidden starts from the current
        // preferences and is then replaced by the preferences stream.
        IReadOnlyList<Category>? categories = null;
        var hidden = _s.Prefs.Current.HiddenCategories;

        // Build clears and recreates every row, then puts focus back on the control that had it,
        // matched by automation id.
        void Build()
        {
            // The focused element's id is kept only when the focused element lies inside this
            // panel.
            var focusedId = (panel.XamlRoot != null ? Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(panel.XamlRoot) : null) is FrameworkElement f && Dsl.IsDescendantOf(f, panel) ? AutomationProperties.GetAutomationId(f) : null;
            list.Children.Clear();
            showAllHost.Children.Clear();

            if (categories == null)
                return; // first emission still loading
            if (categories.Count == 0)
            {
                // Say why instead of an empty panel.
                list.Children.Add(Dsl.Text(Dsl.S("hidden_categories_empty"), TextKind.BodyMedium, Theme.Colors.Muted));
                return;
            }
            // "Show all again" only when something in this section is hidden.
            if (categories.Any(c => hidden.Contains(HiddenCategory.Key(type, c.Id))))
            {
                // The button clears every hidden category of this content type in one preference
                // change.
                var showAll = IdButton("hidden.showAll", Dsl.S("hidden_categories_show_all"),
                    () => Prefs(p => p.ShowAllCategories(type)),
                    icon: "\uE7B3");
                showAll.HorizontalAlignment = HorizontalAlignment.Left;
                showAllHost.Children.Add(showAll);
            }
            foreach (var category in categories)
            {
                // isHidden is read at build time, and the click saves its opposite.
                var isHidden = hidden.Contains(HiddenCategory.Key(type, category.Id));
                list.Children.Add(VisibilityRow(
                    category,
                    isHidden,
                    () => Prefs(p => p.SetCategoryHidden(type, category.Id, !isHidden)), look));
            }
            // Preserve focus by automation id when the focused row was rebuilt.
            var focused = focusedId == null
                ? null
                : Dsl.Descendants(panel).OfType<Control>().FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == focusedId);
            // If the focused id no longer matches any control, for example after the show-all
            // button is dropped, focus goes to the first control in the list; with no earlier
            // focus nothing is moved. The id search covers the whole panel, so the show-all button
            // can keep focus too.
            if (focused == null)
            {
                focused = focusedId != null ? list.Children.OfType<Control>().FirstOrDefault() : null;
            }
            if (focused == null)
            {
                return;
            }

            // Programmatic focus is used because the move comes from a rebuild, not from the user.
            focused.Focus(FocusState.Programmatic);
        }

        // Both streams are observed on the current SynchronizationContext, which the
        // null-forgiving operator requires to exist, so this must run on the UI thread.
        var subscriptions = new List<IDisposable>
        {
            _s.Catalog.Categories(type).On(SynchronizationContext.Current!).Subscribe(loaded =>
            {
                // Only the first emission moves focus to the first row; later ones rely on the
                // restoration inside Build.
                var first = categories == null;
                categories = loaded;
                Build();
                if (first)
                {
                    list.Children.OfType<Control>().FirstOrDefault()?.Focus(FocusState.Programmatic);
                }
            }),
            _s.Prefs.Flow
                .Select(p => p.HiddenCategories)
                .DistinctUntilChanged()
                .On(SynchronizationContext.Current!)
                .Subscribe(h =>
                {
                    // DistinctUntilChanged passes only emissions whose hidden set differs from the
                    // one before, so other preference changes do not rebuild the list.
                    hidden = h;
                    Build();
                }),
        };
        // This panel is not stored in _dialog, so CloseDialog does not close it.
        Dialogs.Show(panel, null);
        // Both subscriptions are disposed when the panel unloads, so Build stops running once it
        // is gone.
        panel.Unloaded += (_, _) => subscriptions.ForEach(sub => sub.Dispose());
    }

    /// <summary>One category option: visible, or hidden (greyed, a struck-out eye).</summary>
    private static TvSurface VisibilityRow(Category category, bool hidden, Action onClick, RowLook? look)
    {
        // Ids are "cat." plus the category id, which Build's focus restoration relies on; a hidden
        // category shows a struck-out eye, muted text and a warning pill.
        var colors = Theme.Colors;
        var content = Dsl.Grid("Auto,*,Auto");
        Dsl.Add(content,
            Dsl.At(Dsl.Margin(Dsl.Center(Dsl.Icon(hidden ? "\uED1A" : "\uE7B3",
                20, hidden ? colors.Subtle : colors.Foreground)), 0, 0, 14, 0), 0, 0),
            Dsl.At(Dsl.Align(Dsl.Text(category.Name, TextKind.LabelLarge,
                hidden ? colors.Muted : colors.Foreground), HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 1),
            Dsl.At(Dsl.Center(Buttons.Pill(Dsl.S(hidden ? "category_hidden" : "category_shown"),
                hidden ? colors.Warning : colors.Success)), 0, 2));
        var row = Row("cat." + category.Id, onClick, content, look, 52);
        // The margin is zero because the list's StackPanel already spaces rows by 6.
        row.Margin = Dsl.Pad(0);
        AutomationProperties.SetName(row, category.Name);
        return row;
    }

    /// <summary>Parental control: status, change PIN.</summary>
    internal IEnumerable<FrameworkElement> Parental(SettingsData d, RowLook? look)
    {
        // The text depends only on whether the portal enables parental control; the change PIN
        // button is shown either way.
        yield return Dsl.Text(Dsl.S(_s.ParentalSession.IsEnabledByPortal
            ? "settings_parental_status"
            : "settings_parental_off"), TextKind.BodyMedium, Theme.Colors.Muted);
        var pin = IdButton("parental.pin", Dsl.S("settings_parental_change_pin"), ChangePin);
        pin.HorizontalAlignment = HorizontalAlignment.Left;
        yield return Dsl.Margin(pin, 0, 10, 0, 0);
    }

    /// <summary>
    /// Changing the PIN takes three dialogs in turn: the current PIN, then a new PIN, then a
    /// confirmation. Each next dialog is queued on the dispatcher so it opens after the one before
    /// has closed.
    /// </summary>
    private void ChangePin()
    {
        CloseDialog();
        var parental = _s.ParentalSession;
        Dialogs.Pin(Dsl.S("parental_enter_pin"), pin =>
        {
            // The entered PIN is compared to ExpectedPin, and the result is returned to
            // Dialogs.Pin; only a match queues the new PIN entry.
            var ok = pin == parental.ExpectedPin();
            // Open the next dialog only after this one has closed.
            if (ok) Later(AskNewPin);
            return Task.FromResult(ok);
        }, minLength: 4, maxLength: 8, autoSubmitLength: parental.PinLength.Value);

        // The new PIN must be 4 to 8 digits only, so "123456" passes and "12a4" or "123" do not; a
        // valid entry queues the confirmation.
        void AskNewPin() => Dialogs.Pin(Dsl.S("parental_new_pin"), newPin =>
        {
            var valid = Regex.IsMatch(newPin, @"^\d{4,8}$");
            if (valid) Later(() => ConfirmPin(newPin));
            return Task.FromResult(valid);
        }, minLength: 4, maxLength: 8, errorText: Dsl.S("parental_pin_invalid"));

        // The confirmation auto-submits at the new PIN's length, so a 6-digit PIN submits after 6
        // digits. It always returns true; on a mismatch it queues the new PIN entry again.
        void ConfirmPin(string newPin) => Dialogs.Pin(Dsl.S("parental_confirm_pin"), async confirm =>
        {
            // On a match the saved or invalid toast depends on what ChangePin returns.
            if (confirm == newPin)
                Toasts.Show(Dsl.S(await parental.ChangePin(confirm) ? "parental_pin_saved" : "parental_pin_invalid"));
            else
            {
                Toasts.Show(Dsl.S("parental_pin_mismatch"));
                Later(AskNewPin); // try again from the new PIN entry
            }
            return true;
        }, minLength: 4, maxLength: 8, autoSubmitLength: newPin.Length);

        // Queues the next dialog on the window's dispatcher; with no window nothing opens.
        static void Later(Action open) => App.Window?.DispatcherQueue.TryEnqueue(() => open());
    }

    /// <summary>
    /// Any colour not listed, White included, gets the white name.
    /// </summary>
    private static string ColorName(SubtitleColor color) => Dsl.S(color switch
    {
        SubtitleColor.Yellow => "subtitle_color_yellow",
        SubtitleColor.Green => "subtitle_color_green",
        SubtitleColor.Cyan => "subtitle_color_cyan",
        _ => "subtitle_color_white",
    });

    internal IEnumerable<FrameworkElement> Subtitles(SettingsData d, RowLook? look)
    {
        // One style snapshot drives the stepper value, the swatch check, the chip selection and
        // the preview, and each change is computed from it.
        var style = d.Prefs.SubtitleStyle;
        yield return ToggleRow("sub.enabled", Dsl.S("subtitle_enabled"), d.Prefs.SubtitlesEnabled,
            () => Prefs(p => p.SetSubtitlesEnabled(!d.Prefs.SubtitlesEnabled)), look, icon: "\uE7F0");

        // Size: a stepper around the live percentage.
        var value = Dsl.Text($"{style.Percent} %", TextKind.TitleMedium);
        // A fixed width keeps the − and + buttons still as the percentage gains or loses digits.
        value.Width = 76;
        value.TextAlignment = TextAlignment.Center;
        // The new scale is style.Resized(-1) or style.Resized(1), worked out from the snapshot
        // when clicked.
        var smaller = RowButton("sub.smaller", Dsl.Center(Dsl.Text("−", TextKind.TitleLarge)),
            () => Prefs(p => p.SetSubtitleScale(style.Resized(-1))), look, name: Dsl.S("subtitle_smaller"));
        var larger = RowButton("sub.larger", Dsl.Center(Dsl.Text("+", TextKind.TitleLarge)),
            () => Prefs(p => p.SetSubtitleScale(style.Resized(1))), look, name: Dsl.S("subtitle_larger"));
        var sizeControls = Dsl.HStack(8, smaller, Dsl.Center(value), larger);
        yield return ControlRow(Dsl.S("subtitle_size"), null, "\uE710", sizeControls, look);

        var swatches = Dsl.HStack(8);
        // One swatch button per SubtitleColor enum value, with ids "sub.color." plus the value;
        // only the current colour gets the check icon.
        foreach (var color in Enum.GetValues<SubtitleColor>())
        {
            // The chosen colour carries a black check.
            var swatch = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                Background = Theme.Brush(Palette.C(PrefKeys.Argb(color))),
                BorderBrush = Theme.Brush(Theme.Black(0.4f)),
                BorderThickness = new Thickness(1),
                Child = color == style.Color ? Dsl.Center(Dsl.Icon("\uE73E", 16, Microsoft.UI.Colors.Black)) : null,
            };
            // The swatch is wrapped in a RowButton, so its colour name serves as accessible name
            // and tooltip.
            swatches.Children.Add(RowButton("sub.color." + color, swatch,
                () => Prefs(p => p.SetSubtitleColor(color)), look, name: ColorName(color)));
        }
        // The second line of this row names the colour now chosen.
        yield return ControlRow(Dsl.S("subtitle_color"), ColorName(style.Color), "\uE790", swatches, look);

        var background = Dsl.HStack(8);
        // One chip per background option, with ids "sub.bg." plus the value; the chip equal to the
        // current background is marked selected.
        foreach (var (choice, label) in new[]
                 {
                     (SubtitleBackground.None, "subtitle_bg_none"),
                     (SubtitleBackground.Semi, "subtitle_bg_semi"),
                     (SubtitleBackground.Solid, "subtitle_bg_solid"),
                 })
        {
            var chip = Buttons.Chip(Dsl.S(label), style.Background == choice,
                () => Prefs(p => p.SetSubtitleBackground(choice)));
            AutomationProperties.SetAutomationId(chip, "sub.bg." + choice);
            background.Children.Add(chip);
        }
        yield return ControlRow(Dsl.S("subtitle_background"), null, "\uE80A", background, look);

        // The live preview: the viewer's own colour and size over a sample backdrop.
        yield return Dsl.Margin(SubtitlePreview(style), 0, 8, 0, 0);
    }

    /// <summary>
    /// A 118-high panel with a diagonal gradient stands in for a picture, and a sample subtitle
    /// line is placed at its bottom.
    /// </summary>
    private static FrameworkElement SubtitlePreview(SubtitleStyle style)
    {
        var panel = new Grid
        {
            Height = 118,
            CornerRadius = new CornerRadius(Theme.Dimens.Radius),
            Background = Theme.Gradient(new Windows.Foundation.Point(0, 0), new Windows.Foundation.Point(1, 1),
                    (0, Palette.C(0xFF26384Cu)), (0.35, Palette.C(0xFFB9C4CCu)),
                    (0.7, Palette.C(0xFF6E7F8Cu)), (1, Palette.C(0xFF141C24u))),
        };
        // The subtitle colour goes through the same ARGB mapping as the swatches, and the font
        // size is 21 times the scale, so a scale of 1.5 gives 31.5.
        var color = Palette.C(PrefKeys.Argb(style.Color));
        var size = 21f * style.Scale;

        // Every line has the same text, size and weight; only the colour differs, so the outline
        // copies line up with the main line.
        TextBlock Line(Windows.UI.Color foreground)
        {
            var line = Dsl.Text(Dsl.S("subtitle_preview"), TextKind.TitleMedium, foreground);
            line.FontSize = size;
            line.FontWeight = Microsoft.UI.Text.FontWeights.Medium;
            return line;
        }

        FrameworkElement subtitle;
        // With no box, eight black copies are offset around the line, four at 1.5 along the axes
        // and four diagonally at 1.0, to draw an outline. A margin of (dx, dy, -dx, -dy) moves a
        // copy by (dx, dy), so (-1.5, 0) moves it 1.5 to the left.
        if (style.Background == SubtitleBackground.None)
        {
            // No box: the outline keeps the line legible over any picture.
            var stack = new Grid();
            foreach (var (dx, dy) in new[] { (-1.5, 0.0), (1.5, 0.0), (0.0, -1.5), (0.0, 1.5),
                         (-1.0, -1.0), (1.0, 1.0), (-1.0, 1.0), (1.0, -1.0) })
            {
                stack.Children.Add(Dsl.Margin(Line(Microsoft.UI.Colors.Black), dx, dy, -dx, -dy));
            }
            // The coloured line is added last so it draws above the black copies.
            stack.Children.Add(Line(color));
            subtitle = stack;
        }
        else
        {
            // Semi uses black at 0.6 opacity and Solid uses opaque black, with a little padding
            // around the text.
            subtitle = new Border
            {
                Background = Theme.Brush(style.Background == SubtitleBackground.Semi
                    ? Theme.Black(0.6f) : Microsoft.UI.Colors.Black),
                Padding = Dsl.Pad(8, 2),
                Child = Line(color),
            };
        }
        // The subtitle sits centred at the bottom, 14 above the lower edge.
        panel.Children.Add(Dsl.Margin(Dsl.Align(subtitle, HorizontalAlignment.Center, VerticalAlignment.Bottom), 0, 0, 0, 14));
        return panel;
    }

    /// <summary>The sync rows.</summary>
    internal IEnumerable<FrameworkElement> SyncPanel(SettingsData d, RowLook? look) =>
        SyncUi.Panel(_sync, d.Sync);

    /// <summary>App name, version and the legal notice with the privacy policy.</summary>
    internal IEnumerable<FrameworkElement> About(SettingsData d, RowLook? look)
    {
        // Shows the app name, version, any update offer and update buttons, the licence status,
        // the legal and privacy text, and a licences button.
        var colors = Theme.Colors;
        yield return Dsl.Text(App.State.Chrome.Value.AppName, TextKind.TitleMedium);
        yield return Dsl.Margin(Dsl.Text(
            Dsl.S("settings_about_version", AppConfig.VersionName, AppConfig.VersionCode),
            TextKind.BodyMedium, colors.MutedStrong), 0, 2, 0, 0);
        // The offer comes from the config's update data; only NewAvailable adds the version line
        // and the install button.
        var offer = App.Updater.Offer(d.Config?.Update);
        if (offer.Kind == UpdateKind.NewAvailable)
            yield return Dsl.Margin(Dsl.Text(Dsl.S("update_available_title", offer.DisplayVersion),
                TextKind.BodyMedium, colors.Highlight), 0, 6, 0, 0);
        var actions = Dsl.HStack(12);
        actions.HorizontalAlignment = HorizontalAlignment.Left;
        if (offer.Kind == UpdateKind.NewAvailable)
        {
            actions.Children.Add(IdButton("about.update.install", Dsl.S("update_now"),
                () =>
                {
                    CloseDialog();
                    UpdateUi.ShowOffer(offer);
                },
                icon: "\uE896", style: TvButtonStyle.Primary));
        }
        // While a check is running the button shows the checking label and is disabled;
        // CheckForUpdates asks for a rerender at the start and the end so this is read again.
        var checking = UpdateUi.Checking;
        actions.Children.Add(IdButton("about.update", Dsl.S(checking ? "update_checking" : "update_check"),
            CheckForUpdates, icon: "\uE72C", enabled: !checking));
        yield return Dsl.Margin(actions, 0, 10, 0, 0);

        // The licence status; the partner lines apply once activated.
        if (d.Config?.License is { } license)
        {
            // Trial days and the expiry warning are both measured against the portal's server
            // time, not the device clock.
            var remaining = license.TrialDaysLeft(_s.Portal.ServerNow);
            var expiresSoon = license.ExpiresSoon(_s.Portal.ServerNow);
            // ActiveUntil shows the expiry date, and ExpiresAt is asserted non-null there.
            // Otherwise Active shows the active text, 0 days left shows the today text, any other
            // count shows the plural text (3 gives P("unlock_trial_days", 3, 3)), and null shows
            // no line.
            var status = license.ActiveUntil ? Dsl.S("license_active_until", Format.Date(license.ExpiresAt!.Value))
                : license.Active ? Dsl.S("unlock_active")
                : remaining == 0 ? Dsl.S("unlock_trial_today")
                : remaining is { } days ? Dsl.P("unlock_trial_days", days, days)
                : null;
            if (status != null)
            {
                // The colour is warning when expiry is near, success when active, and highlight
                // otherwise.
                yield return Dsl.Margin(Dsl.Text(status, TextKind.BodyMedium,
                    expiresSoon ? colors.Warning : license.Active ? colors.Success : colors.Highlight), 0, 14, 0, 0);
            }
            // Partner lines appear only for a licence with ActiveUntil and a partner with a name.
            if (license.ActiveUntil && App.State.Partner is { Name: { } partner } info)
            {
                yield return Dsl.Margin(Dsl.Text(Dsl.S("device_activated_by", partner),
                    TextKind.BodyMedium, colors.MutedStrong), 0, 4, 0, 0);
                // The partner's support text is used unless it is blank; otherwise the app's
                // support text, and with neither no support line appears.
                var support = TextUtil.NullIfBlank(info.SupportText) ?? App.State.SupportText;
                if (support != null)
                {
                    yield return Dsl.Margin(Dsl.Text(Dsl.S("partner_support", support),
                        TextKind.BodyMedium, colors.MutedStrong, 3), 0, 2, 0, 0);
                }
            }
            // For a trial with an activation code, the buy link carries the code with its hyphens
            // removed and escaped for the query, so "AB-12" becomes "AB12".
            if (license.Trial && d.Config.Activation?.Code is { } code)
            {
                var unlock = IdButton("about.unlock", Dsl.S("win_unlock_on_web"),
                    () => Shell.OpenUrl(AppConfig.PortalBaseUrl + "/buy?code=" + Uri.EscapeDataString(code.Replace("-", ""))),
                    icon: "\uE785", style: TvButtonStyle.Primary);
                unlock.HorizontalAlignment = HorizontalAlignment.Left;
                yield return Dsl.Margin(unlock, 0, 10, 0, 0);
            }
        }

        // The legal notice and disclaimer are always shown, whatever the licence state.
        yield return Dsl.Margin(Dsl.Text(Dsl.S("settings_legal_notice"), TextKind.TitleSmall), 0, 12, 0, 0);
        yield return Dsl.Margin(Dsl.Text(Dsl.S("legal_disclaimer"), TextKind.BodyMedium,
            colors.MutedStrong, 0, true), 0, 4, 0, 0);
        yield return Dsl.Margin(Dsl.Text(Dsl.S("settings_privacy_policy"), TextKind.TitleSmall), 0, 14, 0, 0);
        var privacy = Dsl.Grid("Auto,*");
        privacy.ColumnSpacing = 16;
        privacy.Margin = Dsl.Pad(0, 6, 0, 0);
        // A transparent surface with no scale change, so the address reads as a link but stays
        // focusable and clickable with the remote.
        var link = new TvSurface
        {
            Click = () => Shell.OpenUrl(AppConfig.PrivacyPolicyUrl),
            Color = Microsoft.UI.Colors.Transparent, FocusedColor = Theme.White(0.08f),
            IdleBorder = false, IdleGradient = false, Glow = false, FocusedScale = 1f,
            Radius = Theme.Dimens.RadiusSmall,
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = Dsl.Margin(Dsl.Text(AppConfig.PrivacyPolicyUrl, TextKind.BodyMedium, colors.Highlight), 4, 2),
        };
        AutomationProperties.SetAutomationId(link, "about.privacy");
        // A 92-pixel QR code of the same privacy address sits beside the summary text and the
        // link.
        Dsl.Add(privacy,
            Dsl.At(Dsl.Align(Inputs.QrCode(AppConfig.PrivacyPolicyUrl, 92), HorizontalAlignment.Stretch, VerticalAlignment.Top), 0, 0),
            Dsl.At(Dsl.VStack(4,
                Dsl.Text(Dsl.S("legal_privacy_summary") + " " + Dsl.S("legal_privacy_reporting_store"),
                    TextKind.BodySmall, colors.Muted, 0, true),
                link), 0, 1));
        yield return privacy;
        // Opens the licence texts in a text dialog.
        var licenses = IdButton("about.licenses", Dsl.S("settings_licenses"), ShowLicenses,
            icon: "\uE946");
        licenses.HorizontalAlignment = HorizontalAlignment.Left;
        yield return Dsl.Margin(licenses, 0, 12, 0, 0);
    }

    /// <summary>
    /// The notice files this app ships (<c>Assets/Licenses</c>), the third-party notice first,
    /// joined by a rule. If they cannot be read, only the notice text shows.
    /// </summary>
    private void ShowLicenses()
    {
        // The panel is closed first. The licence text files are then read and joined into the body
        // of a single text dialog.
        CloseDialog();
        string body;
        try
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "Assets", "Licenses");
            // Sorting on "does not end in third_party.txt" puts that file first, because false
            // sorts before true; the rest follow by case-insensitive name. So a.txt,
            // third_party.txt and b.txt come out as third_party, a, b, each trimmed and joined by
            // the rule.
            body = string.Join(
                "\n\n────────────────────────────────────────\n\n",
                Directory.GetFiles(folder, "*.txt")
                    .OrderBy(f => !f.EndsWith("third_party.txt", StringComparison.OrdinalIgnoreCase))
                    .ThenBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .Select(f => File.ReadAllText(f).Trim()));
        }
        catch (Exception ex)
        {
            // Any failure to list or read the files is logged, and the body is left empty so the
            // dialog shows only the notice text.
            AppLog.W("Settings", "Licence nisu pročitane", ex);
            body = "";
        }
        Dialogs.TextDialog(Dsl.S("settings_licenses"), Dsl.S("licenses_notice") + "\n\n" + body, Dsl.S("action_close"));
    }

    /// <summary>
    /// A side panel whose rows are rebuilt from the current data on every refresh; the
    /// focused row keeps its focus and the selected row takes first focus.
    /// </summary>
    internal void ShowLiveDialog(string title, double width,
        Func<SettingsData, RowLook?, IEnumerable<FrameworkElement>> build)
    {
        // Any earlier panel is closed first. build is called with fresh data on every Rebuild, and
        // Refresh can call Rebuild again while this panel is open.
        CloseDialog();
        var (panel, box, look) = Dialogs.Panel(title, width);
        var content = new StackPanel();
        var scroll = new ScrollViewer
        {
            Content = content, MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = Dsl.Pad(4, 4, 12, 4)
        };
        box.Children.Add(scroll);

        // Set by each Rebuild; the value it holds after the first Rebuild is what Dialogs.Show
        // gets as the first control to focus.
        Control? first = null;
        void Rebuild()
        {
            // With no current data the rebuild is skipped and the rows already shown stay as they
            // are.
            var d = _data();
            if (d == null) return;
            // Remember the focused automation id, rebuild, then restore.
            var focusedId = (panel.XamlRoot != null ? Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(panel.XamlRoot) : null) is FrameworkElement f && Dsl.IsDescendantOf(f, panel) ? AutomationProperties.GetAutomationId(f) : null;
            content.Children.Clear();
            foreach (var row in build(d, look)) content.Children.Add(row);
            // The focused id is searched for among the new rows, so the same setting stays focused
            // after its row is rebuilt.
            var focused = focusedId == null ? null : Dsl.Descendants(content).OfType<Control>().FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == focusedId);
            if (focused != null) focused.Focus(FocusState.Programmatic);
            // First focus goes to a selected TvSurface, such as the current choice, and otherwise
            // to the first control that is a tab stop.
            first = Dsl.Descendants(content).OfType<TvSurface>().FirstOrDefault(s => s.Selected) ?? Dsl.Descendants(content).OfType<Control>().FirstOrDefault(c => c.IsTabStop);
        }

        // The first Rebuild runs before Show so first is already known. Registering Rebuild lets
        // Refresh rebuild the rows, and the close callback unregisters it when the panel closes.
        Rebuild();
        _refreshDialog = Rebuild;
        _dialog = Dialogs.Show(panel, () => _refreshDialog = null, first);
    }

    /// <summary>
    /// The refresh hook is cleared before closing, so no rebuild runs on a panel that is closing;
    /// the handle is cleared too, so a second call does nothing.
    /// </summary>
    private void CloseDialog()
    {
        _refreshDialog = null;
        _dialog?.Close();
        _dialog = null;
    }

    /// <summary>
    /// The order here sets the order of the section rows in PlayerChoices. PickPlayer finds its
    /// title here with First, so every kind passed to it must appear in this table.
    /// </summary>
    private static readonly (PlaybackKind Kind, string Label)[] PlayerSections =
    [
        (PlaybackKind.Live, "settings_player_live"),
        (PlaybackKind.Movie, "settings_player_movies"),
        (PlaybackKind.Series, "settings_player_series"),
        (PlaybackKind.Catchup, "settings_player_catchup"),
    ];
}
