/*
 * Root of the movies or series screen: a two-column Grid with the category list on the left and
 * the content pane on the right. Update merges the caller's categories with the virtual Continue
 * and Recent entries and keeps _open on an entry that exists and is unlocked. It rebuilds the
 * category list only when a visible field changed, then asks ShowContent to refresh. SetSort
 * reloads a real category when the order changes, and FocusInitial puts focus on the open
 * category.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelnoFen.App.Ui;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Settings;
using Windows.UI;

namespace PelnoFen.App.Ui.Screens;

/// Movies / series screen: a categories pane beside a grid or list of titles.
/// Continue watching and recently added come first in the categories pane.
public sealed partial class VodPaneLayout : Grid
{
    /// <summary>
    /// These ids are checked in ShowContent, Update and SetSort to tell the virtual categories from
    /// real ones.
    /// </summary>
    private const string Continue = "__continue";
    private const string Recent = "__recent";

    private readonly ContentType _type;
    private readonly Grid _content = new();
    private readonly FocusList<CategoryItem> _categoryList;
    private readonly UiJob _loadJob = new("Vod");
    /// <summary>
    /// The style is read once at construction, and every layout branch in the partial files depends
    /// on it.
    /// </summary>
    private readonly bool _mag = Theme.Style == UiStyle.Mag;

    private IReadOnlyList<CategoryItem> _items = [];
    private IReadOnlyList<WatchEntry> _continue = [];
    private IReadOnlyList<VodItem> _latest = [];
    private ValueSet<long> _favoriteIds = ValueSet<long>.Empty;

    /// <summary>
    /// The screen starts on recently added, which Update always lists.
    /// </summary>
    private string _open = Recent;
    /// <summary>
    /// This stays null until the first ShowContent, and SetSort uses that to skip reloading before
    /// anything is shown.
    /// </summary>
    private string? _shownKey;
    /// <summary>
    /// This is a request to move focus into the content once it is ready; Open and FocusContent set
    /// it, and Swap or any key press clears it.
    /// </summary>
    private bool _focusContent;
    private FocusList<object>? _contentList;
    private VodSort _sort;

    public VodPaneLayout(ContentType type)
    {
        _type = type;
        _sort = App.Services.Prefs.Current.SortOf(type);

        var c = Theme.Dimens;
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_mag ? 300 : 320) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnSpacing = 18;
        Margin = new Thickness(c.ScreenPaddingH, 0, c.ScreenPaddingH, 12);

        _categoryList = new FocusList<CategoryItem>(ListKind.Vertical, (_, item) => CategoryRow(item), spacing: _mag ? 0 : 6,
            itemWidth: 160, itemHeight: 280, padding: _mag ? Dsl.Pad(0) : Dsl.Pad(4, 6));
        FrameworkElement left = _categoryList;
        if (_mag)
        {
            var p = Theme.Colors;
            left = new Border
            {
                Background = Theme.Brush(p.MenuPanel),
                BorderBrush = Theme.Brush(p.Border),
                BorderThickness = new Thickness(1),
                Child = _categoryList,
            };
        }
        Children.Add(Dsl.At(left, 0, 0));
        Children.Add(Dsl.At(_content, 0, 1));

        // any key press cancels a pending jump of the focus into the content
        AddHandler(KeyDownEvent, new KeyEventHandler((_, _) => _focusContent = false), true);
        // Below 900 wide the category column narrows to 220; a window 850 wide gives 220, and 1200
        // gives 300 or 320 depending on style.
        SizeChanged += (_, e) => ColumnDefinitions[0].Width = new GridLength(e.NewSize.Width < 900 ? 220 : _mag ? 300 : 320);
    }

    public void Update(IReadOnlyList<CategoryItem> categories, IReadOnlyList<WatchEntry> continueWatching,
        IReadOnlyList<VodItem> latest, ValueSet<long> favoriteIds)
    {
        var favoritesChanged = !Equals(favoriteIds, _favoriteIds);
        // The change flags are computed before the fields are overwritten, because ShowContent's
        // force argument depends on them.
        var continueChanged = !_continue.SequenceEqual(continueWatching);
        var latestChanged = !_latest.SequenceEqual(latest);
        _continue = continueWatching;
        _latest = latest;
        _favoriteIds = favoriteIds;

        var items = new List<CategoryItem>();
        // The Continue entry appears only when there are entries, while Recent is always listed,
        // even with a count of 0.
        if (continueWatching.Count > 0)
            items.Add(new CategoryItem(Continue, Dsl.S("home_continue_watching"), continueWatching.Count, Virtual: true));
        items.Add(new CategoryItem(Recent, Dsl.S("category_recent"), latest.Count, Virtual: true));
        items.AddRange(categories);

        // The screen falls back to Recent when the open category disappeared or became locked.
        if (!items.Any(i => i.Id == _open && !i.Locked)) _open = Recent;

        // The focused row index is read before the items are replaced, while focus is still inside
        // the old rows.
        int? colFocus = FocusInside(_categoryList) ? _categoryList.LastFocusedIndex : null;
        // Only id, name, count and lock state are compared, so other changes to CategoryItem do
        // not rebuild the list.
        if (!items.Select(i => (i.Id, i.Name, i.Count, i.Locked)).SequenceEqual(_items.Select(i => (i.Id, i.Name, i.Count, i.Locked))))
        {
            _items = items;
            _categoryList.Items = items;
            // The remembered index is the focused row if focus was in the list, otherwise the open
            // category.
            _categoryList.Remember(colFocus ?? Math.Max(0, IndexOf(_open)));
            if (colFocus is { } restore)
                DispatcherQueue.TryEnqueue(() => _categoryList.FocusIndex(Math.Min(restore, items.Count - 1), FocusState.Programmatic));
        }
        // force is true when favourites changed (poster marks) or when the shown virtual
        // category's data changed; otherwise ShowContent acts only if _open differs from what is
        // shown.
        ShowContent(favoritesChanged || (_open == Continue && continueChanged) || (_open == Recent && latestChanged));
    }

    public bool FocusInitial()
        => _categoryList.Items.Count > 0 && _categoryList.FocusIndex(Math.Max(0, IndexOf(_open)), FocusState.Programmatic);

    public void SetSort(VodSort sort)
    {
        if (sort == _sort) return;
        _sort = sort;
        // The recent rows don't depend on the order; reshaping the list would throw away
        // the focus of a user who already wandered somewhere.
        if (_open is not (Continue or Recent) && _shownKey is not null) ShowContent(force: true);
    }

    private int IndexOf(string id)
    {
        // This is a linear search over _items that returns -1 when the id is absent.
        for (var i = 0; i < _items.Count; i++) if (_items[i].Id == id) return i;
        return -1;
    }

    private bool FocusInside(DependencyObject element)
        => XamlRoot is not null && FocusManager.GetFocusedElement(XamlRoot) is DependencyObject focused
           && Dsl.IsDescendantOf(focused, element);
}
