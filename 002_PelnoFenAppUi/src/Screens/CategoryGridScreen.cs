/*
 * Shows every movie or series in one category as a focusable poster grid, sorted by the current
 * VOD sort choice. The sort watcher triggers loads: the first emission loads normally and later
 * changes reload from the top. The favourites watcher redraws loaded items when the favourite set
 * changes, so the posters' favourite marks stay current. Show swaps the loading placeholder for
 * the grid or an empty state and restores keyboard focus.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Settings;

namespace PelnoFen.App.Ui.Screens;

public sealed class CategoryGridScreen : Screen
{
    private readonly Grid _host = new();
    private readonly FocusList<VodItem> _grid;
    private readonly UiJob _loadJob = new("Vod");
    private readonly ContentType _type;
    private readonly string _categoryId;

    private IReadOnlyList<VodItem>? _items;
    private ValueSet<long> _favoriteIds = ValueSet<long>.Empty;
    private VodSort? _sort;

    public CategoryGridScreen(ContentType type, string categoryId, string title)
    {
        _type = type;
        _categoryId = categoryId;
        var d = Theme.Dimens;

        _grid = new FocusList<VodItem>(ListKind.Grid,
            (_, item) => VodCards.Poster(item, _favoriteIds.Contains(item.Id)),
            d.RowSpacing, d.PosterWidth, d.PosterWidth * 1.5 + 52, Dsl.Pad(d.ScreenPaddingH, 12));

        // This placeholder stays until the first Show replaces it.
        _host.Children.Add(States.Loading());

        var changeSort = VodSorting.Button(type, out var setSortLabel);
        Children.Add(new SectionScaffold(type == ContentType.Movie ? Section.Movies : Section.Series,
            Go.Section, _host, title, [changeSort], onBack: Go.Back));

        Watch(Services.Favorites.ObserveIds(type), ids =>
        {
            // Only a different favourite set causes a redraw, and only once items exist.
            var changed = !Equals(ids, _favoriteIds);
            _favoriteIds = ids;
            if (changed && _items is { } items) Show(items);
        });
        Watch(VodSorting.Of(type), sort =>
        {
            setSortLabel(sort);
            // The label updates on every emission. An unchanged sort skips reloading, and only a
            // change after the first sort counts as a resort.
            if (sort == _sort) return;
            var resort = _sort != null;
            _sort = sort;
            Load(sort, resort);
        });
    }

    private void Load(VodSort sort, bool resorted) => _loadJob.Launch(async ct =>
    {
        var c = Services.Catalog;
        // Fetches the whole category in one page, from offset 0 up to int.MaxValue.
        IReadOnlyList<VodItem> items = _type == ContentType.Movie
            ? (await c.MoviesPage(_categoryId, 0, int.MaxValue, sort)).Select(VodItem.Of).ToList()
            : (await c.SeriesPage(_categoryId, 0, int.MaxValue, sort)).Select(VodItem.Of).ToList();
        // A superseded load stops here, before it touches the grid.
        ct.ThrowIfCancellationRequested();
        // After a resort, the remembered position is reset to the first item and the view scrolls
        // to the top.
        if (resorted) _grid.Remember(0);
        Show(items, keepFocus: !resorted);
    });

    private void Show(IReadOnlyList<VodItem> items, bool keepFocus = true)
    {
        var first = _items == null;
        _items = items;
        // The previous focus index is kept only when focus is currently inside the grid.
        var focused = XamlRoot != null && FocusManager.GetFocusedElement(XamlRoot) is DependencyObject e && Dsl.IsDescendantOf(e, _grid)
            ? _grid.LastFocusedIndex
            : -1;
        _grid.Items = items;
        // Host children are rebuilt only when the grid is not already the sole child.
        if (_host.Children.Count != 1 || _host.Children[0] != _grid)
        {
            _host.Children.Clear();
            _host.Children.Add(items.Count == 0
                ? States.Empty(Dsl.S("empty_title"), Dsl.S("empty_category"), "\uE8B2") : _grid);
        }
        if (!keepFocus) DispatcherQueue.TryEnqueue(() => _grid.ScrollViewer.ChangeView(0, 0, null, true));
        else if (focused >= 0) DispatcherQueue.TryEnqueue(() => _grid.FocusIndex(Math.Min(focused, items.Count - 1), FocusState.Programmatic));
        else if (first && items.Count > 0) DispatcherQueue.TryEnqueue(() => _grid.FocusIndex(0, FocusState.Programmatic));
    }

    public override void FocusInitial()
    {
        // A remembered grid position takes precedence over the screen's default initial focus.
        if (_items is { Count: > 0 } && _grid.FocusRemembered()) return;
        base.FocusInitial();
    }
}
