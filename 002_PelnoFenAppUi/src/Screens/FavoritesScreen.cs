/*
 * Shows the saved favorites of one content type at a time, picked from a row of tab chips above a
 * focusable grid. The constructor watches a pipeline keyed on the selected type. It combines that
 * type's favorites with the parental lock set, drops locked items and passes the result to Render.
 * Render swaps in a new grid or an empty state and carries the focused position across each
 * rebuild. FocusInitial returns focus to the remembered card, and a long press on any card removes
 * it through the favorites toggle.
 */
using PelnoFen.App.Ui.Controls;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelnoFen.Core.Common;
using PelnoFen.Core.Data;
using PelnoFen.Core.Domain;
using System.Reactive.Linq;

namespace PelnoFen.App.Ui.Screens;

/// <summary>Saved favorites grouped by type and filtered against parental locks.</summary>
public sealed class FavoritesScreen : Screen
{
    /// <summary>
    /// Fixed tab order; an index into this array is what the tab row remembers and focuses.
    /// </summary>
    private static readonly (ContentType Type, string LabelKey)[] Tabs =
    [
        (ContentType.Live, "favorites_channels"),
        (ContentType.Movie, "favorites_movies"),
        (ContentType.Series, "favorites_series"),
        (ContentType.Radio, "favorites_radio")
    ];
    /// <summary>
    /// Selected content type; RenderTabs, SelectTab and Render read it, and the watched pipeline in
    /// the constructor is built from it.
    /// </summary>
    private readonly MutableState<ContentType> _tab = new(ContentType.Live);
    private readonly Grid _tabsHost = new();
    private readonly Grid _listHost = new();
    private FocusList<Favorite>? _grid;
    /// <summary>
    /// Identity of what _listHost shows now: either the list instance last rendered or an ("empty",
    /// type) tuple. A repeated empty emission for the same type can then be skipped.
    /// </summary>
    private object? _listKey;

    public FavoritesScreen()
    {
        var services = Services;
        var stage = Dsl.Grid(rows: "Auto,*");
        Dsl.Add(stage, Dsl.At(_tabsHost, 0, 0), Dsl.At(_listHost, 1, 0));
        Children.Add(new SectionScaffold(Section.Favorites, Go.Section, stage));
        RenderTabs();
        // Switching tabs rebinds both the query and the filtering to the new content type.
        Watch(_tab.SelectLatest(type =>
                Observable.CombineLatest(services.Favorites.Observe(type), services.Parental.Items, (list, locked) =>
                    (type, (IReadOnlyList<Favorite>)list.Where(f => !locked.IsLocked(f.Type, f.ItemId)).ToList()))),
            v => Render(v.type, v.Item2));
    }

    /// <summary>Paints the content-type tab row; the chip of the current type is shown selected.</summary>
    private void RenderTabs()
    {
        // The whole chip row is rebuilt on each call, so the selected flag on each chip reflects
        // the current _tab value.
        _tabsHost.Children.Clear();
        var row = new FocusList<(ContentType Type, string LabelKey)>(ListKind.Horizontal, (_, tab) =>
            Buttons.Chip(Dsl.S(tab.LabelKey), tab.Type == _tab.Value, () => SelectTab(tab.Type)),
            spacing: 10, itemWidth: 160, itemHeight: 280, padding: Dsl.Pad(Theme.Dimens.ScreenPaddingH, 6))
        {
            Items = Tabs
        };
        // Marks the selected tab's chip as the row's remembered index.
        row.Remember(Array.FindIndex(Tabs, t => t.Type == _tab.Value));
        _tabsHost.Children.Add(row);
    }

    private void SelectTab(ContentType type)
    {
        // Picking the tab that is already selected does nothing, so the row is not rebuilt.
        if (_tab.Value == type) return;
        _tab.Value = type;
        RenderTabs();
        if (_tabsHost.Children.FirstOrDefault() is FocusList<(ContentType Type, string LabelKey)> tabs)
        {
            var index = Array.FindIndex(Tabs, t => t.Type == type);
            // The new row is not loaded yet, so focusing its chip waits for Loaded and is then
            // queued on the dispatcher.
            tabs.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() => tabs.FocusIndex(index));
        }
    }

    /// <summary>Paints the filtered favorites, or an empty state; a list replaced underneath keeps the remembered card focused.</summary>
    private void Render(ContentType type, IReadOnlyList<Favorite> list)
    {
        // Drops results that arrive for a type that is no longer selected.
        if (type != _tab.Value) return;
        if (list.Count == 0)
        {
            var emptyKey = ("empty", type);
            // Same empty type as last time: the empty state already shown is kept.
            if (Equals(emptyKey, _listKey)) return;
            _listKey = emptyKey;
            // The grid is dropped so FocusInitial and the next Render do not treat stale cards as
            // focusable.
            _grid = null;
            _listHost.Children.Clear();
            _listHost.Children.Add(States.Empty(Dsl.S("empty_title"), Dsl.S("empty_favorites"), "\uEB51"));
            return;
        }
        var d = Theme.Dimens;
        var wide = type is ContentType.Movie or ContentType.Series;
        // The old grid's last focused index carries over only when focus is inside that grid right
        // now; otherwise -1 means no refocus.
        var focused = _grid is not null && XamlRoot is { } root &&
                      FocusManager.GetFocusedElement(root) is DependencyObject f && f.IsDescendantOf(_grid)
            ? _grid.LastFocusedIndex
            : -1;
        var grid = new FocusList<Favorite>(ListKind.Grid, (_, fav) => Card(fav),
            spacing: d.RowSpacing, itemWidth: wide ? d.PosterWidth : 192,
            itemHeight: wide ? d.PosterWidth * 1.5 + 36 : 150, padding: Dsl.Pad(d.ScreenPaddingH, 12))
        {
            Items = list
        };
        _grid = grid;
        // The list instance itself becomes the key, so any later non-empty emission always
        // rebuilds the grid.
        _listKey = list;
        _listHost.Children.Clear();
        _listHost.Children.Add(grid);
        // The carried index is clamped to the new count: focus at index 5 with a list shrunk to 3
        // items lands on index 2.
        if (focused >= 0) grid.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() => grid.FocusIndex(Math.Min(focused, list.Count - 1)));
    }

    /// <summary>
    /// Movies and series open their detail screens. Radio plays the station through the current
    /// radio controller, and nothing happens if there is none. Every other type opens live playback
    /// with the "__fav" argument.
    /// </summary>
    private static FrameworkElement Card(Favorite fav) => fav.Type switch
    {
        ContentType.Movie => Media.PosterCard(fav.Name, fav.Image, () => Go.Movie(fav.ItemId), onLongClick: () => Remove(fav)),
        ContentType.Series => Media.PosterCard(fav.Name, fav.Image, () => Go.Series(fav.ItemId), onLongClick: () => Remove(fav)),
        ContentType.Radio => Media.ChannelTile(fav.Name, fav.Image, () => Player.RadioController.Current?.PlayStation(fav.ItemId), onLongClick: () => Remove(fav)),
        _ => Media.ChannelTile(fav.Name, fav.Image, () => Go.Live(fav.ItemId, "__fav"), onLongClick: () => Remove(fav))
    };

    /// <summary>Removes a favorite through the repository toggle and confirms it with a toast.</summary>
    private static void Remove(Favorite fav)
    {
        var services = App.Services;
        // The toggle runs as a launched job and the toast is shown at once, without waiting for it
        // to finish.
        AppScope.Launch(_ => services.Favorites.Toggle(fav), "Favorites");
        Toasts.Show(Dsl.S("win_favorite_removed"));
    }

    public override void FocusInitial()
    {
        // Coming back from a playing card keeps that card focused.
        if (_grid is { Items.Count: > 0 } grid && grid.FocusRemembered()) return;
        // No grid, an empty grid, or no remembered card falls back to the base focus.
        base.FocusInitial();
    }
}
