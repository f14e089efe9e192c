using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelnoFen.Core.Settings;

/// <summary>
/// The application's own settings, mirroring the reference client's `preferences.json`: a
/// small flat JSON object, atomically rewritten on change, with unknown keys and malformed
/// fields ignored on read so a hand-edited or stale file can never leave the app without
/// settings — the missing part just stays at its default. Profiles and locale keep their own
/// files; this one is the UI, playback, EPG and portal-policy defaults.
/// </summary>
public sealed class UserPreferences
{
    private const string Tag = "Prefs";

    // The per-channel "pin HLS" and software-decoding sets are bounded: once one reaches the
    // limit, its oldest entries drop before the new one is added.
    private const int MaxRememberedChannels = 300;

    private readonly string? _path;
    private readonly MutableState<AppPreferences> _state;
    private readonly SemaphoreSlim _writeGate = new(initialCount: 1, maxCount: 1);

    /// <param name="path">The backing file, or null for an in-memory instance (tests).</param>
    public UserPreferences(string? path)
    {
        _path = path;
        _state = new MutableState<AppPreferences>(Load(path));
    }

    /// <summary>The observable settings — readers compose one pass over the current value.</summary>
    public IState<AppPreferences> Flow => _state;

    /// <summary>The current settings, point-in-time.</summary>
    public AppPreferences Current => _state.Value;

    private static AppPreferences Load(string? path)
    {
        if (path is null || !File.Exists(path)) return new AppPreferences();
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            return root is null ? new AppPreferences() : FromJson(root);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            AppLog.W(Tag, "", ex);
            return new AppPreferences();
        }
    }

    // ---- persisted shape: the same flat, all-optional keys the reference client writes ----

    internal static AppPreferences FromJson(JsonObject p) => new()
    {
        // Each stored value is re-validated against its type's known cases, falling back to
        // the default — a hand-edited or hostile file can never smuggle in a value the rest
        // of the app doesn't know how to dispatch on.
        LiveFormat = Enum.TryParse<LiveFormat>(Str(p, "live_format"), ignoreCase: true, out var lf)
                ? lf
                : LiveFormat.Auto,
        ResizeMode = Enum.TryParse<ResizeMode>(Str(p, "resize_mode"), ignoreCase: true, out var rm) ? rm : ResizeMode.Fit,
        SubtitlesEnabled = Bool(p, "subtitles_enabled") ?? true,
        SubtitleScale = Float(p, "subtitle_scale") ?? 1f,
        SubtitleColor = PrefKeys.SubtitleColorFrom(Str(p, "subtitle_color")) ?? SubtitleColor.White,
        SubtitleBackground = PrefKeys.SubtitleBackgroundFrom(Str(p, "subtitle_background")) ?? SubtitleBackground.Semi,
        PortalSubtitlesSeen = Str(p, "portal_subtitles_seen"),
        PreferredAudioLanguage = Str(p, "audio_lang"),
        PreferredSubtitleLanguage = Str(p, "subtitle_lang"),
        EpgEnabled = Bool(p, "epg_enabled") ?? true,
        EpgUseXmltv = Bool(p, "epg_xmltv") ?? true,
        EpgLastImport = Long(p, "epg_last_import") ?? 0L,
        ParentalLocalPin = Str(p, "parental_pin"),
        LastLiveCategoryId = Str(p, "last_live_category"),
        LastLiveChannelId = Long(p, "last_live_channel") ?? 0L,
        AutoPlayNextEpisode = Bool(p, "autoplay_next") ?? true,
        LivePreview = Bool(p, "live_preview") ?? true,
        DismissedAnnouncements = ValueSet<long>.Of(
            Strings(p, "dismissed_announcements").Select(s => long.TryParse(s, out var v) ? (long?)v : null).OfType<long>()),
        PlayerGlobal = Str(p, "player_global") ?? "builtin",
        PlayerLive = Str(p, "player_live"),
        PlayerMovies = Str(p, "player_movies"),
        PlayerSeries = Str(p, "player_series"),
        PlayerCatchup = Str(p, "player_catchup"),
        Autostart = Bool(p, "autostart") ?? false,
        // The active theme is a *family* (colours + mode) with one value per axis, so the
        // wire form is two independent keys — never one fused "classic-light", which would
        // both lose configurability and fail to parse under the other family's theme.
        UiStyle = PrefKeys.UiStyleFrom(Str(p, "ui_style")),
        PortalUiStyleSeen = Str(p, "portal_ui_style_seen"),
        UiColors = PrefKeys.UiColorsFrom(Str(p, "ui_colors")) ?? UiColors.Classic,
        UiTheme = PrefKeys.UiThemeFrom(Str(p, "ui_theme")) ?? UiTheme.System,
        HlsChannels = ValueSet<long>.Of(
            Strings(p, "hls_channels").Select(s => long.TryParse(s, out var v) ? (long?)v : null).OfType<long>()),
        SoftwareChannels = ValueSet<long>.Of(
            Strings(p, "software_channels").Select(s => long.TryParse(s, out var v) ? (long?)v : null).OfType<long>()),
        HiddenCategories = ValueSet<string>.Of(Strings(p, "hidden_categories")),
        Language = Str(p, "language"),
        Volume = (int)Math.Clamp(Long(p, "volume") ?? 100L, 0L, 100L),
        UpdateDeclinedVersion = Str(p, "update_declined_version"),
        ActivePlaylist = Str(p, "active_playlist"),
        LicenseNoticeDay = Str(p, "license_notice_day"),
        MovieSort = PrefKeys.VodSortFrom(Str(p, "movie_sort")) ?? VodSort.Added,
        SeriesSort = PrefKeys.VodSortFrom(Str(p, "series_sort")) ?? VodSort.Added,
    };

    internal static JsonObject ToJson(AppPreferences p)
    {
        var o = new JsonObject
        {
            ["live_format"] = p.LiveFormat.ToString().ToUpperInvariant(),
            ["resize_mode"] = p.ResizeMode.ToString().ToUpperInvariant(),
            ["subtitles_enabled"] = p.SubtitlesEnabled,
            ["subtitle_scale"] = p.SubtitleScale,
            ["subtitle_color"] = PrefKeys.Key(p.SubtitleColor),
            ["subtitle_background"] = PrefKeys.Key(p.SubtitleBackground),
            ["epg_enabled"] = p.EpgEnabled,
            ["epg_xmltv"] = p.EpgUseXmltv,
            ["epg_last_import"] = p.EpgLastImport,
            ["last_live_channel"] = p.LastLiveChannelId,
            ["autoplay_next"] = p.AutoPlayNextEpisode,
            ["live_preview"] = p.LivePreview,
            ["dismissed_announcements"] = new JsonArray(p.DismissedAnnouncements.Select(id => (JsonNode)id.ToString()).ToArray()),
            ["player_global"] = p.PlayerGlobal,
            ["autostart"] = p.Autostart,
            ["ui_colors"] = PrefKeys.Key(p.UiColors),
            ["ui_theme"] = PrefKeys.Key(p.UiTheme),
            ["hls_channels"] = new JsonArray(p.HlsChannels.Select(id => (JsonNode)id.ToString()).ToArray()),
            ["software_channels"] = new JsonArray(p.SoftwareChannels.Select(id => (JsonNode)id.ToString()).ToArray()),
            ["hidden_categories"] = new JsonArray(p.HiddenCategories.Order(StringComparer.Ordinal).Select(k => (JsonNode)k).ToArray()),
            ["volume"] = p.Volume,
            ["movie_sort"] = PrefKeys.Key(p.MovieSort),
            ["series_sort"] = PrefKeys.Key(p.SeriesSort),
        };
        // Set-once / optional strings stay out of the file when unset, so the file doubles
        // as a record of what the user actually changed.
        StrPut(o, "portal_subtitles_seen", p.PortalSubtitlesSeen);
        StrPut(o, "audio_lang", p.PreferredAudioLanguage);
        StrPut(o, "subtitle_lang", p.PreferredSubtitleLanguage);
        StrPut(o, "parental_pin", p.ParentalLocalPin);
        StrPut(o, "update_declined_version", p.UpdateDeclinedVersion);
        StrPut(o, "active_playlist", p.ActivePlaylist);
        StrPut(o, "license_notice_day", p.LicenseNoticeDay);
        StrPut(o, "last_live_category", p.LastLiveCategoryId);
        StrPut(o, "player_live", p.PlayerLive);
        StrPut(o, "player_movies", p.PlayerMovies);
        StrPut(o, "player_series", p.PlayerSeries);
        StrPut(o, "player_catchup", p.PlayerCatchup);
        // Written only once the user has picked a look themselves: an untouched install
        // (UiStyle == null) stays out of the file and resolves the recommended default.
        if (p.UiStyle is { } style) StrPut(o, "ui_style", PrefKeys.Key(style));
        StrPut(o, "portal_ui_style_seen", p.PortalUiStyleSeen);
        StrPut(o, "language", p.Language);
        return o;

        static void StrPut(JsonObject o, string key, string? value) { if (value is not null) o[key] = value; }
    }

    // ---- writes: copy-on-write edits through the MutableState, persisted under a gate ------

    /// <summary>Applies <paramref name="transform"/> and persists the result if it changed
    /// anything; a no-op otherwise. Serialised so concurrent writers can't lose updates.</summary>
    public async Task Edit(Func<AppPreferences, AppPreferences> transform)
    {
        await _writeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var before = _state.Value;
            var after = transform(before);
            if (after == before) return;
            _state.Value = after;
            await SaveAsync(after).ConfigureAwait(false);
        }
        finally { _writeGate.Release(); }
    }

    private async Task SaveAsync(AppPreferences p)
    {
        if (_path is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var tmp = _path + ".tmp";
            await File.WriteAllTextAsync(tmp, ToJson(p).ToJsonString(new JsonSerializerOptions { WriteIndented = true }))
                .ConfigureAwait(false);
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppLog.W(Tag, "", ex); }
    }

    public Task SetLiveFormat(LiveFormat v) => Edit(p => p with { LiveFormat = v });
    public Task SetResizeMode(ResizeMode v) => Edit(p => p with { ResizeMode = v });
    public Task SetSubtitlesEnabled(bool v) => Edit(p => p with { SubtitlesEnabled = v });
    public Task SetSubtitleScale(float v) => Edit(p => p with { SubtitleScale = SubtitleStyle.NormalizedScale(v) });
    public Task SetSubtitleColor(SubtitleColor v) => Edit(p => p with { SubtitleColor = v });
    public Task SetSubtitleBackground(SubtitleBackground v) => Edit(p => p with { SubtitleBackground = v });
    public Task SetPreferredAudioLanguage(string? v) => Edit(p => p with { PreferredAudioLanguage = v });
    public Task SetPreferredSubtitleLanguage(string? v) => Edit(p => p with { PreferredSubtitleLanguage = v });
    public Task SetEpgEnabled(bool v) => Edit(p => p with { EpgEnabled = v });
    public Task SetEpgUseXmltv(bool v) => Edit(p => p with { EpgUseXmltv = v });
    public Task SetEpgLastImport(long v) => Edit(p => p with { EpgLastImport = v });
    public Task SetParentalLocalPin(string? v) => Edit(p => p with { ParentalLocalPin = v });
    public Task SetAutoPlayNextEpisode(bool v) => Edit(p => p with { AutoPlayNextEpisode = v });
    public Task SetLivePreview(bool v) => Edit(p => p with { LivePreview = v });
    public Task SetAutostart(bool v) => Edit(p => p with { Autostart = v });
    public Task SetUpdateDeclined(string? version) => Edit(p => p with { UpdateDeclinedVersion = version });
    public Task SetActivePlaylist(string? key) => Edit(p => p with { ActivePlaylist = key });
    public Task SetSort(ContentType type, VodSort sort) =>
        Edit(p => type == ContentType.Series ? p with { SeriesSort = sort } : p with { MovieSort = sort });
    public Task SetLicenseNoticeDay(string? day) => Edit(p => p with { LicenseNoticeDay = day });

    /// <summary>Picks the whole look (the theme switcher's write).</summary>
    public Task SetUiStyle(UiStyle v) => Edit(p => p with { UiStyle = v });
    public Task SetUiColors(UiColors v) => Edit(p => p with { UiColors = v });
    public Task SetUiTheme(UiTheme v) => Edit(p => p with { UiTheme = v });
    public Task SetLanguage(string? v) => Edit(p => p with { Language = v });
    public Task SetVolume(int v) => Edit(p => p with { Volume = Math.Clamp(v, 0, 100) });

    /// <summary>Writes the launch default (<paramref name="kind"/> null) or one kind's choice.</summary>
    public Task SetPlayer(PlaybackKind? kind, string? choice) => Edit(p => kind switch
    {
        null => p with { PlayerGlobal = choice ?? "builtin" },
        PlaybackKind.Live => p with { PlayerLive = choice },
        PlaybackKind.Movie => p with { PlayerMovies = choice },
        PlaybackKind.Series => p with { PlayerSeries = choice },
        _ => p with { PlayerCatchup = choice },
    });

    /// <summary>Hides or unhides one category of the active connection.</summary>
    public Task SetCategoryHidden(ContentType type, string categoryId, bool hidden) => Edit(p =>
    {
        var key = HiddenCategory.Key(type, categoryId);
        return p with { HiddenCategories = hidden ? p.HiddenCategories.Add(key) : p.HiddenCategories.Remove(key) };
    });

    /// <summary>Unhides every category of one kind (the "show all" control).</summary>
    public Task ShowAllCategories(ContentType type) => Edit(p =>
    {
        var prefix = HiddenCategory.Key(type, "");
        return p with
        {
            HiddenCategories = ValueSet<string>.Of(
                p.HiddenCategories.Where(k => !k.StartsWith(prefix, StringComparison.Ordinal))),
        };
    });

    /// <summary>Remembers a channel's "pin HLS" choice, evicting the oldest past the bound.</summary>
    public Task RememberHlsChannel(long channelId) => Edit(p =>
    {
        var set = p.HlsChannels;
        if (set.Count >= MaxRememberedChannels) set = ValueSet<long>.Of(set.Skip(set.Count - 150));
        return p with { HlsChannels = set.Add(channelId) };
    });

    /// <summary>Remembers a channel's software-decode choice, evicting the oldest past the bound.</summary>
    public Task RememberSoftwareChannel(long channelId) => Edit(p =>
    {
        var set = p.SoftwareChannels;
        if (set.Count >= MaxRememberedChannels) set = ValueSet<long>.Of(set.Skip(set.Count - 150));
        return p with { SoftwareChannels = set.Add(channelId) };
    });

    /// <summary>Applies the portal's recommended UI style once per distinct value — the stored
    /// style is overridden only when the portal's "last applied" marker changes, so a
    /// user's later manual pick survives the portal's next load.</summary>
    public Task ApplyPortalUiStyle(string? key) => Edit(p =>
        PrefKeys.UiStyleFrom(key) is { } style && p.PortalUiStyleSeen != PrefKeys.Key(style)
            ? p with { PortalUiStyleSeen = PrefKeys.Key(style), UiStyle = style }
            : p);

    /// <summary>Applies the portal's recommended subtitle defaults once per distinct push —
    /// the reference client's <c>setPortalSubtitles</c>: each present field (enabled, size,
    /// colour, background) becomes the stored subtitle style, fields absent or unparseable
    /// keep their value, and the push's signature is remembered so a later identical push
    /// (every portal refresh caches the same file) can't clobber a manual subtitle-style
    /// change in the control panel. A null push leaves everything as it is.</summary>
    public Task ApplyPortalSubtitles(SubtitleDefaults? defaults) => Edit(p =>
    {
        var sig = defaults?.Signature();
        if (sig is null || p.PortalSubtitlesSeen == sig) return p;
        var next = p with { PortalSubtitlesSeen = sig };
        if (defaults!.Enabled is { } enabled) next = next with { SubtitlesEnabled = enabled };
        if (defaults.Size is { } size) next = next with { SubtitleScale = SubtitleStyle.ScaleOfPercent(size) };
        if (PrefKeys.SubtitleColorFrom(defaults.Color) is { } color) next = next with { SubtitleColor = color };
        if (PrefKeys.SubtitleBackgroundFrom(defaults.Background) is { } background) next = next with { SubtitleBackground = background };
        return next;
    });

    /// <summary>Records the most recent live category + channel (the portal's restore point
    /// and the code's resume fallback).</summary>
    public Task SetLastLive(string? categoryId, long channelId) =>
        Edit(p => p with { LastLiveCategoryId = categoryId, LastLiveChannelId = channelId });

    /// <summary>Records one announcement as shown, bounded to ids portal still sends.</summary>
    public Task DismissAnnouncement(long id, IReadOnlySet<long> stillActive) =>
        Edit(p => p with { DismissedAnnouncements = ValueSet<long>.Of(p.DismissedAnnouncements.Where(stillActive.Contains)).Add(id) });

    /// <summary>The factory reset: back to every default. Profiles and the active-profile
    /// pointer are separate files and untouched; the dismissed-announcement bits go too.</summary>
    public Task ClearAll() => Edit(_ => new AppPreferences());

    // ---- JsonNode helpers ------------------------------------------------------------------

    private static string? Str(JsonObject p, string key) => p[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    private static bool? Bool(JsonObject p, string key) => p[key] is JsonValue v && v.TryGetValue(out bool b) ? b : null;
    private static long? Long(JsonObject p, string key) => p[key] is JsonValue v && v.TryGetValue(out long i) ? i : null;
    private static float? Float(JsonObject p, string key) => p[key] is JsonValue v && v.TryGetValue(out float f) ? f : null;
    private static IEnumerable<string> Strings(JsonObject p, string key) =>
        p[key] is JsonArray arr ? arr.Select(n => n is JsonValue v && v.TryGetValue(out string? s) ? s : null).OfType<string>() : [];
}
