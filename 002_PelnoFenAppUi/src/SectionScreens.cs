/*
 * Maps a rail section to a new screen on each call. Home chooses Classic, Mag or the Modern
 * HomeScreen from Theme.Style, and any section not listed falls through to SettingsScreen.
 */
using PelnoFen.App.Ui.Screens;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Settings;

namespace PelnoFen.App.Ui;

/// <summary>The screen each section of the rail opens; home follows the UI style.</summary>
public static class SectionScreens
{
    public static Screen Create(Section section, Navigator navigator) => section switch
    {
        Section.Home => Theme.Style switch
        {
            UiStyle.Classic => new ClassicHomeScreen(),
            UiStyle.Mag => new MagHomeScreen(),
            _ => new HomeScreen(),
        },
        Section.Search => new SearchScreen(),
        Section.Live => new LiveScreen(),
        Section.Movies => new VodBrowseScreen(ContentType.Movie),
        Section.Series => new VodBrowseScreen(ContentType.Series),
        Section.Epg => new EpgScreen(),
        Section.Catchup => new CatchupScreen(),
        Section.Radio => new RadioScreen(),
        Section.Favorites => new FavoritesScreen(),
        Section.History => new HistoryScreen(),
        _ => new SettingsScreen(),
    };
}
