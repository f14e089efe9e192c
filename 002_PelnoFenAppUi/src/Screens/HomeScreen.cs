/*
 * Builds the Modern home page as one scrolling column: a notices host, the hero strip, the rows,
 * and an invisible one-pixel anchor button. Four reactive feeds each update a private field and
 * redraw only their own part. Movies go to the hero, while the series and continue-watching feeds
 * both call RenderRows, which rebuilds both rows from the latest values. Movie and series lists
 * are queried again when the parental "not suggested" exclusions change, and continue-watching
 * drops entries the parental history filter locks. The static HeroCard and NoticeCard builders use
 * no screen state.
 */
using System.Reactive.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Portal;

namespace PelnoFen.App.Ui.Screens;

/// <summary>
/// The Modern home: notices, the hero strip of recently added movies, then rows to continue
/// watching and of recently added series.
/// </summary>
public sealed class HomeScreen : Screen
{
    private readonly Grid _noticesHost = new();
    private readonly RowStack _rows = new() { Padding = new Thickness(0, 8, 0, 32) };
    private readonly HeroStrip _hero;
    /// <summary>
    /// IsTabStop lets this transparent 1×1 button hold focus while staying invisible; the hero
    /// strip's first callback sends focus here.
    /// </summary>
    private readonly Button _anchor = new() { Opacity = 0, Width = 1, Height = 1, IsTabStop = true };
    private IReadOnlyList<Announcement> _announcements = [];
    private string? _deviceMessage;
    private IReadOnlyList<WatchEntry> _continue = [];
    private IReadOnlyList<Series> _series = [];

    public HomeScreen()
    {
        var s = Services;
        _hero = new HeroStrip(_ => _anchor.Focus(FocusState.Programmatic), c => c.Focus(FocusState.Programmatic),
            () => _rows.FocusFirst());
        var page = Dsl.VStack(0, _noticesHost, Dsl.Margin(_hero.View, Theme.Dimens.ScreenPaddingH, 8), _rows, _anchor);
        var scroll = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, IsTabStop = false };
        ScrollPivot.Attach(scroll, page);
        Children.Add(new SectionScaffold(Section.Home, Go.Section, scroll));

        // Null values are dropped, so neither query runs before the exclusions are known. Because
        // each feed takes only its own part before DistinctUntilChanged, a change to the series
        // exclusions does not query movies again, and the reverse.
        var exceptions = s.Parental.NotSuggested.Where(v => v != null).Select(v => v!);
        Watch(exceptions.Select(v => v.Movie).DistinctUntilChanged().SelectLatest(ex => s.Catalog.LatestMovies(20, ex)),
            movies => _hero.SetMovies(movies));
        Watch(exceptions.Select(v => v.Series).DistinctUntilChanged().SelectLatest(ex => s.Catalog.LatestSeries(20, ex)),
            series => { _series = series; RenderRows(); });
        // History and the lock set are combined, so a change to either one filters the list again.
        Watch(s.History.ContinueWatching(20).CombineLatest(s.Parental.NotInHistory, (list, hidden) =>
                (IReadOnlyList<WatchEntry>)list.Where(e => !hidden.IsLocked(e.Type, e.ItemId, e.SeriesId)).ToList()),
            list => { _continue = list; RenderRows(); });
        Watch(App.State.Announcements, a => { _announcements = a; RenderNotices(); });
        Watch(App.State.DeviceMessage, m => { _deviceMessage = m; RenderNotices(); });
    }

    private void RenderNotices()
    {
        _noticesHost.Children.Clear();
        if (Hub.Notices(_announcements, _deviceMessage) is { } notices) _noticesHost.Children.Add(notices);
    }

    /// <summary>
    /// Both rows are rebuilt from the current fields on every call, so the series feed and the
    /// history feed may arrive in any order.
    /// </summary>
    private void RenderRows() => _rows.Set(
        new RowSpec("continue", Dsl.S("home_continue_watching"), null, _continue.Cast<object>().ToList(),
            o => VodCards.Continue((WatchEntry)o)),
        new RowSpec("series", Dsl.S("home_latest_series"), null, _series.Cast<object>().ToList(),
            o => { var x = (Series)o; return Media.PosterCard(x.Name, x.Cover, () => Go.Series(x.SeriesId)); }));

    public override void FocusInitial()
    {
        // The hero is tried first, then the first row, then the base screen's default; each is
        // tried only when the one before reports that nothing took focus.
        if (!_hero.FocusFirst() && !_rows.FocusFirst()) base.FocusInitial();
    }

    /// <summary>The hero's card: a rounded gradient panel; <paramref name="sections"/> is the grid
    /// inside it (two columns) that the strip fills.</summary>
    public static Grid HeroCard(out Grid sections)
    {
        var c = Theme.Colors;
        sections = Dsl.Grid("*,Auto");
        return new Grid
        {
            CornerRadius = new CornerRadius(Theme.Dimens.RadiusLarge),
            Background = Theme.Horizontal((0, c.HeroFrom), (0.55, c.HeroMid), (1, c.HeroTo)),
            Children = { sections },
        };
    }

    /// <summary>A notice: an optional title and the text, coloured by level ("warning", "error",
    /// else information), with a close button when it can be dismissed.</summary>
    public static FrameworkElement NoticeCard(string? title, string body, string? level, Action? dismiss = null)
    {
        var c = Theme.Colors;
        // Both "error" and "danger" take the danger colour, while null or any unknown level falls
        // back to Primary.
        var tone = level switch { "warning" => c.Warning, "error" or "danger" => c.Danger, _ => c.Primary };
        var text = Dsl.VStack(2,
            string.IsNullOrWhiteSpace(title) ? null : Dsl.Text(title, TextKind.TitleSmall, maxLines: 2),
            Dsl.Text(body, TextKind.BodyMedium, c.MutedStrong, maxLines: 4));
        var row = Dsl.Grid("Auto,*,Auto");
        row.ColumnSpacing = 12;
        // Only "warning" gets the warning icon; every other level, error included, uses the
        // information icon.
        Dsl.Add(row, Dsl.At(Dsl.Center(Dsl.Icon(level == "warning" ? "\uE7BA" : "\uE946", 20, tone)), 0, 0),
            Dsl.At(Dsl.Align(text, HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 1));
        if (dismiss != null)
            Dsl.Add(row, Dsl.At(Dsl.Center(Buttons.IconButton("\uE711", Dsl.S("action_close"), dismiss, 36)), 0, 2));
        // The panel's fill is the tone at 0.14 alpha.
        return Dsl.Box(row, Palette.WithAlpha(tone, 0.14f), Theme.Dimens.Radius, Dsl.Pad(16, 10), tone);
    }
}
