/*
 * Builds the movies or series browse screen by merging several reactive streams into fields:
 * provider categories filtered by the profile's hidden and locked sets, the 30 latest items,
 * continue-watching entries, favorite ids, per-category rows and the section load state. Each
 * stream's callback stores its value and calls Render. Render checks these fields in a fixed order
 * to pick error, loading, empty, skeleton, panes or rows content. SetContent swaps the host's
 * child only when that choice changes. Modern style uses a scrolling RowStack rebuilt from row
 * specs on every render; otherwise a VodPaneLayout receives the same data through Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core;
using PelnoFen.Core.Common;
using PelnoFen.Core.Data;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Settings;
using static PelnoFen.App.Ui.Dsl;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;

// Base de navegação por tipo de conteúdo — Filmes e Séries reaproveitam esta mesma tela, mudando
// só a seção do catálogo e o tipo usado em toda identificação (favoritos, histórico, bloqueios).
namespace PelnoFen.App.Ui.Screens;

public sealed class VodBrowseScreen : Screen
{
    private const string LogTag = "Vod";

    private readonly ContentType _type;
    /// <summary>
    /// True only for Movie; any other type is handled as series, which selects the Series section
    /// here and Episode entries in the history filter.
    /// </summary>
    private readonly bool _movies;
    private readonly CatalogSection _section;
    private readonly SectionLoader _load;
    /// <summary>
    /// The theme style at construction decides the layout: either _rows and _scroll are set, or
    /// _panes is, never both.
    /// </summary>
    private readonly RowStack? _rows;
    private readonly ScrollViewer? _scroll;
    private readonly VodPaneLayout? _panes;

    private readonly Grid _host = new();
    /// <summary>
    /// Key of the view currently in _host; null until the first Render, so the first SetContent
    /// always builds.
    /// </summary>
    private object? _contentKey;

    /// <summary>
    /// Null until the stream first emits; Render shows a skeleton until both this and _continue
    /// have arrived.
    /// </summary>
    private IReadOnlyList<VodItem>? _latest;
    private IReadOnlyList<WatchEntry>? _continue;
    private IReadOnlyList<CategoryItem> _categories = [];
    private ValueSet<long> _favoriteIds = ValueSet<long>.Empty;
    /// <summary>
    /// Stays null until the first category-rows query finishes, and is only ever filled in Modern
    /// style.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyList<VodItem>>? _categoryRows;
    /// <summary>
    /// Starts as Loading so that a Render before any load state arrives shows the loading view
    /// while no categories exist yet.
    /// </summary>
    private SectionLoad _loadState = new SectionLoad.Loading();

    public VodBrowseScreen(ContentType type)
    {
        _type = type;
        _movies = type == ContentType.Movie;
        _section = _movies ? CatalogSection.Movies : CatalogSection.Series;
        var s = Services;
        _load = new SectionLoader(s.Catalog, _section);

        if (Theme.Style == UiStyle.Modern)
        {
            _rows = new RowStack();
            _scroll = new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                IsTabStop = false, HorizontalScrollMode = ScrollMode.Disabled };
            ScrollPivot.Attach(_scroll, _rows);
        }
        else
        {
            _panes = new VodPaneLayout(type);
        }

        // Ordenação do catálogo na faixa de ações.
        var sortButton = VodSorting.Button(type, out var setSortLabel);
        Children.Add(new SectionScaffold(_movies ? Section.Movies : Section.Series, Go.Section, _host, null, [sortButton], true));
        // Only the sort label and the panes see the sort here; the Modern rows pick up the sort
        // through their own CombineLatest below.
        Watch(VodSorting.Of(type), sort =>
        {
            setSortLabel(sort);
            _panes?.SetSort(sort);
        });

        // Categorias do provedor, filtradas pelo que o próprio perfil ocultou e com o estado de bloqueio.
        var categories = Observable.CombineLatest(s.Catalog.Categories(type),
                s.Parental.Categories, s.Parental.Hidden,
                (cats, locked, hidden) => (IReadOnlyList<CategoryItem>)cats
                    .Where(c => !hidden.Of(type).Contains(c.Id))
                    .Select(c => new CategoryItem(c.Id, c.Name, c.ItemCount, locked.Of(type).Contains(c.Id)))
                    .ToList());
        Watch(categories, list =>
        {
            _categories = list;
            Render();
        });

        // Carrossel "Últimos" — 30 itens, considerando as categorias marcadas como não sugeridas.
        var exceptions = s.Parental.NotSuggested.Where(v => v != null).Select(v => v!.Of(type))
            .DistinctUntilChanged();
        // Null NotSuggested values are dropped, so nothing is queried and _latest stays null until
        // a non-null set arrives. DistinctUntilChanged keeps an equal set from triggering a new
        // query.
        var latest = _movies
            ? exceptions.SelectLatest(ex => s.Catalog.LatestMovies(30, ex)).Select(l => (IReadOnlyList<VodItem>)l.Select(VodItem.Of).ToList())
            : exceptions.SelectLatest(ex => s.Catalog.LatestSeries(30, ex)).Select(l => (IReadOnlyList<VodItem>)l.Select(VodItem.Of).ToList());
        Watch(latest, list =>
        {
            _latest = list;
            Render();
        });

        // "Continuar Assistindo" da seção, menos o que está oculto do histórico.
        var historyType = _movies ? ContentType.Movie : ContentType.Episode;
        // Movies keep only Movie entries, while series keep Episode entries. IsLocked receives
        // both item and series id, so an entry can be hidden through either one.
        Watch(s.History.ContinueWatching(30).CombineLatest(s.Parental.NotInHistory,
                (list, hidden) => (IReadOnlyList<WatchEntry>)list.Where(e =>
                    e.Type == historyType && !hidden.IsLocked(e.Type, e.ItemId, e.SeriesId)).ToList()),
            list =>
            {
                _continue = list;
                Render();
            });

        Watch(s.Favorites.ObserveIds(type), ids =>
        {
            _favoriteIds = ids;
            Render();
        });

        // Os 30 primeiros de cada categoria liberada, na ordem escolhida, atualizados a cada
        // sincronização da seção.
        if (_rows != null)
        {
            // Re-runs whenever the categories change, the section's syncing flag flips (sync start
            // and end both count), or the sort changes. The flag's value is discarded. Locked
            // categories are left out of the query, so their items are never fetched.
            Watch(categories.CombineLatest(
                    s.Catalog.Syncing.Select(set => set.Contains(_section)).DistinctUntilChanged(),
                    (cats, _) => cats.Where(c => !c.Locked).Select(c => c.Id).ToList())
                .CombineLatest(VodSorting.Of(type), (ids, sort) => (Ids: ids, Sort: sort))
                .SelectLatestAsync<(List<string> Ids, VodSort Sort), IReadOnlyDictionary<string, IReadOnlyList<VodItem>>>(async (q, _) =>
                {
                    // Both branches turn the catalog results into VodItem lists keyed by category
                    // id, so Render treats movies and series alike.
                    Dictionary<string, IReadOnlyList<VodItem>> byCategory;
                    if (_movies)
                        byCategory = (await s.Catalog.MovieRows(q.Ids, 30, q.Sort))
                            .ToDictionary(kv => kv.Key, kv => (IReadOnlyList<VodItem>)kv.Value.Select(VodItem.Of).ToList());
                    else
                        byCategory = (await s.Catalog.SeriesRows(q.Ids, 30, q.Sort))
                            .ToDictionary(kv => kv.Key, kv => (IReadOnlyList<VodItem>)kv.Value.Select(VodItem.Of).ToList());
                    return byCategory;
                }), rows =>
            {
                _categoryRows = rows;
                Render();
            });
        }
        Watch(_load.State, state =>
        {
            _loadState = state;
            Render();
        });
        // Each session refresh event forces a reload of the section.
        Watch(s.Session.RefreshEvents, _ => _load.Load(true));
    }

    // Troca o conteúdo do host só quando a chave muda — mudanças de estado do mesmo tipo não
    // recriam as listas.
    private void SetContent(object key, Func<FrameworkElement> build)
    {
        // Same key means no rebuild. For example, repeated "rows" renders keep the same
        // ScrollViewer and its scroll position, and only _rows.Set updates the content.
        if (Equals(key, _contentKey)) return;
        _contentKey = key;
        _host.Children.Clear();
        _host.Children.Add(build());
    }

    private void Render()
    {
        // Failure is checked first, so it replaces the content even when categories and rows are
        // already loaded.
        if (_loadState is SectionLoad.Failed failed)
        {
            SetContent("error", () => States.Error(failed.Error, () => _load.Load(true)));
            return;
        }
        // While loading, already-known categories fall through and are shown instead of the
        // loading view.
        if (_loadState is SectionLoad.Loading && _categories.Count == 0)
        {
            SetContent("loading", () => VStack(8,
                Dsl.Margin(Text(S("loading_catalog"), TextKind.BodyMedium, Theme.Colors.Muted, 1, false),
                    Theme.Dimens.ScreenPaddingH, 8),
                States.PosterRowsSkeleton(3)));
            return;
        }
        // Reached after loading when no category is left, including when every category is hidden
        // by the profile.
        if (_categories.Count == 0)
        {
            SetContent("empty", () => States.Empty(S("empty_title"), S("empty_category"), "\uE8B2"));
            return;
        }
        if (_continue == null || _latest == null)
        {
            SetContent("skeleton", () => States.PosterRowsSkeleton(3));
            return;
        }

        if (_panes != null)
        {
            // The panes are added to the host only once, but get fresh data on every render.
            SetContent("panes", () => _panes);
            _panes.Update(_categories, _continue, _latest, _favoriteIds);
            return;
        }

        SetContent("rows", () => _scroll!);

        var rows = new List<RowSpec>();
        rows.Add(new RowSpec("continue", S("home_continue_watching"), null,
            _continue.Cast<object>().ToList(), o => VodCards.Continue((WatchEntry)o)));
        rows.Add(new RowSpec("latest", S("category_recent"), null, _latest.Cast<object>().ToList(),
            o => VodCards.Poster((VodItem)o, _favoriteIds.Contains(((VodItem)o).Id)),
            _favoriteIds));

        foreach (var cat in _categories)
        {
            var subtitle = cat.Locked ? S("locked_category") : P("items_count", cat.Count, cat.Count);
            // A locked category gets a single cell holding the category itself. The card's PIN
            // prompt has an empty continuation, while the row's own action opens the category
            // after the PIN.
            if (cat.Locked)
            {
                rows.Add(new RowSpec("cat:" + cat.Id, cat.Name, subtitle, [cat],
                    _ => VodCards.Locked(() => VodCards.AskPin(() => { })), "locked", 0,
                    () => VodCards.AskPin(() => Go.Category(_type, cat.Id, cat.Name))));
            }
            else if (_categoryRows == null || !_categoryRows.TryGetValue(cat.Id, out var items))
            {
                // Placeholder row with no cells, used while the rows query is pending or when the
                // result has no entry for this category.
                rows.Add(new RowSpec("cat:" + cat.Id, cat.Name, subtitle, null, _ => new Border(),
                    null, 0, () => Go.Category(_type, cat.Id, cat.Name)));
            }
            else
            {
                // "Ver todos" como o último card da fileira: só aparece nas categorias com mais itens
                // do que o carrossel mostra — nas menores, já não há o que ver.
                var cells = items.Cast<object>().ToList();
                // Example: Count 120 with 30 items gives 31 cells, the last being a "see all"
                // card; Count 25 with 25 items adds nothing.
                if (cat.Count > items.Count) cells.Add(cat);
                rows.Add(new RowSpec("cat:" + cat.Id, cat.Name, subtitle, cells,
                    o => o is VodItem v
                        ? (FrameworkElement)VodCards.Poster(v, _favoriteIds.Contains(v.Id))
                        : VodCards.SeeAll(() => Go.Category(_type, cat.Id, cat.Name)),
                    (_favoriteIds, items), 0, () => Go.Category(_type, cat.Id, cat.Name)));
            }
        }

        // Non-null here because _panes is null only in Modern style.
        _rows!.Set(rows);
    }

    /// <summary>
    /// Tries the first row, then the panes, and falls back to the base screen's focus when neither
    /// takes focus.
    /// </summary>
    public override void FocusInitial()
    {
        if (_rows?.FocusFirst() == true) return;
        if (_panes?.FocusInitial() == true) return;
        base.FocusInitial();
    }
}
