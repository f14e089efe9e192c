/*
 * Fills the right-hand content pane for the open category. ShowContent serves the two virtual
 * categories from data already held. For a real category it shows a skeleton and loads every movie
 * or series of that category in the current sort on _loadJob, dropping the result if another
 * category was opened in the meantime. SetItems chooses between an empty state, the Magazine list
 * with its info panel and a poster grid. Every non-empty path ends in Swap, which replaces the
 * pane's child, records the focusable list in _contentList and restores or moves focus once the
 * list has loaded.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;

namespace PelnoFen.App.Ui.Screens;

public sealed partial class VodPaneLayout
{
    private void ShowContent(bool force)
    {
        var key = _open;
        var sameKey = key == _shownKey;
        // Without force, a repeat call for the category already shown does nothing; Update passes
        // force only when the data behind the shown view changed.
        if (!force && sameKey) return;
        _shownKey = key;

        switch (key)
        {
            // Continue entries are WatchEntry values shown as landscape cards, and the spread
            // copies them into a list of object for the grid.
            case Continue:
                SetGrid([.. _continue], landscape: true);
                return;
            case Recent:
                SetItems(_latest);
                return;
        }

        // The skeleton appears only when switching categories; a forced reload of the same
        // category keeps the old items on screen until the new ones arrive.
        if (!sameKey)
        {
            _contentList = null;
            _content.Children.Clear();
            _content.Children.Add(States.ListSkeleton(8, 64));
        }

        var categoryId = key;
        var sort = _sort;
        var s = App.Services;
        // categoryId and sort are copied into locals, so the request uses the values at launch
        // time even if _open or _sort change while it runs.
        _loadJob.Launch(async ct =>
        {
            // Offset 0 with a count of int.MaxValue asks for the whole category as one page.
            var items = _type == ContentType.Movie
                ? (await s.Catalog.MoviesPage(categoryId, 0, int.MaxValue, sort)).Select(VodItem.Of).ToList()
                : (await s.Catalog.SeriesPage(categoryId, 0, int.MaxValue, sort)).Select(VodItem.Of).ToList();
            ct.ThrowIfCancellationRequested();
            // A stale result is dropped: if another category was opened while loading, _open no
            // longer matches categoryId.
            if (_open == categoryId) SetItems(items);
        });
    }

    private void SetItems(IReadOnlyList<VodItem> items)
    {
        // An empty result also clears _contentList, so FocusContent finds no list and keeps its
        // focus request pending.
        if (items.Count == 0)
        {
            _contentList = null;
            _content.Children.Clear();
            _content.Children.Add(States.Empty(Dsl.S("empty_title"), Dsl.S("empty_category"), "\uE8B2"));
            return;
        }
        if (_mag)
        {
            SetMagList(items);
            return;
        }
        SetGrid([.. items], landscape: false);
    }

    private void SetGrid(IReadOnlyList<object> items, bool landscape)
    {
        var c = Theme.Dimens;
        // Worked example: a PosterWidth of 120 gives cards 138 wide and 138 * 1.5 + 52 = 259 high,
        // and a LandscapeWidth of 320 gives 320 * 9 / 16 = 180 high.
        var width = landscape ? c.LandscapeWidth : c.PosterWidth + 18;
        var height = landscape ? width * 9.0 / 16.0 : width * 1.5 + 52;
        // A focused index is kept only when focus is inside the current list, so a rebuild after a
        // data change puts focus back on the same position.
        var focused = _contentList is { } cur && FocusInside(cur) ? cur.LastFocusedIndex : -1;

        var view = new FocusList<object>(ListKind.Grid, (_, o) => o switch
        {
            WatchEntry w => VodCards.Continue(w, width),
            VodItem v => VodCards.Poster(v, _favoriteIds.Contains(v.Id), width),
            _ => (FrameworkElement)new Border(),
        }, c.RowSpacing, width, height, Dsl.Pad(4, 8)) { Items = items };
        Swap(view, focused);
    }

    private void SetMagList(IReadOnlyList<VodItem> items)
    {
        var palette = Theme.Colors;
        var info = new MagInfoPanel();
        var focused = _contentList is { } cur && FocusInside(cur) ? cur.LastFocusedIndex : -1;
        // Rows are numbered from 1, and the cast assumes every item is a VodItem, which holds
        // because items is typed that way.
        var titles = new FocusList<object>(ListKind.Vertical, (index, o) => MagTitleRow(index + 1, (VodItem)o),
            spacing: 0, itemWidth: 160, itemHeight: 280, padding: Dsl.Pad(0))
            { Items = items.Cast<object>().ToList() };
        // The bounds check ignores indexes outside the list, such as negative values.
        titles.FocusedIndexChanged += i => { if (i >= 0 && i < items.Count) info.Show(items[i]); };
        // items is never empty here, because SetItems handles the empty case first.
        info.Show(items[0]);

        var card = new Border
        {
            Background = palette.FromLook ? Theme.Brush(palette.Card) : Theme.Brush(palette.Surface, 0.85f),
            BorderBrush = Theme.Brush(palette.Border),
            BorderThickness = new Thickness(1),
            Child = titles,
        };
        var row = Dsl.Grid("*,340");
        row.ColumnSpacing = 18;
        Dsl.Add(row, Dsl.At(card, 0, 0), Dsl.At(info, 0, 1));
        // on narrow widths the info column collapses and leaves room for the list
        row.SizeChanged += (_, e) => row.ColumnDefinitions[1].Width = new GridLength(e.NewSize.Width >= 760 ? 340 : 0);
        // titles is passed on its own because the view handed to Swap is the surrounding Grid, not
        // the FocusList.
        Swap(row, focused, titles);
    }

    private FrameworkElement MagTitleRow(int number, VodItem item)
    {
        var palette = Theme.Colors;
        var favorite = _favoriteIds.Contains(item.Id);
        var numberText = Dsl.Size(Dsl.Text(number.ToString(), TextKind.LabelLarge, palette.Subtle), width: 52);
        var meta = item.Meta is null ? null : Dsl.Text(item.Meta, TextKind.LabelMedium, palette.Muted);

        var grid = Dsl.Grid("Auto,*,Auto,Auto");
        grid.ColumnSpacing = 12;
        grid.Margin = Dsl.Pad(14, 0);
        Dsl.Add(grid,
            Dsl.At(Dsl.Align(numberText, v: VerticalAlignment.Center), 0, 0),
            Dsl.At(Dsl.Align(Dsl.Text(item.Title, TextKind.TitleSmall, maxLines: 1), v: VerticalAlignment.Center), 0, 1));
        if (favorite) Dsl.Add(grid, Dsl.At(Dsl.Center(Dsl.Icon("\uEB51", 16, palette.Highlight)), 0, 2));
        if (meta is not null) Dsl.Add(grid, Dsl.At(Dsl.Center(meta), 0, 3));

        var row = new TvSurface
        {
            Click = item.Open,
            LongClick = () => VodCards.ToggleFavorite(item, favorite),
            Height = 48,
            Radius = Theme.Dimens.RadiusSmall,
            FocusedScale = 1.0f,
            IdleBorder = false,
            IdleGradient = false,
            Glow = false,
            Color = Microsoft.UI.Colors.Transparent,
            Content = grid,
        };
        row.VisualFocusChanged += focused =>
        {
            numberText.Foreground = Theme.Brush(focused ? palette.Highlight : palette.Subtle);
            if (meta is not null) meta.Foreground = Theme.Brush(focused ? palette.Foreground : palette.Muted);
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(row, item.Title);
        return row;
    }

    private void Swap(FrameworkElement view, int focusedIndex, FocusList<object>? list = null)
    {
        var content = list ?? view as FocusList<object>;
        _contentList = content;
        _content.Children.Clear();
        _content.Children.Add(view);
        if (content is null) return;
        if (focusedIndex >= 0)
        {
            // The index is clamped to the new count: if focus was on index 30 and the new list has
            // 10 items, index 9 is remembered.
            content.Remember(Math.Min(focusedIndex, content.Items.Count - 1));
            // Focus can move only after the list is loaded, and it is queued on the dispatcher so
            // that it runs after that pass.
            content.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() => content.FocusRemembered());
        }
        else if (_focusContent)
        {
            // A pending request from Open is used up once, and focus lands on the first item.
            _focusContent = false;
            content.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() => content.FocusIndex(0, FocusState.Programmatic));
        }
    }

    private void FocusContent()
    {
        // While no list exists (loading or empty), the flag stays set, so the next Swap moves
        // focus into the content when it arrives.
        _focusContent = _contentList is null;
        _contentList?.FocusRemembered();
    }
}
