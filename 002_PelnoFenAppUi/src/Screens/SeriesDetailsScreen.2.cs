/*
 * Builds a TV-style details page for one series: a header with play, favorite and trailer buttons,
 * a strip of season chips, episode rows for the selected season, and a row of similar series. The
 * constructor lays out the page and subscribes to watch progress and to the favorite flag. Each of
 * those updates re-renders the header and does nothing until Load has stored `_details` and set
 * `_chrome`. Load fetches the details and picks the starting season, then renders the header,
 * seasons and episodes, and only then the similar row. `_details`, `_season` and `_progress` are
 * the shared state that every Render method reads.
 */
using System.Reactive.Linq;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.Data;
using PelnoFen.Core.Domain;

namespace PelnoFen.App.Ui.Screens;

/// <summary>Series details: header with seasons chips and episode rows with thumbnails and progress.</summary>
public sealed class SeriesDetailsScreen : Screen
{
    private readonly long _seriesId;
    private readonly Grid _root = new Grid();
    private readonly UiJob _job = new UiJob("Details");
    private readonly ScrollViewer _scroll;
    private readonly StackPanel _page = new StackPanel();
    private readonly Grid _headerHost = new Grid();
    private readonly Grid _seasonHost = new Grid { Margin = Dsl.Pad(0, 24, 0, 0) };
    private readonly StackPanel _episodes = new StackPanel { Spacing = 12, Margin = Dsl.Pad(56, 8, 56, 0) };
    private readonly Grid _similarHost = new Grid { Margin = Dsl.Pad(0, 24, 0, 0) };

    /// <summary>
    /// Holds the rows of the currently shown season, keyed by episode id. RenderEpisodes rebuilds
    /// it, and the progress subscription and OnPlayerClosed look rows up in it.
    /// </summary>
    private readonly Dictionary<long, EpisodeRow> _rows = new Dictionary<long, EpisodeRow>();
    private SeriesDetails? _details;
    private bool _favorite;
    private int? _season;
    /// <summary>
    /// Set only when playback starts from an episode row. The header play button clears it, so
    /// returning from that playback does not move focus into the list.
    /// </summary>
    private long? _playedEpisodeId;
    private IReadOnlyList<Series> _similar = Array.Empty<Series>();
    private IReadOnlyDictionary<long, WatchEntry> _progress = new Dictionary<long, WatchEntry>();
    private TvSurface? _play;
    private FocusList<Season>? _chips;
    /// <summary>
    /// Stays true until any element under `_root` gets focus. Until then, each header rebuild moves
    /// focus to the play button.
    /// </summary>
    private bool _focusPending = true;
    /// <summary>
    /// True only after a successful load has created the details chrome. The error path resets it
    /// so that RenderHeader stays a no-op.
    /// </summary>
    private bool _chrome;

    public SeriesDetailsScreen(long seriesId)
    {
        _seriesId = seriesId;
        Children.Add(_root);
        _root.GotFocus += (_, _) => _focusPending = false;
        _root.Children.Add(Backdrop.Create());
        _root.Children.Add(States.Loading());

        _page.Padding = new Microsoft.UI.Xaml.Thickness(0, DetailsChrome.ContentTop, 0, 32);
        _page.Children.Add(_headerHost);
        _page.Children.Add(_seasonHost);
        _page.Children.Add(_episodes);
        _page.Children.Add(_similarHost);
        _scroll = new ScrollViewer { Content = _page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, IsTabStop = false };
        ScrollPivot.Attach(_scroll, _page);

        // When parental controls lock this series out of history, progress is replaced by an empty
        // dictionary. No episode then shows progress, and ContinueTarget falls back to the first
        // episode.
        Watch(Services.History.EpisodesOfSeries(seriesId).CombineLatest(Services.Parental.NotInHistory, (episodes, hidden) =>
            hidden.IsLocked(ContentType.Series, seriesId) ? new Dictionary<long, WatchEntry>() : episodes), progress =>
        {
            _progress = progress;
            // Existing rows are updated in place instead of being rebuilt. A row with no entry
            // receives null, which clears its overlay.
            foreach (KeyValuePair<long, EpisodeRow> kv in _rows) kv.Value.SetEntry(progress.GetValueOrDefault(kv.Key));
            RenderHeader();
        });
        // DistinctUntilChanged means the header re-renders only when this series' favorite flag
        // actually flips, not on every change to the favorites list.
        Watch(Services.Favorites.ObserveIds(ContentType.Series).Select(ids => ids.Contains(seriesId)).DistinctUntilChanged(), favorite =>
        {
            _favorite = favorite;
            RenderHeader();
        });
        Load(false);
    }

    /// <summary>
    /// `force` is passed straight to the catalog request; the retry button on the error view passes
    /// true.
    /// </summary>
    private void Load(bool force) => _job.Launch(async ct =>
    {
        Outcome<SeriesDetails> outcome = await Services.Catalog.SeriesDetails(_seriesId, force, ct);
        // Checking the token after each await stops the job before it touches screen state if it
        // was cancelled while waiting.
        ct.ThrowIfCancellationRequested();
        AppError? error = outcome.ErrorOrNull;
        if (error is not null)
        {
            _chrome = false;
            DetailsChrome.Error(_root, error, () => Load(true));
            return;
        }
        SeriesDetails details = outcome.ValueOrDefault!;
        bool adult = Services.Parental.IsAdult(ContentType.Series, _seriesId, details.Series.CategoryId);
        // For adult content the history lookup is skipped. The season then falls back to the first
        // one, and the similar row is never loaded.
        WatchEntry? last = adult ? null : await Services.History.LastEpisodeOfSeries(_seriesId);
        ct.ThrowIfCancellationRequested();
        _details = details;
        // Example: if the last watched entry is season 3 and `Episodes` has key 3, season 3 is
        // selected. If key 3 is absent, the first season's Number is used. With no seasons at all,
        // `_season` is null.
        _season = last?.Season is int s && details.Episodes.ContainsKey(s) ? s : details.Seasons.FirstOrDefault()?.Number;
        DetailsChrome.Create(_root, Dsl.S("nav_series"), details.Series.Backdrop, details.Series.Cover, _scroll);
        // This must be set before RenderHeader, which returns early while it is false.
        _chrome = true;
        RenderHeader();
        RenderSeasons();
        RenderEpisodes();
        if (!adult)
        {
            var similar = await Services.Catalog.SimilarSeries(details.Series);
            _similar = similar;
            ct.ThrowIfCancellationRequested();
            RenderSimilar();
        }
    });

    private void RenderHeader()
    {
        SeriesDetails? details = _details;
        if (details is null || !_chrome) return;
        Series series = details.Series;
        Palette palette = Theme.Colors;
        // The focused button's id is captured before the header is cleared. After the rebuild,
        // focus returns to the button with the same id, so progress or favorite updates do not
        // drop focus.
        string? focusedId = DetailsChrome.FocusedId(_headerHost);
        // Counts episodes across all seasons; for example, seasons of 10 and 8 episodes give 18.
        int episodeCount = details.Episodes.Values.Sum(e => e.Count);
        StackPanel info = Dsl.VStack(0, Dsl.Text(series.Name, TextKind.HeadlineMedium, null, 2));
        info.Children.Add(Dsl.Margin(Media.MetaRow(
            series.ReleaseDate is { Length: >= 4 } ? series.ReleaseDate[..4] : null, Format.Rating(series.Rating), series.Genre,
            Dsl.P("episodes_count", episodeCount, episodeCount)), 0, 8, 0, 0));
        if (!string.IsNullOrWhiteSpace(series.Plot))
            info.Children.Add(Dsl.Margin(Dsl.Text(series.Plot!, TextKind.BodyLarge, Palette.WithAlpha(palette.Foreground, 0.88f), 4), 0, 12, 0, 8));
        if (!string.IsNullOrWhiteSpace(series.Cast))
            info.Children.Add(DetailsChrome.InfoLine(Dsl.S("details_cast"), series.Cast!));
        WrapPanel actions = new WrapPanel { Margin = Dsl.Pad(0, 16, 0, 0) };
        // Reset so that, when there is no continue target, FocusInitial falls back to the base
        // behaviour.
        _play = null;
        var target = ContinueTarget();
        if (target is not null)
        {
            (Episode ep, bool resume) = target.Value;
            // A resume shows the "continue" text with season and episode; otherwise it is the play
            // label followed by the episode code.
            string play = resume ? Dsl.S("series_continue", ep.Season, ep.EpisodeNum)
                : Dsl.S("action_play") + " " + PelnoFen.Core.Common.TextUtil.EpisodeCode(ep.Season, ep.EpisodeNum);
            long episodeId = ep.Id;
            _play = DetailsChrome.IdButton("play", play, () =>
            {
                _playedEpisodeId = null;
                Go.Play(new PlayerRequest("episode", episodeId, null, series.SeriesId));
            }, "\uE768");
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
        Control? focused = DetailsChrome.FindById(_headerHost, focusedId);
        if (focused is not null) FocusWhenReady(focused);
        else if (_focusPending && _play is not null) FocusWhenReady(_play);
    }

    private void RenderSeasons()
    {
        _seasonHost.Children.Clear();
        _chips = null;
        SeriesDetails? details = _details;
        if (details is null) return;
        if (details.Seasons.Count == 0)
        {
            _seasonHost.Children.Add(Dsl.Margin(Dsl.Text(Dsl.S("series_no_episodes"), TextKind.BodyLarge, Theme.Colors.Muted), 56, 24));
            return;
        }
        var chips = new FocusList<Season>(ListKind.Horizontal,
            (_, season) =>
            {
                string name = string.IsNullOrWhiteSpace(season.Name) ? Dsl.S("season_n", season.Number) : season.Name;
                return Buttons.Chip(name, season.Number == _season, () => SelectSeason(season.Number));
            }, 10, 160, 280, Dsl.Pad(56, 8));
        chips.Items = details.Seasons;
        // IndexOfSeason returns -1 when the selected season is not in the list, so the value is
        // clamped to index 0.
        chips.Remember(Math.Max(0, IndexOfSeason(_season)));
        _chips = chips;
        _seasonHost.Children.Add(chips);
    }

    /// <summary>
    /// A linear scan by season Number. A null `number` matches no season, so the result is -1 both
    /// then and when details are not loaded.
    /// </summary>
    private int IndexOfSeason(int? number)
    {
        IReadOnlyList<Season> seasons = _details?.Seasons ?? Array.Empty<Season>();
        for (int i = 0; i < seasons.Count; i++) if (seasons[i].Number == number) return i;
        return -1;
    }

    private void SelectSeason(int number)
    {
        // Choosing the season that is already selected does nothing.
        if (_season == number) return;
        _season = number;
        // The chip strip is rebuilt so that each chip's selected state reflects the new season.
        // Because the old strip is discarded, focus is moved to the new strip only after it has
        // loaded, through the dispatcher queue.
        RenderSeasons();
        RenderEpisodes();
        FocusList<Season>? chips = _chips;
        if (chips is null) return;
        int index = Math.Max(0, IndexOfSeason(number));
        chips.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() => chips.FocusIndex(index, Microsoft.UI.Xaml.FocusState.Programmatic));
    }

    private void RenderEpisodes()
    {
        _episodes.Children.Clear();
        _rows.Clear();
        SeriesDetails? details = _details;
        // Leaves the list empty when no season is selected or the selected season has no episode
        // entry.
        if (details is null || _season is not int season || !details.Episodes.TryGetValue(season, out IReadOnlyList<Episode>? items)) return;
        Series series = details.Series;
        foreach (Episode episode in items)
        {
            long id = episode.Id;
            // The thumbnail fallback is the series backdrop, then the cover, used when the episode
            // has no image of its own.
            EpisodeRow row = new(episode, series.Backdrop ?? series.Cover, _progress.GetValueOrDefault(episode.Id), () =>
            {
                _playedEpisodeId = id;
                Go.Play(new PlayerRequest("episode", id, null, series.SeriesId));
            });
            _rows[episode.Id] = row;
            _episodes.Children.Add(row.Surface);
        }
    }

    private void RenderSimilar()
    {
        _similarHost.Children.Clear();
        if (_similar.Count == 0) return;
        RowStack rows = new RowStack { Padding = new Microsoft.UI.Xaml.Thickness(0) };
        rows.Set([new RowSpec("similar", Dsl.S("details_similar"), null, _similar.Cast<object>().ToList(),
            o => Media.PosterCard(((Series)o).Name, ((Series)o).Cover, () => Go.Series(((Series)o).SeriesId, true)), null)]);
        _similarHost.Children.Add(rows);
    }

    // Resume the last watched episode (or the one after it once finished); otherwise the first episode.
    private (Episode Episode, bool Resume)? ContinueTarget()
    {
        SeriesDetails? details = _details;
        if (details is null) return null;
        // Takes the most recently updated progress entry across all episodes of the series.
        WatchEntry? last = _progress.Values.OrderByDescending(e => e.UpdatedAt).FirstOrDefault();
        if (last is not null && details.Episode(last.ItemId) is Episode watched)
        {
            // Example: an unfinished last episode is resumed. A watched one moves to the next
            // episode without resuming. A watched episode with no next episode falls through to
            // the first episode of the lowest-numbered season.
            if (!PlaybackProgress.IsWatched(last.PositionMs, last.DurationMs)) return (watched, true);
            if (details.NextAfter(watched) is Episode next) return (next, false);
        }
        // Seasons are ordered by key, and the first season with a non-null first episode supplies
        // the fallback.
        if (details.Episodes.OrderBy(kv => kv.Key).Select(kv => kv.Value.FirstOrDefault()).FirstOrDefault(e => e is not null) is Episode first) return (first, false);
        return null;
    }

    private void ToggleFavorite()
    {
        Series? series = _details?.Series;
        if (series is null) return;
        // The toggle runs in the background. The header is not changed here; it updates through
        // the favorites subscription in the constructor.
        AppScope.Launch(_ => Services.Favorites.Toggle(new Favorite(ContentType.Series, series.SeriesId, series.Name, series.Cover, series.CategoryId)), "Details");
    }

    public override bool OnPlayerClosed()
    {
        // Returns true only when the played episode's row is still shown and has been given focus;
        // otherwise the caller's default handling applies.
        if (_playedEpisodeId is long id && _rows.TryGetValue(id, out EpisodeRow? row))
        {
            FocusWhenReady(row.Surface);
            return true;
        }
        return false;
    }

    public override void FocusInitial()
    {
        // Prefers the play button, which exists only when ContinueTarget found an episode.
        if (_play is not null) FocusWhenReady(_play);
        else base.FocusInitial();
    }

    /// <summary>
    /// One focusable episode row: a thumbnail with a progress overlay beside the title, metadata
    /// and an optional plot.
    /// </summary>
    private sealed class EpisodeRow
    {
        /// <summary>
        /// Null when the episode has no plot, so the focus handler has nothing to recolor.
        /// </summary>
        private readonly TextBlock? _plot;
        private readonly Grid _overlay = new Grid();
        public EpisodeRow(Episode episode, string? fallbackImage, WatchEntry? entry, Action onClick)
        {
            Palette palette = Theme.Colors;
            Grid thumbnail = new Grid { Width = 176, Height = 99, CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6) };
            thumbnail.Children.Add(new NetImage(episode.Image ?? fallbackImage, episode.Title, null, true, null, 6));
            thumbnail.Children.Add(_overlay);
            StackPanel info = Dsl.VStack(2, Dsl.Text($"{episode.EpisodeNum}. {episode.Title}", TextKind.TitleSmall, null, 1),
                Media.MetaRow(PelnoFen.Core.Common.TextUtil.EpisodeCode(episode.Season, episode.EpisodeNum), Format.Duration(episode.DurationSecs), episode.ReleaseDate));
            if (!string.IsNullOrWhiteSpace(episode.Plot))
            {
                _plot = Dsl.Margin(Dsl.Text(episode.Plot!, TextKind.BodySmall, palette.Muted, 2), 0, 4, 0, 0);
                info.Children.Add(_plot);
            }
            info.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
            Grid body = Dsl.Grid("Auto,*", null);
            body.ColumnSpacing = 16;
            body.Margin = Dsl.Pad(10);
            Dsl.Add(body, Dsl.At(thumbnail, 0, 0), Dsl.At(info, 0, 1));
            Surface = new TvSurface { Content = body, FocusedScale = 1.02f, Click = onClick, Radius = Theme.Dimens.Radius };
            // The plot text brightens while the row has focus and returns to the muted color when
            // focus leaves.
            Surface.VisualFocusChanged += focused =>
            {
                if (_plot is not null) _plot.Foreground = Theme.Brush(focused ? Palette.WithAlpha(palette.Foreground, 0.85f) : palette.Muted);
            };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(Surface, PelnoFen.Core.Common.TextUtil.EpisodeCode(episode.Season, episode.EpisodeNum) + " " + episode.Title);
            SetEntry(entry);
        }

        public TvSurface Surface { get; }

        /// <summary>
        /// The overlay is rebuilt on every call. A null entry leaves it empty, a partly watched
        /// entry with positive progress shows the bar, and a watched entry shows only the badge.
        /// </summary>
        public void SetEntry(WatchEntry? entry)
        {
            _overlay.Children.Clear();
            bool watched = entry is not null && PlaybackProgress.IsWatched(entry.PositionMs, entry.DurationMs);
            // Hide the line once watched; fully watched shows the check badge below instead
            if (entry is not null && !watched && entry.Progress > 0f)
                _overlay.Children.Add(Dsl.Margin(Dsl.Align(Media.ProgressLine(entry.Progress), Microsoft.UI.Xaml.HorizontalAlignment.Stretch, Microsoft.UI.Xaml.VerticalAlignment.Bottom), 6));
            if (!watched) return;
            Border badge = Dsl.Margin(Dsl.Align(Dsl.Size(Dsl.Box(Dsl.Center(Dsl.Icon("\uE73E", 14, Microsoft.UI.Colors.White)),
                Theme.Colors.Success, 11, radius: 1), 22, 22), Microsoft.UI.Xaml.HorizontalAlignment.Right, Microsoft.UI.Xaml.VerticalAlignment.Top), 6);
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(badge, Dsl.S("watched"));
            _overlay.Children.Add(badge);
        }
    }
}
