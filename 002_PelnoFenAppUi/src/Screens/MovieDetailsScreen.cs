/*
 * Shows the details of one movie. The constructor shows a loading state, subscribes to watch
 * history (filtered by parental settings) and to the movie's favorite status, then calls Load.
 * Load fetches the details, puts the shared chrome around the scroll view and draws the header.
 * Every history or favorite emission redraws the header, but only once details exist and `_chrome`
 * is true, so emissions that arrive earlier draw nothing. Similar movies load after the header
 * unless parental rules mark the movie as adult.
 */
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using System.Reactive.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace PelnoFen.App.Ui.Screens;

/// <summary>
/// Detalji filma: zaglavlje (poster + opis), akcije pokreni/nastavi/favorit/traler, sličan sadržaj. Pri ponovnom iscrtavanju zaglavlja fokus se vraća na dugme sa istim automation id-om.
/// </summary>
public sealed class MovieDetailsScreen : Screen
{
    private readonly long _streamId;
    private readonly Grid _root = new();
    private readonly UiJob _job = new("Details");
    private readonly StackPanel _page = new() { Spacing = 28 };
    private readonly Grid _headerHost = new();
    private readonly Grid _similarHost = new();
    private readonly ScrollViewer _scroll;
    private MovieDetails? _details;
    private IReadOnlyList<Movie> _similar = Array.Empty<Movie>();
    private WatchEntry? _resume;
    private bool _favorite;
    private TvSurface? _play;
    /// <summary>
    /// True only while the details chrome, not the error view, fills `_root`. RenderHeader draws
    /// nothing otherwise, because `_headerHost` sits inside `_scroll`, which the error view
    /// removes.
    /// </summary>
    private bool _chrome;
    // Dok fokus još nije ušao u _root, prvo iscrtano zaglavlje šalje fokus na dugme Play.
    private bool _focusPending = true;

    public MovieDetailsScreen(long streamId)
    {
        _streamId = streamId;
        Children.Add(_root);
        // GotFocus bubbles up from any descendant, so the first focus anywhere in the screen
        // clears the flag. After that, header rebuilds no longer pull focus to Play.
        _root.GotFocus += (_, _) => _focusPending = false;
        _root.Children.Add(Backdrop.Create(0.7));
        _root.Children.Add(States.Loading());

        // `ContentTop` is read once here, giving 92 in Classic to clear the back button and 24 in
        // Magazine below the top bar.
        _page.Padding = new Thickness(0, DetailsChrome.ContentTop, 0, 32);
        _page.Children.Add(_headerHost);
        _page.Children.Add(_similarHost);
        _scroll = new ScrollViewer
            { Content = _page, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, IsTabStop = false };
        ScrollPivot.Attach(_scroll, _page);

        // When parental settings hide this movie from history, the entry becomes null and the
        // resume UI disappears. CombineLatest emits only after both sources have produced a value.
        Watch(Services.History.Observe(ContentType.Movie, streamId)
                .CombineLatest(Services.Parental.NotInHistory,
                    (entry, hidden) => hidden.IsLocked(ContentType.Movie, streamId, null) ? null : entry),
            entry => { _resume = entry; RenderHeader(); });
        // DistinctUntilChanged redraws the header only when this movie's favorite flag changes,
        // not on every change to the favorites list.
        Watch(Services.Favorites.ObserveIds(ContentType.Movie)
                .Select(ids => ids.Contains(streamId)).DistinctUntilChanged(),
            favorite => { _favorite = favorite; RenderHeader(); });
        Load();
    }

    /// <summary>
    /// The error view also gets Load as its retry action.
    /// </summary>
    private void Load() => _job.Launch(async ct =>
    {
        var services = Services;
        var result = await services.Catalog.MovieDetails(_streamId, ct);
        // Checked after each await so a cancelled job does not touch the UI.
        ct.ThrowIfCancellationRequested();
        if (result.ErrorOrNull is { } error)
        {
            // Cleared so subscription-driven redraws stop drawing into the header host, which is
            // no longer shown.
            _chrome = false;
            DetailsChrome.Error(_root, error, Load);
            return;
        }

        _details = result.ValueOrDefault;
        var movie = _details!.Movie;
        // The poster is used as the backdrop when the details have none.
        DetailsChrome.Create(_root, Dsl.S("nav_movies"), _details.Backdrop, movie.Poster, _scroll);
        _chrome = true;
        RenderHeader();

        // For adult content `_similar` stays empty and the similar section is never drawn.
        if (!services.Parental.IsAdult(ContentType.Movie, movie.StreamId, movie.CategoryId))
        {
            _similar = await services.Catalog.SimilarMovies(movie);
            ct.ThrowIfCancellationRequested();
            RenderSimilar();
        }
    });

    private void RenderHeader()
    {
        if (_details is not { } details || !_chrome) return;
        var movie = details.Movie;
        var palette = Theme.Colors;
        // Id fokusiranog dugmeta čita se prije nego što se zaglavlje zamijeni.
        var focusedId = DetailsChrome.FocusedId(_headerHost);

        // The year comes from `movie.Year`, otherwise from the first four characters of
        // ReleaseDate, for example "2019-05-03" gives "2019". A shorter or missing date gives no
        // year.
        var texts = Dsl.VStack(0, Dsl.Text(movie.Name, TextKind.HeadlineMedium, maxLines: 2),
            Dsl.Margin(PelnoFen.App.Ui.Controls.Media.MetaRow(movie.Year ?? (details.ReleaseDate is { Length: >= 4 } releaseDate ? releaseDate[..4] : null), Format.Duration(details.DurationSecs),
                Format.Rating(movie.Rating), details.Genre), 0, 8, 0, 0));
        if (!string.IsNullOrWhiteSpace(details.Plot))
            texts.Children.Add(Dsl.Margin(Dsl.Text(details.Plot, TextKind.BodyLarge,
                Palette.WithAlpha(palette.Foreground, 0.88f), 5), 0, 14, 0, 10));
        if (!string.IsNullOrWhiteSpace(details.Director)) texts.Children.Add(DetailsChrome.InfoLine(Dsl.S("details_director"), details.Director));
        if (!string.IsNullOrWhiteSpace(details.Cast)) texts.Children.Add(DetailsChrome.InfoLine(Dsl.S("details_cast"), details.Cast));
        if (!string.IsNullOrWhiteSpace(details.Country)) texts.Children.Add(DetailsChrome.InfoLine(Dsl.S("details_country"), details.Country));
        // When the progress bar is shown, the action row's top margin shrinks from 18 to 10.
        var resume = _resume is { } r && PlaybackProgress.IsInProgress(r.PositionMs, r.DurationMs);
        if (resume)
        {
            var prog = PelnoFen.App.Ui.Controls.Media.ProgressLine(_resume!.Progress, null, 3);
            prog.Width = 320; prog.HorizontalAlignment = HorizontalAlignment.Left;
            texts.Children.Add(Dsl.Margin(prog, 0, 18, 0, 0));
        }

        var actions = new WrapPanel { Margin = Dsl.Pad(0, resume ? 10 : 18, 0, 0) };
        // Stable automation ids ("play", "fromStart", "favorite", "trailer") let FindById find the
        // same button after a rebuild. For example, toggling the favorite keeps focus on the new
        // favorite button.
        _play = DetailsChrome.IdButton("play", Dsl.S(resume ? "action_resume" : "action_play"),
            () => Go.Play(new PlayerRequest("movie", movie.StreamId)), "\uE768");
        actions.Children.Add(_play);
        if (resume)
            actions.Children.Add(DetailsChrome.IdButton("fromStart", Dsl.S("action_play_from_start"),
                () => Go.Play(new PlayerRequest("movie", movie.StreamId, FromStart: true)), "\uE72C", TvButtonStyle.Secondary));
        actions.Children.Add(DetailsChrome.IdButton("favorite", Dsl.S(_favorite ? "action_favorite_remove" : "action_favorite_add"),
            ToggleFavorite, _favorite ? "\uEB51" : "\uEB52", TvButtonStyle.Secondary));
        if (!string.IsNullOrWhiteSpace(details.Trailer))
            actions.Children.Add(DetailsChrome.IdButton("trailer", Dsl.S("action_trailer"),
                () => DetailsChrome.OpenTrailer(details.Trailer!), "\uE8B2", TvButtonStyle.Ghost));
        texts.Children.Add(actions);

        _headerHost.Children.Clear();
        _headerHost.Children.Add(DetailsChrome.Header(movie.Poster, movie.Name, 200, texts));
        // Focus goes to the button with the same id, otherwise to Play if focus has never entered
        // the screen. If the focused button is gone, such as "fromStart" after resume is cleared,
        // focus is left alone.
        if (DetailsChrome.FindById(_headerHost, focusedId) is { } focusTarget)
            FocusWhenReady(focusTarget);
        else if (_focusPending)
            FocusWhenReady(_play!);
    }

    private void RenderSimilar()
    {
        _similarHost.Children.Clear();
        // An empty list leaves the section blank, with no heading.
        if (_similar.Count == 0) return;
        var row = new RowStack { Padding = new Thickness(0) };
        // Items are boxed as object for RowSpec, and the card factory casts them back to Movie.
        // Each card opens that movie's details.
        row.Set(new[]
        {
            new RowSpec("similar", Dsl.S("details_similar"), null,
                _similar.Cast<object>().ToList(),
                o => { var m = (Movie)o; return PelnoFen.App.Ui.Controls.Media.PosterCard(m.Name, m.Poster, () => Go.Movie(m.StreamId),
                    subtitle: Format.YearSubtitle(m.Name, m.Year)); })
        });
        _similarHost.Children.Add(row);
    }

    private void ToggleFavorite()
    {
        // Does nothing until details have loaded.
        if (_details?.Movie is not { } movie) return;
        var services = Services;
        // Runs on AppScope, not `_job`. The new button state arrives through the favorites
        // subscription, not from this call.
        AppScope.Launch(_ => services.Favorites.Toggle(new Favorite(ContentType.Movie, movie.StreamId,
            movie.Name, movie.Poster, movie.CategoryId)), "Details");
    }

    public override void FocusInitial()
    {
        // Falls back to the base behavior until the header has been drawn once.
        if (_play != null) FocusWhenReady(_play);
        else base.FocusInitial();
    }
}
