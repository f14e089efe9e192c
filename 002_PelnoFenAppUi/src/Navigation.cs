/*
 * Provides fixed navigation entry points, keyboard scrolling for lists and the sidebar section
 * table. Go sends detail screens through the app-wide Navigator and playback through PlayerHost
 * via a PlayerRequest, and its Open method dispatches any content type to the matching entry
 * point. ScrollPivot takes over bring-into-view requests during keyboard use and scrolls to a
 * pivot offset instead. Sections maps each Section to a label key and an icon glyph, gates
 * sections on portal features, and lists every value.
 */
using PelnoFen.App.Ui.Controls;
using PelnoFen.App.Ui.Player;
using PelnoFen.App.Ui.Screens;
using PelnoFen.Core.Domain;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PelnoFen.App.Ui;

/// <summary>Požadavek na spuštění přehrávače.</summary>
/// <param name="FromStart">Přehrát od začátku.</param>
/// <param name="Preview">Spustit zastaveno na prvním snímku.</param>
/// <param name="SeriesOnBack">Při zavření se vrátit k sérii.</param>
public sealed record PlayerRequest(
    string Kind,
    long Id,
    string CategoryId = null,
    long? SeriesId = null,
    long? StartMs = null,
    long? EndMs = null,
    string Title = null,
    bool FromStart = false,
    bool Preview = false,
    bool SeriesOnBack = false);

/// <summary>Cíl návratu ze sledování epizody k sérii.</summary>
public sealed record SeriesReturn(long SeriesId, long EpisodeId, int Season);

/// <summary>Pevné navigační vstupy ze stránek.</summary>
public static class Go
{
    /// <summary>
    /// Read from App.Navigator on each access rather than cached, so every call uses whatever
    /// navigator App exposes at that moment.
    /// </summary>
    static Navigator Nav => App.Navigator;

    public static void Section(Section section) => Nav.Navigate(section);

    public static void Play(PlayerRequest request) => PlayerHost.Open(request);

    /// <summary>
    /// Live channels skip any details screen and go straight to the player with kind "live";
    /// categoryId passes through and may be null.
    /// </summary>
    public static void Live(long channelId, string categoryId = null) =>
        Play(new PlayerRequest(Kind: "live", Id: channelId, CategoryId: categoryId));

    /// <summary>
    /// Detail filmu. <paramref name="replace"/> nahradí detail filmu na vrcholu navigace místo
    /// přidání nového.
    /// </summary>
    public static void Movie(long streamId, bool replace = false)
    {
        var s = new MovieDetailsScreen(streamId);
        // Replacement happens only when a movie details screen is already on top; with replace
        // true over any other screen the new details are pushed, so that screen stays in the
        // history.
        if (replace && Nav.Top is MovieDetailsScreen) Nav.Replace(s);
        else Nav.Push(s);
    }

    public static void Series(long seriesId, bool replace = false)
    {
        // Same replace rule as Movie, but it checks for a series details screen on top.
        var s = new SeriesDetailsScreen(seriesId);
        if (replace && Nav.Top is SeriesDetailsScreen) Nav.Replace(s);
        else Nav.Push(s);
    }

    /// <summary>
    /// Opens series details preselected to the episode and season just watched, and hands
    /// returnFocus to Push together with the screen.
    /// </summary>
    public static void SeriesFromPlayer(SeriesReturn target, Control returnFocus) =>
        Nav.Push(new SeriesDetailsScreen(target.SeriesId, target.EpisodeId, target.Season), returnFocus);

    public static void Category(ContentType type, string categoryId, string title) =>
        Nav.Push(new CategoryGridScreen(type, categoryId, title));

    /// <summary>
    /// Does nothing while App.Window is null.
    /// </summary>
    public static void Back() => App.Window?.GoBack();

    /// <summary>Kontextové spuštění položky kteréhokoli typu (hledání, oblíbené, historie).</summary>
    public static void Open(ContentType type, long itemId, long? seriesId = null, string categoryId = null)
    {
        // Content types without a case fall through and nothing happens.
        switch (type)
        {
            case ContentType.Live:
                Live(itemId, categoryId);
                break;
            case ContentType.Radio:
                // Radio does not navigate: the station starts in the current radio controller, and
                // nothing happens when there is none.
                RadioController.Current?.PlayStation(itemId);
                break;
            case ContentType.Movie:
                Movie(itemId);
                break;
            case ContentType.Series:
                Series(itemId);
                break;
            case ContentType.Episode:
                // Epizoda — po zavření přehrávače se vrací k její sérii.
                Play(new PlayerRequest(Kind: "episode", Id: itemId, SeriesId: seriesId, SeriesOnBack: true));
                break;
        }
    }
}

/// <summary>
/// Svislé posouvání seznamů při ovládání klávesnicí: místo výchozího přivedení do pohledu
/// svitek posune obsah podle pivotu vypočteného z polohy cílového prvku.
/// </summary>
public static class ScrollPivot
{
    /// <summary>
    /// Attached boolean, false by default; Attach reads it on the target's ancestors.
    /// </summary>
    public static readonly DependencyProperty WholeIntoViewProperty =
        DependencyProperty.RegisterAttached("WholeIntoView", typeof(bool), typeof(ScrollPivot), new PropertyMetadata(false));

    /// <summary>Označený prvek svitek přivede do pohledu celý, ne jen jeho požadovanou část.</summary>
    public static void SetWholeIntoView(UIElement element, bool value) => element.SetValue(WholeIntoViewProperty, value);

    /// <summary>
    /// Zachytí požadavky na přivedení do pohledu v obsahu a posune svitek podle pivotu.
    /// Má-li cíl nebo některý jeho předek označení <c>WholeIntoView</c>, použije se celý ten předek.
    /// </summary>
    public static void Attach(ScrollViewer scroll, FrameworkElement content)
    {
        // Runs for every bring-into-view request raised inside content, for example when keyboard
        // focus moves to a row.
        content.BringIntoViewRequested += (_, args) =>
        {
            // Jen při ovládání klávesnicí a se známým cílem; jinak výchozí chování.
            if (!InputMode.Keyboard || args.TargetElement is null) return;

            // Nejbližší označený předek nahradí cíl celou svou plochou.
            var target = args.TargetElement;
            var rect = args.TargetRect;
            // Walks from the target up to, but not including, content, so the nearest marked
            // ancestor wins. Its rect becomes its full size in its own coordinates.
            for (DependencyObject d = target; d is not null && d != content; d = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(d))
                if (d is UIElement e && (bool)e.GetValue(WholeIntoViewProperty))
                {
                    target = e;
                    rect = new Windows.Foundation.Rect(0, 0, e.ActualSize.X, e.ActualSize.Y);
                    break;
                }

            // Marking the request handled keeps the framework's default bring-into-view from also
            // scrolling.
            args.Handled = true;
            // Converts the rect into content coordinates, so r.Y is the distance from the top of
            // the content, the same axis as the vertical offset that ChangeView takes.
            var r = target.TransformToVisual(content).TransformBounds(rect);
            var pivot = FocusList<object>.Pivot(r.Y, r.Height, scroll.ViewportHeight);
            // The pivot is clamped to the scrollable range (for example, -40 becomes 0).
            // Horizontal offset and zoom stay unchanged (null), and the change is animated.
            scroll.ChangeView(null, Math.Clamp(pivot, 0, scroll.ScrollableHeight), null, disableAnimation: false);
        };
    }
}

/// <summary>Pevné položky postranního panelu.</summary>
public static class Sections
{
    /// <summary>
    /// Any section without its own case, including Settings, falls back to "nav_settings"; Icon
    /// below has the same fallback.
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

    public static string Icon(this Section s) => s switch
    {
        Section.Home => "\uE80F",       // Home
        Section.Search => "\uE721",     // Search
        Section.Live => "\uE7F4",       // TV
        Section.Movies => "\uE8B2",     // Video
        Section.Series => "\uE8F1",     // Theater
        Section.Epg => "\uE787",        // Calendar
        Section.Catchup => "\uE81C",    // History
        Section.Radio => "\uE8D6",      // Microphone
        Section.Favorites => "\uEB51",  // Favorite
        Section.History => "\uE823",    // ClockLight
        _ => "\uE713",                  // Setting
    };

    /// <summary>Položky dostupné podle funkcí portálu.</summary>
    public static bool Enabled(this Section s, PelnoFen.Core.Portal.Features f) => s switch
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
    /// Every Section value, computed once when the type initializes, in underlying-value order.
    /// Enabled returns false for Catchup and Epg unless Live is also on, and always returns true
    /// for sections it does not list, so callers can filter All with it.
    /// </summary>
    public static readonly Section[] All = Enum.GetValues<Section>();
}
