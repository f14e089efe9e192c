/*
 * Runs a live search over channels, movies, series and radio as the user types. Each change to the
 * query is handled two ways. A direct subscription at once shows either the minimum-length hint or
 * a spinner. Meanwhile a throttled pipeline searches queries with at least two trimmed characters,
 * removes hits from locked categories and passes the result to Show. _shownQuery records the query
 * whose results are on screen. Each UI update first compares against the current field text, so
 * late results for an older query are dropped. Typing a letter while the field is unfocused moves
 * focus into it.
 */
using System.Reactive.Linq;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using static PelnoFen.App.Ui.Dsl;

namespace PelnoFen.App.Ui.Screens;

public sealed class SearchScreen : Screen
{
    private readonly TextBox _field;
    private readonly MutableState<string?> _query = new("");
    private readonly RowStack _rows = new() { Padding = new Thickness(0, 0, 0, 32) };
    private readonly Grid _status = new();
    /// <summary>
    /// Null while the hint is shown; stops a spinner from replacing results already shown for the
    /// same query.
    /// </summary>
    private string? _shownQuery;

    public SearchScreen()
    {
        var s = Services; var d = Theme.Dimens;
        // Every keystroke writes into _query; Enter moves focus to the first result row.
        _field = Inputs.TextField(S("search_hint"), "", value => _query.Value = value,
            onEnter: () => _rows.FocusFirst(), scope: InputScopeNameValue.Search);
        _field.MaxWidth = 720;
        _field.HorizontalAlignment = HorizontalAlignment.Stretch;
        _field.Header = null;
        _field.PlaceholderText = S("search_hint");
        var fieldRow = Dsl.Grid("*");
        // The column and the field are both capped at 720 so the field does not span wide screens.
        fieldRow.ColumnDefinitions[0].MaxWidth = 720;
        fieldRow.Margin = new Thickness(d.ScreenPaddingH, 4, d.ScreenPaddingH, 0);
        Dsl.Add(fieldRow, _field);
        _status.Margin = new Thickness(d.ScreenPaddingH, 0, d.ScreenPaddingH, 0);
        var top = new StackPanel { Spacing = 16 }; top.Children.Add(fieldRow); top.Children.Add(_status); top.Children.Add(_rows);
        var scroll = new ScrollViewer { Content = top, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, IsTabStop = false, HorizontalScrollMode = ScrollMode.Disabled };
        ScrollPivot.Attach(scroll, top);
        Children.Add(new SectionScaffold(Section.Search, Go.Section, scroll));
        ShowHint();

        // DistinctUntilChanged drops repeated values, and Throttle waits for 350 ms without input,
        // so typing four letters quickly leads to one search rather than four.
        Watch(_query.DistinctUntilChanged().Throttle(TimeSpan.FromMilliseconds(350))
            .SelectLatestAsync(async (q, _) =>
            {
                // Below two trimmed characters no search runs, and the null result sends Show back
                // to the hint.
                if (q.Trim().Length < 2) return ((string)q, (SearchResults?)null);
                // Hits from locked categories are left out of the results.
                var locked = s.Parental.Categories.Value;
                var r = await s.Search.Search(q, 40);
                // Hits with no CategoryId are always kept; radio hits are checked against the
                // live-category locks, as channels are.
                return ((string)q, (SearchResults?)r with
                {
                    Channels = r.Channels.Where(c => c.CategoryId is null || !locked.Live.Contains(c.CategoryId)).ToList(),
                    Radio = r.Radio.Where(c => c.CategoryId is null || !locked.Live.Contains(c.CategoryId)).ToList(),
                    Movies = r.Movies.Where(m => m.CategoryId is null || !locked.Movie.Contains(m.CategoryId)).ToList(),
                    Series = r.Series.Where(x => x.CategoryId is null || !locked.Series.Contains(x.CategoryId)).ToList()
                });
            }),
            v => Show(v.Item1, v.Item2));

        // Runs unthrottled on every value so feedback appears at once; both updates are queued
        // onto the UI dispatcher.
        _query.Subscribe(q =>
        {
            if (q.Trim().Length < 2) DispatcherQueue.TryEnqueue(ShowHint);
            else if (q != _shownQuery) DispatcherQueue.TryEnqueue(ShowSearching);
        });
    }

    private void ShowHint()
    {
        // A queued call can run after more typing; if the field now has two or more characters,
        // the hint is skipped.
        if (_field.Text.Trim().Length >= 2) return;
        _shownQuery = null;
        _status.Children.Clear();
        _status.Children.Add(Dsl.Text(S("search_min_chars"), color: Theme.Colors.Muted));
        _rows.Set();
    }

    private void ShowSearching()
    {
        // Skipped when the field has moved past this query, or when this query's results are
        // already displayed.
        if (_field.Text != _query.Value || _shownQuery == _query.Value) return;
        _status.Children.Clear();
        _status.Children.Add(Dsl.Align(States.Spinner(28), HorizontalAlignment.Left, VerticalAlignment.Stretch));
    }

    private void Show(string query, SearchResults? results)
    {
        // Throttled results can arrive after the field has changed; only results that match the
        // current text are shown.
        if (query != _field.Text) return;   // stale
        // A null result means the query was shorter than two characters.
        if (results is null) { ShowHint(); return; }
        _shownQuery = query;
        _status.Children.Clear();
        if (results.IsEmpty)
        {
            _status.Children.Add(States.Empty(S("empty_search", query), null, "\uE721"));
            _rows.Set();
            return;
        }
        // For series, the subtitle year is the first four characters of ReleaseDate; a date
        // shorter than four characters gives no year.
        _rows.Set(
            new RowSpec("channels", S("search_channels"), null, results.Channels.Cast<object>().ToList(),
                o => { var c = (Channel)o; return Media.ChannelTile(c.Name, c.Logo, () => Go.Live(c.StreamId, c.CategoryId), c.Num); }),
            new RowSpec("movies", S("search_movies"), null, results.Movies.Cast<object>().ToList(),
                o => { var m = (Movie)o; return Media.PosterCard(m.Name, m.Poster, () => Go.Movie(m.StreamId), subtitle: Format.YearSubtitle(m.Name, m.Year)); }),
            new RowSpec("series", S("search_series"), null, results.Series.Cast<object>().ToList(),
                o => { var x = (Series)o; return Media.PosterCard(x.Name, x.Cover, () => Go.Series(x.SeriesId), subtitle: Format.YearSubtitle(x.Name, x.ReleaseDate is { Length: >= 4 } d ? d[..4] : null)); }),
            new RowSpec("radio", S("search_radio"), null, results.Radio.Cast<object>().ToList(),
                o => { var c = (Channel)o; return Media.ChannelTile(c.Name, c.Logo, () => Player.RadioController.Current?.PlayStation(c.StreamId)); }));
    }

    public override void FocusInitial()
    {
        // When the screen is returned to with a query of two or more characters, focus goes back
        // to the results; if no row can take it, the field does.
        if (_field.Text.Trim().Length >= 2 && _rows.FocusFirst()) return;   // restore-search
        FocusWhenReady(_field);
    }

    /// <summary>
    /// Only A to Z while the field is unfocused are redirected, with the caret placed at the end so
    /// the letter is appended. Both branches return false, so the key is never marked handled here.
    /// </summary>
    public override bool HandleKey(VirtualKey key)
    {
        // Letters → into the field. Up/Down are left alone.
        if (key >= VirtualKey.A && key <= VirtualKey.Z && _field.FocusState == FocusState.Unfocused)
        {
            _field.Focus(FocusState.Keyboard);
            _field.SelectionStart = _field.Text.Length;   // caret at the end
            return false;   // send the letter itself to the field
        }
        return false;
    }
}
