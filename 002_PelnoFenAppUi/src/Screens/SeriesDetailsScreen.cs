/*
 * Builds the details screen for one series and keeps it in step with watch history and favorites.
 * The constructor subscribes to history, which is replaced by an empty map when the parental lock
 * hides the series, and to the series' favorite flag, then starts an async load through the
 * screen's UiJob. A successful load picks the season, creates the chrome and renders the header,
 * season chips and episode rows. Similar series load last, and only for non-adult series. History
 * updates patch the existing rows and rebuild the header, whose primary button comes from
 * ContinueTarget. Focus goes to a requested episode, the play button or the header button that had
 * it before, until anything inside the root gets focus.
 */
using System.Reactive.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;

namespace PelnoFen.App.Ui.Screens;

/// <summary>Series: seasons and episodes, with the continue-watching jump default.</summary>
public sealed class SeriesDetailsScreen : Screen
{
    readonly long _seriesId;
    readonly int? _focusSeason;
    /// <summary>
    /// Mutable, unlike the other two: it is cleared once the root gets focus or when the requested
    /// episode is not among the loaded rows.
    /// </summary>
    long? _focusEpisodeId;

    readonly Grid _root = new();
    readonly ScrollViewer _scroll;
    readonly UiJob _job = new("Details");
    readonly StackPanel _page = new();
    readonly Grid _headerHost = new();
    readonly Grid _seasonHost = new() { Margin = Dsl.Pad(0, 24, 0, 0) };
    readonly StackPanel _episodes = new() { Spacing = 12, Margin = Dsl.Pad(56, 8, 56, 0) };
    readonly Grid _similarHost = new() { Margin = Dsl.Pad(0, 24, 0, 0) };
    /// <summary>
    /// Holds rows for the selected season only, because RenderEpisodes rebuilds it. Progress
    /// updates and focus lookups therefore never reach other seasons.
    /// </summary>
    readonly Dictionary<long, EpisodeRow> _rows = [];

    SeriesDetails? _details;
    IReadOnlyList<Series> _similar = [];
    IReadOnlyDictionary<long, WatchEntry> _progress = new Dictionary<long, WatchEntry>();
    bool _favorite;
    /// <summary>
    /// The selected season number. It is null when the series has no seasons.
    /// </summary>
    int? _season;
    /// <summary>
    /// The episode whose row regains focus after the player closes. It starts as the requested
    /// episode, is set by a row click and is cleared by the header play button.
    /// </summary>
    long? _playedEpisodeId;
    /// <summary>
    /// Rebuilt by every header render. It stays null when ContinueTarget finds nothing to play.
    /// </summary>
    TvSurface? _play;
    FocusList<Season>? _chips;
    /// <summary>
    /// True only after DetailsChrome.Create has run, and set false again on error. RenderHeader
    /// does nothing while it is false, so history or favorite updates that arrive before the load,
    /// or during an error, are ignored.
    /// </summary>
    bool _chrome;
    /// <summary>
    /// Stays true until something inside _root receives focus. While true, renders may place the
    /// initial focus themselves.
    /// </summary>
    bool _focusPending = true;

    public SeriesDetailsScreen(long seriesId, long? focusEpisodeId = null, int? focusSeason = null)
    {
        _seriesId = seriesId;
        _focusSeason = focusSeason;
        _focusEpisodeId = focusEpisodeId;
        _playedEpisodeId = focusEpisodeId;
        Children.Add(_root);
        // GotFocus bubbles up from any child. The first focus anywhere means initial placement is
        // done, so later renders stop moving focus to a requested episode or to play.
        _root.GotFocus += (_, _) =>
        {
            _focusPending = false;
            _focusEpisodeId = null;
        };
        _root.Children.Add(Backdrop.Create(0.7));
        _root.Children.Add(States.Loading());
        _page.Padding = new Thickness(0, DetailsChrome.ContentTop, 0, 32);
        _page.Children.Add(_headerHost);
        _page.Children.Add(_seasonHost);
        _page.Children.Add(_episodes);
        _page.Children.Add(_similarHost);
        _scroll = new ScrollViewer { Content = _page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, IsTabStop = false };
        ScrollPivot.Attach(_scroll, _page);
        var app = Services;
        // CombineLatest waits until both streams have emitted once. While the series is locked,
        // every row and ContinueTarget see an empty history.
        Watch(app.History.EpisodesOfSeries(seriesId)
                .CombineLatest(app.Parental.NotInHistory, (episodes, hidden) =>
                    hidden.IsLocked(ContentType.Series, seriesId)
                        ? (IReadOnlyDictionary<long, WatchEntry>)new Dictionary<long, WatchEntry>()
                        : episodes),
            progress =>
            {
                _progress = progress;
                // Existing rows are updated in place rather than rebuilt, so a focused row keeps
                // its focus.
                foreach (var (id, row) in _rows)
                    row.SetEntry(progress.GetValueOrDefault(id));
                RenderHeader();
            });
        // DistinctUntilChanged keeps changes to other series' favorites from rebuilding the
        // header.
        Watch(app.Favorites.ObserveIds(ContentType.Series).Select(ids => ids.Contains(seriesId)).DistinctUntilChanged(),
            favorite =>
            {
                _favorite = favorite;
                RenderHeader();
            });
        // The error retry calls Load with force: true instead.
        Load(force: false);
    }

    /// <summary>
    /// Each await is followed by a cancellation check, so a cancelled run stops before it writes
    /// fields or touches the UI.
    /// </summary>
    void Load(bool force) => _job.Launch(async ct =>
    {
        var app = Services;
        var outcome = await app.Catalog.SeriesDetails(_seriesId, force, ct);
        ct.ThrowIfCancellationRequested();
        if (outcome.ErrorOrNull is { } error)
        {
            // Drops the chrome flag so history and favorite updates do not render a header over
            // the error view.
            _chrome = false;
            DetailsChrome.Error(_root, error, () => Load(force: true));
            return;
        }
        var details = outcome.ValueOrDefault!;
        var adult = app.Parental.IsAdult(ContentType.Series, _seriesId, details.Series.CategoryId);
        // For adult series the last-watched lookup is skipped, so the season choice falls back to
        // the requested season or the first one.
        var watch = adult
            ? null
            : await app.History.LastEpisodeOfSeries(_seriesId);
        ct.ThrowIfCancellationRequested();

        _details = details;
        // Example: focusSeason 3 with no episodes keyed 3, and a last watch in season 2, which has
        // episodes, gives 2. If neither matches, the first listed season is used, or null when
        // there are none.
        _season = _focusSeason is { } focused && details.Episodes.ContainsKey(focused) ? focused
            : watch?.Season is { } s && details.Episodes.ContainsKey(s) ? s
            : details.Seasons.FirstOrDefault()?.Number;
        DetailsChrome.Create(_root, Dsl.S("nav_series"), details.Series.Backdrop, details.Series.Cover, _scroll);
        _chrome = true;
        RenderHeader();
        RenderSeasons();
        RenderEpisodes();
        // The requested episode is focused only if it belongs to the chosen season and so has a
        // row.
        if (_focusPending && _focusEpisodeId is { } focusId && _rows.TryGetValue(focusId, out var row))
            FocusEpisode(row.Surface);
        else if (_focusPending && _focusEpisodeId != null)
        {
            // The requested episode has no row in the chosen season: land on the primary action.
            _focusEpisodeId = null;
            if (_play != null) FocusWhenReady(_play);
        }
        // Adult series stop here, without similar series.
        if (adult) return;

        var similar = await app.Catalog.SimilarSeries(details.Series, 20);
        _similar = similar;
        ct.ThrowIfCancellationRequested();
        RenderSimilar();
    });

    /// <summary>The episode to continue with: the last one watched if unfinished, else the one after it, else the first.</summary>
    (Episode Episode, bool InProgress)? ContinueTarget()
    {
        var details = _details;
        if (details == null) return null;
        // Takes the most recently updated history entry across all episodes of the series.
        var entry = _progress.Values.OrderByDescending(e => e.UpdatedAt).FirstOrDefault();
        // Example: the latest entry is episode 5, fully watched, and NextAfter returns episode 6,
        // so the result is (6, false). An entry whose episode is missing from the details, or a
        // watched last episode with no next, falls through to the first episode.
        if (entry != null && details.Episode(entry.ItemId) is { } last)
        {
            if (!PlaybackProgress.IsWatched(entry.PositionMs, entry.DurationMs))
                return (last, true);
            if (details.NextAfter(last) is { } next)
                return (next, false);
        }
        // The first episode of the lowest-numbered season that has any. The result is null when no
        // season has episodes.
        var first = details.Episodes.OrderBy(kv => kv.Key).Select(kv => kv.Value.FirstOrDefault()).FirstOrDefault(e => e != null);
        return first != null ? (first, false) : null;
    }

    void RenderHeader()
    {
        var details = _details;
        if (details == null || !_chrome) return;
        var series = details.Series;
        var color = Theme.Colors;
        // The id of the focused header button is read before the rebuild, so focus can move to the
        // new button with the same id.
        var focusedId = DetailsChrome.FocusedId(_headerHost);
        var total = details.Episodes.Values.Sum(e => e.Count);
        var info = Dsl.VStack(0, Dsl.Text(series.Name, TextKind.HeadlineMedium, maxLines: 2));
        // The year is the first four characters of the release date, for example "2019-05-01"
        // gives "2019". Dates shorter than four characters show no year.
        info.Children.Add(Dsl.Margin(Media.MetaRow(series.ReleaseDate is { Length: >= 4 } date ? date[..4] : null,
            Format.Rating(series.Rating), series.Genre, Dsl.P("episodes_count", total, total)), 0, 8, 0, 0));
        if (!string.IsNullOrWhiteSpace(series.Plot))
            info.Children.Add(Dsl.Margin(Dsl.Text(series.Plot, TextKind.BodyLarge,
                Palette.WithAlpha(color.Foreground, 0.88f), maxLines: 4), 0, 12, 0, 8));
        if (!string.IsNullOrWhiteSpace(series.Cast))
            info.Children.Add(DetailsChrome.InfoLine(Dsl.S("details_cast"), series.Cast));
        var actions = new WrapPanel { Margin = Dsl.Pad(0, 16, 0, 0) };
        _play = null;
        if (ContinueTarget() is { } target)
        {
            var (episode, inProgress) = target;
            // An unfinished episode gets the continue label with season and episode. Otherwise the
            // label is the play text plus the episode code.
            var label = inProgress
                ? Dsl.S("series_continue", episode.Season, episode.EpisodeNum)
                : $"{Dsl.S("action_play")} {TextUtil.EpisodeCode(episode.Season, episode.EpisodeNum)}";
            var episodeId = episode.Id;
            _play = DetailsChrome.IdButton("play", label, () =>
            {
                // Cleared so OnPlayerClosed finds no row and leaves focus alone after playback
                // started from the header.
                _playedEpisodeId = null;
                Go.Play(new PlayerRequest("episode", episodeId, null, series.SeriesId));
            }, "\uE768", TvButtonStyle.Primary);
            actions.Children.Add(_play);
        }
        actions.Children.Add(DetailsChrome.IdButton("favorite",
            Dsl.S(_favorite ? "action_favorite_remove" : "action_favorite_add"), ToggleFavorite,
            _favorite ? "\uEB51" : "\uEB52", TvButtonStyle.Secondary));
        if (!string.IsNullOrWhiteSpace(series.Trailer))
            actions.Children.Add(DetailsChrome.IdButton("trailer", Dsl.S("action_trailer"),
                () => DetailsChrome.OpenTrailer(series.Trailer!), "\uE8B2", TvButtonStyle.Ghost));
        info.Children.Add(actions);
        _headerHost.Children.Clear();
        _headerHost.Children.Add(DetailsChrome.Header(series.Cover, series.Name, 180, info));
        // Restores focus to the rebuilt button that had it before. Failing that, play gets focus
        // only while initial focus is pending and no episode was requested.
        if (DetailsChrome.FindById(_headerHost, focusedId) is { } focused)
            FocusWhenReady(focused);
        else if (_focusPending && _focusEpisodeId == null && _play != null)
            FocusWhenReady(_play);
    }

    void RenderSeasons()
    {
        // Chips are rebuilt from scratch, and _chips stays null when there are no seasons.
        _seasonHost.Children.Clear();
        _chips = null;
        if (_details is not { } details) return;
        if (details.Seasons.Count == 0)
        {
            _seasonHost.Children.Add(Dsl.Margin(Dsl.Text(Dsl.S("series_no_episodes"), TextKind.BodyLarge,
                Theme.Colors.Muted, maxLines: 1), 56, 24));
            return;
        }
        var filter = new FocusList<Season>(ListKind.Horizontal, (_, season) =>
        {
            var name = string.IsNullOrWhiteSpace(season.Name) ? Dsl.S("season_n", season.Number) : season.Name;
            // The selected look is fixed when the chip is built from _season, which is why
            // SelectSeason rebuilds the chips.
            return Buttons.Chip(name, season.Number == _season, () => SelectSeason(season.Number));
        }, spacing: 10, itemWidth: 160, itemHeight: 280, padding: Dsl.Pad(56, 8))
        { Items = details.Seasons };
        // Math.Max turns -1, for a season not in the list, into the first chip.
        filter.Remember(Math.Max(0, IndexOfSeason(_season)));
        _chips = filter;
        _seasonHost.Children.Add(filter);
    }

    /// <summary>
    /// Linear search by season number. It returns -1 when the number is null or not present.
    /// </summary>
    int IndexOfSeason(int? number)
    {
        var seasons = _details?.Seasons ?? [];
        for (var i = 0; i < seasons.Count; i++) if (seasons[i].Number == number) return i;
        return -1;
    }

    void SelectSeason(int number)
    {
        // Choosing the current season again changes nothing.
        if (_season == number) return;
        _season = number;
        RenderSeasons();
        RenderEpisodes();
        if (_chips is { } chips)
        {
            var index = Math.Max(0, IndexOfSeason(number));
            // The rebuilt chip list is not loaded yet, so focusing its selected chip waits for
            // Loaded and then goes through the dispatcher queue.
            chips.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() =>
                chips.FocusIndex(index, FocusState.Programmatic));
        }
    }

    void RenderEpisodes()
    {
        _episodes.Children.Clear();
        _rows.Clear();
        // Nothing is rendered when there is no details object, no selected season or no episodes
        // under that season.
        if (_details is not { } details || _season is not { } season
            || !details.Episodes.TryGetValue(season, out var items)) return;
        var series = details.Series;
        foreach (var episode in items)
        {
            var row = new EpisodeRow(episode, series.Backdrop ?? series.Cover,
                _progress.GetValueOrDefault(episode.Id), () =>
                {
                    // Remembered so OnPlayerClosed can refocus this row.
                    _playedEpisodeId = episode.Id;
                    Go.Play(new PlayerRequest("episode", episode.Id, null, series.SeriesId));
                });
            // Rows are keyed by episode id, so a duplicate id replaces the earlier entry while
            // both surfaces are still shown.
            _rows[episode.Id] = row;
            _episodes.Children.Add(row.Surface);
        }
    }

    /// <summary>
    /// One focusable episode surface: a thumbnail with an overlay for progress marks beside title,
    /// metadata and an optional plot. SetEntry can redraw the overlay at any time.
    /// </summary>
    sealed class EpisodeRow
    {
        public TvSurface Surface { get; }
        readonly TextBlock? _plot;
        readonly Grid _overlay = new();

        public EpisodeRow(Episode episode, string fallbackImage, WatchEntry? entry, Action onClick)
        {
            var color = Theme.Colors;
            var thumb = new Grid { Width = 176, Height = 99, CornerRadius = new CornerRadius(6) };
            thumb.Children.Add(new NetImage(episode.Image ?? fallbackImage, episode.Title, radius: 6));
            thumb.Children.Add(_overlay);
            var info = Dsl.VStack(2,
                Dsl.Text($"{episode.EpisodeNum}. {episode.Title}", TextKind.TitleSmall, maxLines: 1),
                Media.MetaRow(TextUtil.EpisodeCode(episode.Season, episode.EpisodeNum),
                    Format.Duration(episode.DurationSecs), episode.ReleaseDate));
            if (!string.IsNullOrWhiteSpace(episode.Plot))
            {
                _plot = Dsl.Margin(Dsl.Text(episode.Plot, TextKind.BodySmall, color.Muted, maxLines: 2), 0, 4, 0, 0);
                info.Children.Add(_plot);
            }
            info.VerticalAlignment = VerticalAlignment.Center;
            var content = Dsl.Grid("Auto,*");
            content.ColumnSpacing = 16;
            content.Margin = Dsl.Pad(10);
            Dsl.Add(content, Dsl.At(thumb, column: 0), Dsl.At(info, column: 1));
            Surface = new TvSurface { Click = onClick, FocusedScale = 1.02f, Radius = Theme.Dimens.Radius, Content = content };
            // The plot text brightens while the row has visual focus and returns to muted
            // afterwards.
            Surface.VisualFocusChanged += focused =>
            {
                if (_plot != null)
                    _plot.Foreground = Theme.Brush(focused ? Palette.WithAlpha(color.Foreground, 0.85f) : color.Muted);
            };
            AutomationProperties.SetName(Surface, TextUtil.EpisodeCode(episode.Season, episode.EpisodeNum) + " " + episode.Title);
            SetEntry(entry);
        }

        public void SetEntry(WatchEntry? entry)
        {
            // The overlay is redrawn from scratch. A null entry shows nothing, a started unwatched
            // entry shows a progress line, and a watched entry shows only the check mark.
            _overlay.Children.Clear();
            var watched = entry != null && PlaybackProgress.IsWatched(entry.PositionMs, entry.DurationMs);
            if (entry != null && !watched && entry.Progress > 0)
                _overlay.Children.Add(Dsl.Margin(Dsl.Align(Media.ProgressLine(entry.Progress, null, 3, Theme.White(0.18f)),
                    HorizontalAlignment.Stretch, VerticalAlignment.Bottom), 6));
            if (!watched) return;
            var mark = Dsl.Margin(Dsl.Align(
                Dsl.Size(Dsl.Box(Dsl.Center(Dsl.Icon("\uE73E", 14, Colors.White)),
                    Theme.Colors.Success, 11, borderWidth: 1), 22, 22),
                HorizontalAlignment.Right, VerticalAlignment.Top), 6);
            AutomationProperties.SetName(mark, Dsl.S("watched"));
            _overlay.Children.Add(mark);
        }
    }

    void RenderSimilar()
    {
        _similarHost.Children.Clear();
        // An empty list leaves the section blank.
        if (_similar.Count == 0) return;
        var row = new RowStack { Padding = new Thickness(0) };
        // Items are passed as objects and cast back to Series in the card factory.
        row.Set(new RowSpec("similar", Dsl.S("details_similar"), null, [.. _similar],
            o => Media.PosterCard(((Series)o).Name, ((Series)o).Cover, () => Go.Series(((Series)o).SeriesId, true))));
        _similarHost.Children.Add(row);
    }

    void ToggleFavorite()
    {
        // Does nothing before details have loaded.
        if (_details?.Series is not { } series) return;
        var app = Services;
        // Runs on the app scope rather than the screen job. The header updates through the
        // favorites subscription, not here.
        AppScope.Launch(_ => app.Favorites.Toggle(new Favorite(ContentType.Series, series.SeriesId,
            series.Name, series.Cover, series.CategoryId)), "Details");
    }

    public override bool OnPlayerClosed()
    {
        // Returns true only when the last played episode still has a row to focus. Otherwise it
        // returns false and moves no focus.
        if (_playedEpisodeId is { } id && _rows.TryGetValue(id, out var row))
        {
            FocusWhenReady(row.Surface);
            return true;
        }
        return false;
    }

    public override void FocusInitial()
    {
        // Tries the requested episode row first, then the play button, then the base behaviour.
        if (_focusEpisodeId is { } focusId && _rows.TryGetValue(focusId, out var row))
            FocusEpisode(row.Surface);
        else if (_play != null)
            FocusWhenReady(_play);
        else
            base.FocusInitial();
    }

    // Brings the episode into view and focuses it, once it is loaded.
    void FocusEpisode(TvSurface row)
    {
        // UpdateLayout makes row positions current before the row is scrolled to 20 percent from
        // the top without animation, and then focused.
        void BringIntoViewAndFocus()
        {
            _scroll.UpdateLayout();
            row.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0.2, AnimationDesired = false });
            row.Focus(FocusState.Programmatic);
        }
        // A one-shot handler that detaches itself, so a later reload of the row does not scroll or
        // focus it again.
        void OnLoaded(object sender, RoutedEventArgs e)
        {
            row.Loaded -= OnLoaded;
            BringIntoViewAndFocus();
        }
        if (row.IsLoaded) BringIntoViewAndFocus();
        else row.Loaded += OnLoaded;
    }
}
