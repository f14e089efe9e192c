/*
 * Defines the setting enums and an immutable preferences record whose fields carry their defaults,
 * plus subtitle sizing and the text keys that enum settings are stored under. PrefKeys.Key writes
 * an enum value as its lower-cased name, and the From parsers read such keys back, returning null
 * for unknown text. SubtitleStyle is built from the record's four subtitle fields. Its Percent and
 * Resized convert between a float scale and whole percents, always kept within 0.5 to 3.
 */
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;

namespace PelnoFen.Core.Settings;

public enum LiveFormat { Auto, Ts, Hls }
public enum ResizeMode { Fit, Fill, Zoom }
public enum SubtitleColor { White, Yellow, Green, Cyan }
public enum SubtitleBackground { None, Semi, Solid }
public enum UiStyle { Modern, Classic, Mag }
public enum UiColors { Classic }
public enum UiTheme { System, Dark, Light, Magenta }
public enum VodSort { Added, Title, TitleReverse, Year, Rating, Provider }
public enum PlaybackKind { Live, Movie, Series, Episode, Catchup }

/// <summary>The settings snapshot <see cref="UserPreferences"/> holds; every field has its default.</summary>
public sealed record AppPreferences
{
    public LiveFormat LiveFormat { get; init; } = LiveFormat.Auto;
    public ResizeMode ResizeMode { get; init; } = ResizeMode.Fit;
    public bool SubtitlesEnabled { get; init; } = true;
    public float SubtitleScale { get; init; } = 1f;
    public SubtitleColor SubtitleColor { get; init; } = SubtitleColor.White;
    public SubtitleBackground SubtitleBackground { get; init; } = SubtitleBackground.Semi;
    public string? PortalSubtitlesSeen { get; init; }
    public string? PreferredAudioLanguage { get; init; }
    public string? PreferredSubtitleLanguage { get; init; }
    public bool EpgEnabled { get; init; } = true;
    public bool EpgUseXmltv { get; init; } = true;
    public long EpgLastImport { get; init; }
    public string? ParentalLocalPin { get; init; }
    public string? LastLiveCategoryId { get; init; }
    public long LastLiveChannelId { get; init; }
    public bool AutoPlayNextEpisode { get; init; } = true;
    public bool LivePreview { get; init; } = true;
    public ValueSet<long> DismissedAnnouncements { get; init; } = ValueSet<long>.Empty;
    public string PlayerGlobal { get; init; } = "builtin";
    public string? PlayerLive { get; init; }
    public string? PlayerMovies { get; init; }
    public string? PlayerSeries { get; init; }
    public string? PlayerCatchup { get; init; }
    public bool Autostart { get; init; }
    public UiStyle? UiStyle { get; init; }
    public string? PortalUiStyleSeen { get; init; }
    public UiColors UiColors { get; init; } = UiColors.Classic;
    public UiTheme UiTheme { get; init; } = UiTheme.System;
    public ValueSet<long> HlsChannels { get; init; } = ValueSet<long>.Empty;
    public ValueSet<long> SoftwareChannels { get; init; } = ValueSet<long>.Empty;
    public ValueSet<string> HiddenCategories { get; init; } = ValueSet<string>.Empty;
    public string? Language { get; init; }
    public int Volume { get; init; } = 100;
    public string? UpdateDeclinedVersion { get; init; }
    public string? ActivePlaylist { get; init; }
    public string? LicenseNoticeDay { get; init; }
    public VodSort MovieSort { get; init; } = VodSort.Added;
    public VodSort SeriesSort { get; init; } = VodSort.Added;

    /// <summary>
    /// Only ContentType.Series reads SeriesSort; every other content type falls back to MovieSort.
    /// </summary>
    public VodSort SortOf(ContentType type) => type == ContentType.Series ? SeriesSort : MovieSort;

    /// <summary>The player chosen for one kind of playback; null means the same as for all.</summary>
    public string? SectionPlayer(PlaybackKind kind) => kind switch
    {
        PlaybackKind.Live => PlayerLive,
        PlaybackKind.Movie => PlayerMovies,
        PlaybackKind.Series or PlaybackKind.Episode => PlayerSeries,
        _ => PlayerCatchup,
    };

    /// <summary>
    /// A null section setting falls back to PlayerGlobal, so with the defaults
    /// PlayerFor(PlaybackKind.Live) gives "builtin".
    /// </summary>
    public string PlayerFor(PlaybackKind kind) => SectionPlayer(kind) ?? PlayerGlobal;

    /// <summary>The subtitle look the player and the preview render.</summary>
    public SubtitleStyle SubtitleStyle => new(SubtitlesEnabled, SubtitleScale, SubtitleColor, SubtitleBackground);
}

public sealed record SubtitleStyle(bool Enabled, float Scale, SubtitleColor Color, SubtitleBackground Background)
{
    /// <summary>
    /// Rounds to the nearest whole percent, so a scale of 1.254 gives 125.
    /// </summary>
    public int Percent => (int)MathF.Round(Scale * 100f);

    /// <summary>
    /// NaN or infinity becomes 1 before clamping, and finite values are clamped to 0.5..3, so 5
    /// gives 3 and 0.2 gives 0.5.
    /// </summary>
    public static float NormalizedScale(float scale) => Math.Clamp(float.IsFinite(scale) ? scale : 1f, 0.5f, 3f);

    /// <summary>
    /// Resized builds on this: a scale of 1.0 with steps of -6 gives 100 - 60 = 40 percent, which
    /// is 0.4 and is clamped up to 0.5.
    /// </summary>
    public static float ScaleOfPercent(int percent) => NormalizedScale(percent / 100f);

    /// <summary>The scale <paramref name="steps"/> steps of 10 % larger (negative: smaller).</summary>
    public float Resized(int steps) => ScaleOfPercent(Percent + steps * 10);
}

/// <summary>The stored keys of the settings' enum values, and their lenient parsers.</summary>
public static class PrefKeys
{
    /// <summary>
    /// Writes the lower-cased name, so VodSort.TitleReverse is stored as "titlereverse"; the
    /// case-insensitive From parsers read it back.
    /// </summary>
    public static string Key<T>(T value) where T : struct, Enum => value.ToString().ToLowerInvariant();

    /// <summary>
    /// "lime" is accepted as Green in addition to the enum names; any other text goes through From.
    /// </summary>
    public static SubtitleColor? SubtitleColorFrom(string? key) =>
        key?.Trim().ToLowerInvariant() == "lime" ? SubtitleColor.Green : From<SubtitleColor>(key);

    /// <summary>
    /// "transparent" maps to None and "black" to Solid; any other key is parsed as an enum name.
    /// </summary>
    public static SubtitleBackground? SubtitleBackgroundFrom(string? key) => key?.Trim().ToLowerInvariant() switch
    {
        "transparent" => SubtitleBackground.None,
        "black" => SubtitleBackground.Solid,
        _ => From<SubtitleBackground>(key),
    };

    public static UiStyle? UiStyleFrom(string? key) => From<UiStyle>(key);
    public static UiColors? UiColorsFrom(string? key) => From<UiColors>(key);
    public static UiTheme? UiThemeFrom(string? key) => From<UiTheme>(key);
    public static VodSort? VodSortFrom(string? key) => From<VodSort>(key);

    /// <summary>
    /// Returns opaque 0xAARRGGBB colours; White and any other value fall to the opaque white
    /// default.
    /// </summary>
    public static uint Argb(SubtitleColor color) => color switch
    {
        SubtitleColor.Yellow => 0xFFFFFF00u,
        SubtitleColor.Green => 0xFF00FF00u,
        SubtitleColor.Cyan => 0xFF00FFFFu,
        _ => 0xFFFFFFFFu,
    };

    /// <summary>
    /// Trims the key and parses it case-insensitively. IsDefined rejects numeric text such as "7"
    /// that TryParse would accept without a matching member, and null or unparsable keys give null.
    /// </summary>
    private static T? From<T>(string? key) where T : struct, Enum =>
        Enum.TryParse<T>(key?.Trim(), ignoreCase: true, out var v) && Enum.IsDefined(v) ? v : null;
}
