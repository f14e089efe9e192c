/*
 * Builds a radio screen with category chips at the top, a station list or grid in the middle and a
 * now-playing bar at the bottom. Each stream is subscribed with Watch: catalog categories, the
 * stations for the selected category, favorites, radio controller state, section load state and
 * session refreshes. Each callback stores the latest value in a field and rebuilds only the
 * affected host grid. Picking a chip writes _selected, and SelectLatest swaps the station query to
 * match. Each tile built registers a restyle callback in _tiles, so playing and favorite changes
 * update tiles in place without a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using PelnoFen.App.Ui.Controls;
using PelnoFen.App.Ui.Player;
using PelnoFen.Core;
using PelnoFen.Core.Common;
using PelnoFen.Core.Data;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Settings;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace PelnoFen.App.Ui.Screens;

/// <summary>Raadio: kategooriad üleval, kanalite loend keskel, mängiv jaam all.</summary>
public sealed partial class RadioScreen : Screen
{
    /// <summary>
    /// Loader for the live catalog section; its State decides whether a failure screen appears, and
    /// refresh events and the error retry both call Load(true).
    /// </summary>
    readonly SectionLoader _load;
    /// <summary>
    /// "__all" is a sentinel for no category filter: it becomes null in the channel query and the
    /// localized all-channels label on its chip.
    /// </summary>
    readonly MutableState<string> _selected = new("__all");
    readonly Grid _chipsHost = new();
    readonly Grid _listHost = new();
    readonly Grid _bar = new();
    /// <summary>Mag stiilis on jaamad üks pikk tulp rea ees olevate numbritega.</summary>
    readonly bool _mag = Theme.Style == UiStyle.Mag;

    IReadOnlyList<CategoryItem> _categories = Array.Empty<CategoryItem>();
    /// <summary>
    /// Null means no station list has arrived yet and shows the skeleton; an empty list shows the
    /// empty state instead.
    /// </summary>
    IReadOnlyList<Channel>? _stations;
    ValueSet<long> _favoriteIds = ValueSet<long>.Empty;
    FocusList<Channel>? _list;
    /// <summary>
    /// Identifies what _listHost shows: a string key for error, skeleton or empty, or the station
    /// list instance itself, which SetList compares against to skip redundant rebuilds.
    /// </summary>
    object? _listKey;
    SectionLoad _loadState = new SectionLoad.Loading();
    /// <summary>
    /// Maps stream id to a callback taking (playing, favorite) that restyles that tile; if two
    /// stations share an id, only the last tile built keeps its callback.
    /// </summary>
    readonly Dictionary<long, Action<bool, bool>> _tiles = new();

    public RadioScreen()
    {
        var s = Services;
        _load = new SectionLoader(s.Catalog, CatalogSection.Live);

        var layout = Dsl.Grid(rows: "Auto,*,Auto");
        Dsl.Add(layout, Dsl.At(_chipsHost, 0, 0), Dsl.At(_listHost, 1, 0), Dsl.At(_bar, 2, 0));

        Children.Add(new SectionScaffold(Section.Radio, Go.Section, layout));

        // Locked categories are dropped, and the synthetic "__all" entry sums the counts of the
        // rest: with categories of 10, 5 and 7 items where the 7 is locked, it shows 15.
        Watch(s.Catalog.Categories(ContentType.Radio)
            .CombineLatest(s.Parental.Categories, (cats, locked) =>
            {
                var real = cats.Where(c => !locked.Live.Contains(c.Id)).ToList();
                var items = new List<CategoryItem>
                {
                    new("__all", "", real.Sum(c => c.ItemCount), false, true)
                };
                items.AddRange(real.Select(c => new CategoryItem(c.Id, c.Name, c.ItemCount)));
                return (IReadOnlyList<CategoryItem>)items;
            }), list =>
            {
                _categories = list;
                RenderChips();
            });

        // Stations with no CategoryId are always kept, since the parental filter only checks the
        // category id.
        Watch(_selected.SelectLatest(id => s.Catalog.RadioChannels(id == "__all" ? null : id)
            .CombineLatest(s.Parental.Categories, (list, locked) =>
                (IReadOnlyList<Channel>)list.Where(c => c.CategoryId == null || !locked.Live.Contains(c.CategoryId)).ToList())), list =>
            {
                _stations = list;
                RenderList();
            });

        Watch(s.Favorites.ObserveIds(ContentType.Radio), ids =>
        {
            _favoriteIds = ids;
            UpdateTiles();
        });
        // Assumes a radio controller already exists when the screen is constructed; a controller
        // change restyles tiles as well as the bar.
        Watch(RadioController.Current!.State, state =>
        {
            RenderBar(state);
            UpdateTiles();
        });
        Watch(_load.State, state =>
        {
            _loadState = state;
            RenderList();
        });
        Watch(s.Session.RefreshEvents, _ => _load.Load(true));
    }

    void RenderChips()
    {
        _chipsHost.Children.Clear();
        // With only "__all" and at most one real category there is nothing to choose between, so
        // the chip row stays empty.
        if (_categories.Count <= 2) return;
        var chips = new FocusList<CategoryItem>(ListKind.Horizontal,
            (_, c) => Buttons.Chip(c.Id == "__all" ? Dsl.S("live_all_channels") : c.Name, c.Id == _selected.Value,
                () => SelectCategory(c.Id)), 8, padding: Dsl.Pad(Theme.Dimens.ScreenPaddingH, 6))
        {
            Items = _categories
        };
        // FindIndex gives -1 when the selected id is missing, for example after its category
        // becomes locked, so the value is clamped to the first chip.
        chips.Remember(Math.Max(0, _categories.ToList().FindIndex(c => c.Id == _selected.Value)));
        _chipsHost.Children.Add(chips);
    }

    /// <summary>
    /// RenderChips replaces the chip control, so the focused index is read from the old one first.
    /// Focus is then restored on the new control after it loads, deferred through the dispatcher
    /// queue.
    /// </summary>
    void SelectCategory(string id)
    {
        if (_selected.Value == id) return;
        var previous = _chipsHost.Children.FirstOrDefault() as FocusList<CategoryItem>;
        var focused = previous?.LastFocusedIndex ?? 0;
        // Writing _selected makes SelectLatest switch to the new category's channel query, which
        // later calls RenderList.
        _selected.Value = id;
        RenderChips();
        if (_chipsHost.Children.FirstOrDefault() is not FocusList<CategoryItem> chips) return;
        chips.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() => chips.FocusIndex(focused));
    }

    void RenderList()
    {
        var stations = _stations;
        switch (_loadState)
        {
            // A failed load shows the error only when there are no stations to show; otherwise the
            // stations already loaded stay visible.
            case SectionLoad.Failed { Error: var error } when stations is null || stations.Count == 0:
                SetList("error", () => States.Error(error, () => _load.Load(true)));
                return;
        }
        if (stations is null)
            SetList("skeleton", () => Dsl.Margin(States.ListSkeleton(8), Theme.Dimens.ScreenPaddingH, 0));
        else if (stations.Count == 0)
            SetList("empty", () => States.Empty(Dsl.S("empty_title"), Dsl.S("radio_empty"), "\uE8D6"));
        else
        {
            // Loendi uuendamisel hoia fookus samal positsioonil
            var focused = _list is { } prev && XamlRoot is { } root && FocusManager.GetFocusedElement(root) is DependencyObject fe && Dsl.IsDescendantOf(fe, prev)
                ? prev.LastFocusedIndex : -1;
            var d = Theme.Dimens;
            // Callbacks of discarded tiles are dropped here, and the item builders register fresh
            // ones as each tile or row is built.
            _tiles.Clear();
            // The Mag row numbers are 1-based: item index 0 is shown as "1".
            var view = _mag
                // Mag: üks pikk tulp ridadega, rea ees järjekorranumber
                ? new FocusList<Channel>(ListKind.Vertical,
                    (i, station) => MagRow(i + 1, station), 0, padding: Dsl.Pad(d.ScreenPaddingH, 8))
                : new FocusList<Channel>(ListKind.Grid,
                    (_, station) => Tile(station), 14, 168, 140, Dsl.Pad(d.ScreenPaddingH, 12));
            view.Items = stations;
            _list = view;
            // Keying by the list instance means a later error, skeleton or empty state never
            // matches it and always replaces the list.
            _listKey = stations;
            _listHost.Children.Clear();
            _listHost.Children.Add(view);
            // Focus is only carried over if it was inside the old list, clamped to the new length:
            // index 12 in a new list of 5 stations lands on index 4.
            if (focused >= 0)
                view.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() => view.FocusIndex(Math.Min(focused, stations.Count - 1)));
        }
    }

    /// <summary>
    /// Skips the rebuild when the same placeholder is already shown, so repeated renders while
    /// loading do not recreate it. Nulls _list so focus handling stops referring to a list that was
    /// removed.
    /// </summary>
    void SetList(object key, Func<FrameworkElement> build)
    {
        if (Equals(key, _listKey)) return;
        _listKey = key;
        _list = null;
        _tiles.Clear();
        _listHost.Children.Clear();
        _listHost.Children.Add(build());
    }

    /// <summary>
    /// Playback starts first; the history entry, with both numeric fields 0, is recorded in the
    /// background only when the parental check does not mark the station as adult.
    /// </summary>
    void Play(Channel station)
    {
        RadioController.Current?.Play(station);
        var s = Services;
        if (s.Parental.IsAdult(ContentType.Radio, station.StreamId, station.CategoryId))
            return;
        AppScope.Launch(_ => s.History.Record(new WatchEntry(ContentType.Radio, station.StreamId, station.Name,
            station.Logo, 0, 0, Clock.Now)), "Radio");
    }

    void ToggleFavorite(Channel station)
    {
        var s = Services;
        // The toast text is predicted from the local favorite set before the toggle runs; the tile
        // hearts change only when ObserveIds delivers the updated set.
        var added = !_favoriteIds.Contains(station.StreamId);
        AppScope.Launch(_ => s.Favorites.Toggle(new Favorite(ContentType.Radio, station.StreamId, station.Name,
            station.Logo, station.CategoryId)), "Radio");
        Toasts.Show(Dsl.S(added ? "win_favorite_added" : "win_favorite_removed"), 2200);
    }

    void UpdateTiles()
    {
        // Staatus ja lemmikud muutuvad sageli — uuenda olemasolevaid paneele otse,
        // ilma vaate täieliku üleehitamiseta (mis heidaks fookuse välja)
        var current = RadioController.Current?.State.Value.Station?.StreamId;
        foreach (var (streamId, apply) in _tiles)
            apply(streamId == current, _favoriteIds.Contains(streamId));
    }

    /// <summary>
    /// Ruudustiku paneel: logo ja lemmiku süda pildil, nimi all; mängiv jaam on valitud olekus.
    /// </summary>
    FrameworkElement Tile(Channel station)
    {
        var palette = Theme.Colors;
        var heart = Dsl.Align(Dsl.Icon("\uEB51", 16, palette.PrimaryBright),
            HorizontalAlignment.Right, VerticalAlignment.Top);
        var picture = new Grid { Height = 84 };
        picture.Children.Add(new NetImage(station.Logo, null, "\uE8D6", false, Microsoft.UI.Colors.Transparent, 0, null));
        picture.Children.Add(heart);
        var name = Dsl.Text(station.Name, TextKind.LabelMedium);
        name.TextAlignment = TextAlignment.Center;
        name.HorizontalAlignment = HorizontalAlignment.Stretch;
        var surface = new TvSurface { Click = () => Play(station), LongClick = () => ToggleFavorite(station) };
        surface.Content = Dsl.Margin(Dsl.VStack(8, picture, name), 12);
        surface.Radius = Theme.Dimens.Radius;
        // The callback captures this tile's surface, name text and heart, so later updates restyle
        // them directly.
        _tiles[station.StreamId] = (playing, favorite) =>
        {
            surface.SetSelected(playing);
            name.Foreground = Theme.Brush(playing ? palette.SelectionText : palette.SurfaceText);
            heart.Visibility = favorite.ToVisibility();
        };
        // Applied once right away so a newly built tile shows the current playing and favorite
        // state.
        _tiles[station.StreamId](station.StreamId == RadioController.Current?.State.Value.Station?.StreamId, _favoriteIds.Contains(station.StreamId));
        AutomationProperties.SetName(surface, station.Name);
        return surface;
    }

    /// <summary>
    /// Mag stiilis jaama rida: järjekorranumber, logo, nimi, lemmiku süda ja mängimise ikoon.
    /// </summary>
    FrameworkElement MagRow(int number, Channel station)
    {
        var palette = Theme.Colors;
        var numberText = Dsl.Size(Dsl.Text(number.ToString(), TextKind.LabelLarge, palette.Subtle), width: 48);
        var heart = Dsl.Icon("\uEB51", 16, palette.Highlight);
        var playingIcon = Dsl.Icon("\uE767", 20, palette.Highlight);
        var row = Dsl.Grid("Auto,Auto,*,Auto,Auto");
        row.ColumnSpacing = 14;
        row.Margin = Dsl.Pad(14, 0);
        Dsl.Add(row,
            Dsl.At(Dsl.Align(numberText, HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 0),
            Dsl.At(Dsl.Center(Media.ChannelLogo(station.Logo, station.Name, 36)), 0, 1),
            Dsl.At(Dsl.Align(Dsl.Text(station.Name, TextKind.TitleSmall), HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 2),
            Dsl.At(Dsl.Center(heart), 0, 3),
            Dsl.At(Dsl.Center(playingIcon), 0, 4));
        var surface = new TvSurface
        {
            Click = () => Play(station),
            LongClick = () => ToggleFavorite(station),
            Height = 52,
            Radius = Theme.Dimens.RadiusSmall,
            Color = Microsoft.UI.Colors.Transparent,
            FocusedScale = 1,
            IdleBorder = false,
            IdleGradient = false,
            Glow = false,
            Content = row
        };
        // The row number is highlighted while the row has visual focus and returns to the subtle
        // color when focus leaves.
        surface.VisualFocusChanged += f => numberText.Foreground = Theme.Brush(f ? palette.Highlight : palette.Subtle);
        // Unlike the grid tile, the row shows a separate playing icon and leaves the name color
        // unchanged.
        _tiles[station.StreamId] = (playing, favorite) =>
        {
            surface.SetSelected(playing);
            heart.Visibility = favorite.ToVisibility();
            playingIcon.Visibility = playing.ToVisibility();
        };
        _tiles[station.StreamId](station.StreamId == RadioController.Current?.State.Value.Station?.StreamId, _favoriteIds.Contains(station.StreamId));
        AutomationProperties.SetName(surface, station.Name);
        return surface;
    }

    /// <summary>Alumine riba: mängiv jaam, laadimine ja nupud.</summary>
    void RenderBar(RadioState state)
    {
        // The bar is rebuilt on every radio state change; with no station it stays empty, and its
        // Auto row in the layout takes no space.
        _bar.Children.Clear();
        var station = state.Station;
        if (station is null) return;
        var palette = Theme.Colors;
        var controller = RadioController.Current!;
        var info = Dsl.VStack(0,
            Dsl.Text(Dsl.S("radio_now_playing"), TextKind.LabelSmall, palette.Muted),
            Dsl.Text(station.Name, TextKind.TitleSmall));
        // A playback error appears as a third line under the station name.
        if (state.Error is { } error)
            info.Children.Add(Dsl.Text(States.ErrorText(error), TextKind.BodySmall, palette.Danger));
        info.VerticalAlignment = VerticalAlignment.Center;
        var row = Dsl.Grid("Auto,*,Auto,Auto,Auto");
        row.ColumnSpacing = 14;
        row.Padding = Dsl.Pad(Theme.Dimens.ScreenPaddingH, 10);
        row.Background = Theme.Brush(palette.Card);
        Dsl.Add(row, Dsl.At(Dsl.Center(Media.ChannelLogo(station.Logo, station.Name, 44)), 0, 0), Dsl.At(info, 0, 1));
        // Column 2 has the spinner only while buffering; otherwise that Auto column is empty and
        // collapses.
        if (state.IsBuffering)
            Dsl.Add(row, Dsl.At(Dsl.Center(States.Spinner(22)), 0, 2));
        // The button icon and accessible label switch between pause and play according to
        // IsPlaying, and both buttons call the controller directly.
        Dsl.Add(row,
            Dsl.At(Dsl.Center(Buttons.IconButton(state.IsPlaying ? "\uE769" : "\uE768",
                Dsl.S(state.IsPlaying ? "win_pause" : "action_play"), controller.TogglePause)), 0, 3),
            Dsl.At(Dsl.Center(Buttons.IconButton("\uE71A", Dsl.S("radio_stop"), controller.Stop)), 0, 4));
        _bar.Children.Add(row);
    }

    public override void FocusInitial()
    {
        // Focus goes back to the remembered station only when the list has items and
        // FocusRemembered succeeds; otherwise the base screen's default applies.
        if (_list is { Items.Count: > 0 } list && list.FocusRemembered()) return;
        base.FocusInitial();
    }
}
