/*
 * Defines the rail's top-level destinations. Extension methods map each one to a localized label
 * key, an icon glyph and whether the portal's Features allow it. All lists every value for the
 * rail to iterate.
 */
using PelnoFen.Core.Portal;

namespace PelnoFen.App.Ui;

/// <summary>Top-level destinations in rail order.</summary>
public enum Section { Home, Search, Live, Movies, Series, Epg, Catchup, Radio, Favorites, History, Settings }

/// <summary>Localized keys and icons: the rail renders entirely from these.</summary>
public static class Sections
{
    /// <summary>
    /// The discard arm covers Settings, so any section without its own arm falls back to the
    /// settings key.
    /// </summary>
    public static string LabelKey(this Section s) => s switch
    {
        Section.Home => "nav_home",
        Section.Search => "nav_search",
        Section.Live => "nav_live",
        Section.Movies => "nav_movies",
        Section.Series => "nav_series",
        Section.Epg => "nav_epg",
        Section.Catchup => "nav_catchup",
        Section.Radio => "nav_radio",
        Section.Favorites => "nav_favorites",
        Section.History => "nav_history",
        _ => "nav_settings",
    };

    /// <summary>
    /// As with LabelKey, the discard arm supplies the Settings glyph.
    /// </summary>
    public static string Icon(this Section s) => s switch
    {
        Section.Home => "\uE80F",
        Section.Search => "\uE721",
        Section.Live => "\uE7F4",
        Section.Movies => "\uE8B2",
        Section.Series => "\uE8F1",
        Section.Epg => "\uE787",
        Section.Catchup => "\uE81C",
        Section.Radio => "\uE8D6",
        Section.Favorites => "\uEB51",
        Section.History => "\uE823",
        _ => "\uE713",
    };

    /// <summary>Sections the portal advertises. Home, search and favorites always count:
    /// they are local.</summary>
    public static bool Enabled(this Section s, Features f) => s switch
    {
        Section.Live => f.Live,
        Section.Movies => f.Movies,
        Section.Series => f.Series,
        Section.Catchup => f.Catchup && f.Live,
        Section.Radio => f.Radio,
        Section.Epg => f.Epg && f.Live,
        _ => true,
    };

    /// <summary>
    /// Enum.GetValues returns values in ascending numeric order, which here matches the declaration
    /// order and so the rail order.
    /// </summary>
    public static readonly Section[] All = Enum.GetValues<Section>();
}
