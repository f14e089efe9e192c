/*
 * Lists the hub sections in a fixed display order filtered by the enabled features, picks the
 * classic layout's icon for each, and builds the notice panel from the device message and
 * announcements.
 */
namespace PelnoFen.App.Ui.Screens;

using Microsoft.UI.Xaml;
using PelnoFen.Core.Portal;

using Announcement = PelnoFen.Core.Portal.Announcement;

/// <summary>
/// The hub's section list in display order. Sections the current features disable are hidden.
/// </summary>
internal static class Hub
{
    /// <summary>One hub tile: a section and the key of its one-line description.</summary>
    public sealed record Entry(Section Section, string Description);

    /// <summary>
    /// Array order is display order, and Entries keeps it when filtering.
    /// </summary>
    private static readonly Entry[] All =
    [
        new(Section.Live, "hub_desc_live"),
        new(Section.Movies, "hub_desc_movies"),
        new(Section.Series, "hub_desc_series"),
        new(Section.Catchup, "hub_desc_catchup"),
        new(Section.Epg, "hub_desc_epg"),
        new(Section.Radio, "hub_desc_radio"),
        new(Section.Favorites, "hub_desc_favorites"),
        new(Section.History, "hub_desc_history"),
        new(Section.Search, "hub_desc_search"),
        new(Section.Settings, "hub_desc_settings"),
    ];

    /// <summary>
    /// A new list is built on each call, holding only the entries Sections.Enabled accepts for
    /// these features.
    /// </summary>
    public static IReadOnlyList<Entry> Entries(Features features) =>
        All.Where(e => Sections.Enabled(e.Section, features)).ToList();

    /// <summary>
    /// Movies, Series and Favorites get glyphs of their own here, and every other section uses its
    /// icon from Sections.
    /// </summary>
    public static string? ClassicIcon(Section section) => section switch
    {
        Section.Movies => "\uE714",
        Section.Series => "\uE8B2",
        Section.Favorites => "\uEB52",
        _ => Sections.Icon(section),
    };

    /// <summary>One panel holding device/message cards, or <c>null</c> when there is nothing to say.</summary>
    public static FrameworkElement? Notices(IReadOnlyList<Announcement> announcements, string? deviceMessage)
    {
        // A blank or whitespace-only device message counts as absent.
        if (announcements.Count == 0 && string.IsNullOrWhiteSpace(deviceMessage)) return null;
        var panel = Dsl.VStack(8);
        panel.Margin = Dsl.Pad(Theme.Dimens.ScreenPaddingH, 8);
        // The device message comes first, as a warning card without a title.
        if (!string.IsNullOrWhiteSpace(deviceMessage)) panel.Children.Add(HomeScreen.NoticeCard(null, deviceMessage!, "warning"));
        // Each announcement gets a card that dismisses it.
        foreach (var announcement in announcements)
            panel.Children.Add(HomeScreen.NoticeCard(announcement.Title, announcement.Body, announcement.Level,
                () => App.State.DismissAnnouncement(announcement.Id)));
        return panel;
    }
}
