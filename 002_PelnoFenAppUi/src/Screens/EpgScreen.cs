/*
 * Hosts the TV guide: a category chip bar, a header for the focused program, a time ruler with
 * earlier, now and later controls, and a vertical list of EpgRow instances that share one two-hour
 * window. Reactive subscriptions rebuild the chips from catalog categories minus parentally locked
 * ones, and switch the channel list whenever the selected category changes. Each new list or load
 * state goes through RenderGrid, which picks error, skeleton, empty or grid content through
 * SetGrid. Shift and ResetWindow move the shared window and push it to every loaded row. A
 * 30-second timer redraws the now line and rows while shown, and initial focus is retried until an
 * on-air cell takes it.
 */
using System.Reactive.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core;
using PelnoFen.Core.Common;
using PelnoFen.Core.Data;
using PelnoFen.Core.Domain;
using static PelnoFen.App.Ui.Controls.Media;
using static PelnoFen.App.Ui.Dsl;
using Control = Microsoft.UI.Xaml.Controls.Control;

namespace PelnoFen.App.Ui.Screens;

/// televizijski vodič — svi kanali jedne kategorije, u istom prozoru, dok se krećeš
public sealed partial class EpgScreen : Screen
{
    /// širina vremenskog prozora
    public const long WindowMs = 2 * 60 * 60 * 1000L;
    /// jedan slot za pomjeranje prozora, strelice dok je fokus na mrežnici
    public const long SlotMs = 30 * 60 * 1000L;
    /// širina kolone s logom i imenom kanala, desno od nje su ćelije programa
    public const double ChannelColumnWidth = 190;
    public const double RowHeight = 58;

    /// <summary>
    /// Shift keeps the window start between now minus MaxBack and now plus MaxForward.
    /// </summary>
    private const long DayMs = 24 * 60 * 60 * 1000L;
    private const long MaxBack = 7 * DayMs;
    private const long MaxForward = 2 * DayMs;
    /// <summary>
    /// Sentinel category ids for the all-channels and favorites chips; the channel switch below
    /// handles them before any real id.
    /// </summary>
    private const string AllId = "__all";
    private const string FavoritesId = "__fav";

    private readonly SectionLoader _load;
    private readonly TextBlock _focusTitle;
    private readonly TextBlock _focusLine;
    private readonly StackPanel _importing;
    private readonly DispatcherQueueTimerHolder _clock;
    /// <summary>
    /// Current channel list view; null whenever the grid shows anything other than the list.
    /// </summary>
    private FocusList<Channel> _list;
    private IReadOnlyList<Channel> _channels;
    /// <summary>
    /// Key of the content last placed in the grid host, so a repeated state is not rebuilt.
    /// </summary>
    private object _gridKey;
    private readonly FrameworkElement _gridView;
    /// <summary>
    /// Horizontal touch drag not yet turned into a slot shift, reset when the manipulation ends.
    /// </summary>
    private double _dragged;
    private readonly MutableState<string> _selected = new(AllId);
    private readonly Grid _chipsHost = new();
    private readonly Grid _gridHost = new();
    private readonly Grid _ruler = new() { Height = 34 };
    private readonly Grid _rulerTimes = new();
    private readonly Border _nowLine = new() { Width = 2, HorizontalAlignment = HorizontalAlignment.Left, IsHitTestVisible = false };
    private readonly Grid _gridArea = new();
    /// <summary>
    /// Loaded rows by stream id, filled by RowView; window, width and timer updates reach only
    /// these rows.
    /// </summary>
    private readonly Dictionary<long, EpgRow> _rows = new();
    private IReadOnlyList<CategoryItem> _categories = [];
    private SectionLoad _loadState = new SectionLoad.Loading();
    private long _windowStart = DefaultWindowStart();
    /// <summary>
    /// Starting width until the first SizeChanged measures the body.
    /// </summary>
    private double _gridWidth = 600;
    /// <summary>
    /// Stays true until a key is pressed or an on-air cell takes focus, and gates the focus
    /// retries.
    /// </summary>
    private bool _initialFocusPending = true;

    public EpgScreen()
    {
        AppServices s = Screen.Services;
        Palette C = Theme.Colors;
        _load = new SectionLoader(s.Catalog, CatalogSection.Live);
        _focusTitle = Text("", TextKind.TitleMedium);
        _focusLine = Text("", TextKind.BodySmall, C.Muted);
        _nowLine.Background = Theme.Brush(C.Primary);
        _importing = HStack(8,
            Dsl.Center(Ui.Controls.States.Spinner(16)),
            Dsl.Center(Text(S("epg_loading"), TextKind.LabelMedium, C.Muted)));
        _importing.Visibility = Visibility.Collapsed;

        StackPanel focusInfo = VStack(0, [_focusTitle, _focusLine]);
        focusInfo.Height = 64;
        focusInfo.Margin = Pad(Theme.Dimens.ScreenPaddingH, 6);
        Grid content = Dsl.Grid(null, "Auto,Auto,*");
        Dsl.Add(content,
            Dsl.At(_chipsHost, 0),
            Dsl.At(focusInfo, 1),
            Dsl.At(_gridHost, 2));

        BuildRuler();
        Grid body = Dsl.Grid(null, "Auto,*");
        Dsl.Add(body, Dsl.At(_ruler, 0), Dsl.At(_gridArea, 1));
        body.Margin = new Thickness(Theme.Dimens.ScreenPaddingH, 0, Theme.Dimens.ScreenPaddingH, 12);
        body.SizeChanged += (_, e) =>
        {
            // The cell strip gets what is left after the channel column and its 8 px gap, at least
            // 200; e.g. a body 1000 px wide gives 802, and changes under 1 px are ignored.
            double width = Math.Max(200, e.NewSize.Width - ChannelColumnWidth - 8);
            if (Math.Abs(width - _gridWidth) < 1) return;
            _gridWidth = width;
            RenderRuler();
            foreach (EpgRow row in _rows.Values) row.Layout(_gridWidth);
        };
        // Registered with handledEventsToo, so the wheel is seen even when the list inside has
        // handled it.
        _gridArea.AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler(OnWheel), true);
        _gridArea.ManipulationMode = ManipulationModes.TranslateX;
        _gridArea.ManipulationDelta += OnDrag;
        _gridArea.ManipulationCompleted += (_, _) => _dragged = 0;

        _gridView = body;
        Children.Add(new SectionScaffold(Section.Epg, Go.Section, content, null, new List<UIElement> { _importing }));
        // Any key press, handled or not, stops the automatic initial focus.
        AddHandler(KeyDownEvent, new KeyEventHandler((_, _) => _initialFocusPending = false), true);

        this.Watch(Observable.CombineLatest<IReadOnlyList<Category>, LockedCategories, IReadOnlyList<CategoryItem>>(
                s.Catalog.Categories(ContentType.Live), s.Parental.Categories,
                (cats, locked) =>
                {
                    List<Category> visible = cats.Where(c => !locked.Live.Contains(c.Id)).ToList();
                    List<CategoryItem> items =
                    [
                        new CategoryItem(AllId, "", visible.Sum(c => c.ItemCount), false, true),
                        new CategoryItem(FavoritesId, "", 0, false, true),
                    ];
                    items.AddRange(visible.Select(c => new CategoryItem(c.Id, c.Name, c.ItemCount, false, false)));
                    return items;
                }),
            list =>
            {
                _categories = list;
                // If the selected category disappears, for example after being locked, the
                // selection falls back to all channels.
                if (!list.Any(c => c.Id == _selected.Value)) _selected.Value = AllId;
                RenderChips();
            });

        // Lock changes that leave the locked live set the same do not re-filter the all-channels
        // list.
        IObservable<ValueSet<string>> lockedIds = s.Parental.Categories.Select(c => c.Live).DistinctUntilChanged();
        this.Watch(_selected.SelectLatest<string, IReadOnlyList<Channel>>(id =>
            {
                switch (id)
                {
                    case FavoritesId:
                        return Observable.CombineLatest<IReadOnlyList<Favorite>, LockedItems, List<Favorite>>(
                                s.Favorites.Observe(ContentType.Live), s.Parental.Items,
                                (favs, locked) => favs.Where(f => !locked.IsLocked(ContentType.Live, f.ItemId)).ToList())
                            .SelectLatestAsync<List<Favorite>, IReadOnlyList<Channel>>(async (favs, _) =>
                            {
                                // Channels are looked up by stream id, keeping the first on
                                // duplicates, then listed in favorites order; favorites with no
                                // channel are dropped.
                                Dictionary<long, Channel> byId = new();
                                foreach (Channel channel in await s.Catalog.Channels(favs.Select(f => f.ItemId)))
                                    byId.TryAdd(channel.StreamId, channel);
                                return favs.Select(f => byId.GetValueOrDefault(f.ItemId)).OfType<Channel>().ToList();
                            });
                    case AllId:
                        // All channels minus those in a locked category; channels without a
                        // category are kept.
                        return Observable.CombineLatest<IReadOnlyList<Channel>, ValueSet<string>, IReadOnlyList<Channel>>(
                            s.Catalog.LiveChannels(null), lockedIds,
                            (list, locked) => list.Where(c => c.CategoryId == null || !locked.Contains(c.CategoryId)).ToList());
                    default:
                        return s.Catalog.LiveChannels(id);
                }
            }),
            list =>
            {
                _channels = list;
                RenderGrid();
            });

        this.Watch(s.Epg.Importing, importing => _importing.Visibility = importing.ToVisibility());
        this.Watch(_load.State, state => { _loadState = state; RenderGrid(); });
        // A session refresh forces the catalog section to reload.
        this.Watch(s.Session.RefreshEvents, _ => _load.Load(true));

        // redoslijed drži servis, ovdje samo okidam
        AppScope.Launch(async _ =>
        {
            // Cleanup is awaited before the import; a null task from the import call counts as
            // done.
            await s.Epg.Cleanup();
            await (s.Epg.ImportXmltvIfStale(s.Portal.Config.Value?.Player.EpgXmltvUrl) ?? Task.CompletedTask);
        }, "Epg");

        // prozor juri stvarnost, prozor i kazaljka
        DispatcherQueueTimer timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(30);
        // Each tick moves the now line and redraws rows, so on-air colours and progress follow the
        // clock without reloading.
        timer.Tick += (_, _) =>
        {
            UpdateNowLine();
            foreach (EpgRow row in _rows.Values) row.Refresh();
        };
        _clock = new DispatcherQueueTimerHolder(timer);
    }

    /// <summary>
    /// The clock runs only while the screen is shown.
    /// </summary>
    protected override void OnShown() => _clock.Timer.Start();
    protected override void OnHidden() => _clock.Timer.Stop();

    private static long DefaultWindowStart()
    {
        long slot = SlotMs;
        // Floors now to a slot boundary, then steps one slot back; e.g. with a 1,800,000 ms slot,
        // now 5,401,000 floors to 5,400,000 and the window starts at 3,600,000.
        return Clock.Now / slot * slot - slot;
    }

    private void Shift(long deltaMs, bool? focusEdge = null)
    {
        long now = Clock.Now;
        // Clamping can leave the start unchanged, in which case the ruler and rows are not
        // touched.
        long next = Math.Clamp(_windowStart + deltaMs, now - MaxBack, now + MaxForward);
        if (next == _windowStart) return;
        _windowStart = next;
        RenderRuler();
        foreach (EpgRow row in _rows.Values) row.SetWindow(_windowStart, focusEdge);
    }

    private void ResetWindow()
    {
        _windowStart = DefaultWindowStart();
        RenderRuler();
        // Rows get no edge request, so each keeps its focused program or falls back to its on-air
        // cell.
        foreach (EpgRow row in _rows.Values) row.SetWindow(_windowStart, null);
    }

    // drugi smjer kolotura, s shiftom, gdje ih ima
    private void OnWheel(object sender, PointerRoutedEventArgs e)
    {
        Microsoft.UI.Input.PointerPoint p = e.GetCurrentPoint(_gridArea);
        // Vertical wheels scroll the list as usual unless Shift is held.
        bool horizontal = p.Properties.IsHorizontalMouseWheel
            || Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        if (!horizontal) return;
        e.Handled = true;
        int delta = p.Properties.MouseWheelDelta;
        // A horizontal wheel with positive delta moves later; a shifted vertical wheel with
        // positive delta moves earlier.
        Shift((delta > 0) == p.Properties.IsHorizontalMouseWheel ? SlotMs : -SlotMs);
    }

    private void OnDrag(object sender, ManipulationDeltaRoutedEventArgs e)
    {
        if (e.PointerDeviceType != Microsoft.UI.Input.PointerDeviceType.Touch) return;
        // Pixels per slot, e.g. a 600 px strip gives 600·30/120 = 150.
        double slotPx = _gridWidth * SlotMs / (double)WindowMs;
        _dragged += e.Delta.Translation.X;
        // The loops let one fast delta cross several slots, keeping the remainder; dragging left
        // moves the window later.
        while (_dragged <= -slotPx) { _dragged += slotPx; Shift(SlotMs); }
        while (_dragged >= slotPx) { _dragged -= slotPx; Shift(-SlotMs); }
    }

    private void RenderChips()
    {
        _chipsHost.Children.Clear();
        FocusList<CategoryItem> chips = new(ListKind.Horizontal,
            (_, c) => Buttons.Chip(
                c.Id == FavoritesId ? S("live_favorites")
                : c.Id == AllId ? S("live_all_channels") : c.Name,
                c.Id == _selected.Value, () => SelectCategory(c.Id)),
            8, 160, 280, Pad(Theme.Dimens.ScreenPaddingH, 4))
        {
            Items = _categories,
        };
        // An unknown selection gives FindIndex −1, which is clamped to the first chip.
        chips.Remember(Math.Max(0, _categories.ToList().FindIndex(c => c.Id == _selected.Value)));
        chips.AddHandler(KeyDownEvent, new KeyEventHandler((_, e) =>
        {
            // Down leaves the chip bar for the first row's on-air cell only if nothing has handled
            // the key already.
            if (e.Key != Windows.System.VirtualKey.Down || e.Handled) return;
            e.Handled = FocusNow();
        }), true);
        _chipsHost.Children.Add(chips);
    }

    private void SelectCategory(string id)
    {
        if (_selected.Value == id) return;
        // The focused chip index is read before the rebuild replaces the chip list.
        int focused = _chipsHost.Children.FirstOrDefault() is FocusList<CategoryItem> list
            ? list.LastFocusedIndex : 0;
        _selected.Value = id;
        RenderChips();
        if (_chipsHost.Children.FirstOrDefault() is not FocusList<CategoryItem> chips) return;
        // Focus is restored after the new chips load, queued on the dispatcher so it runs after
        // the Loaded event returns.
        chips.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() => chips.FocusIndex(focused, FocusState.Programmatic));
    }

    private void BuildRuler()
    {
        // The ruler buttons stay out of the tab order.
        StackPanel buttons = HStack(6,
            NoTab(Buttons.IconButton("\uE76B", S("epg_earlier"), () => Shift(-SlotMs), 34)),
            NoTab(Buttons.Chip(S("live_now"), false, ResetWindow)),
            NoTab(Buttons.IconButton("\uE76C", S("epg_later"), () => Shift(SlotMs), 34)));
        buttons.VerticalAlignment = VerticalAlignment.Center;
        // The first column matches the rows' channel column plus their 8 px spacing, so time
        // labels line up with the cells.
        Grid ruler = Dsl.Grid($"{ChannelColumnWidth + 8},*", null);
        Dsl.Add(ruler, Dsl.At(buttons, 0, 0), Dsl.At(_rulerTimes, 0, 1));
        _ruler.Children.Add(ruler);
        RenderRuler();
    }

    private static T NoTab<T>(T control) where T : Control
    {
        control.IsTabStop = false;
        return control;
    }

    private void RenderRuler()
    {
        _rulerTimes.Children.Clear();
        // Four 30-minute slots make up the two-hour window.
        const int slots = 4;
        for (int i = 0; i < slots; i++)
        {
            TextBlock label = Dsl.Align(Text(Format.Time(_windowStart + i * SlotMs), TextKind.LabelMedium, Theme.Colors.Muted),
                HorizontalAlignment.Left, VerticalAlignment.Center);
            // E.g. a 600 px strip places labels at 0, 150, 300 and 450.
            label.Margin = new Thickness(_gridWidth * i / slots, 0, 0, 0);
            _rulerTimes.Children.Add(label);
        }
        UpdateNowLine();
    }

    private void UpdateNowLine()
    {
        long now = Clock.Now;
        // The line shows for now from the window start through its end, both included.
        bool visible = now >= _windowStart && now <= _windowStart + WindowMs;
        _nowLine.Visibility = visible.ToVisibility();
        if (visible)
            _nowLine.Margin = new Thickness(ChannelColumnWidth + 8 + _gridWidth * (now - _windowStart) / (double)WindowMs, 0, 0, 0);
    }

    private void RenderGrid()
    {
        IReadOnlyList<Channel> list = _channels;
        // Errors replace the grid only when there are no channels to show.
        if (_loadState is SectionLoad.Failed failed && (list is null || list.Count == 0))
        {
            SetGrid("error", () => States.Error(failed.Error, () => _load.Load(true)));
            return;
        }
        if (list is null)
        {
            SetGrid("skeleton", () => Dsl.Margin(States.ListSkeleton(8, 64), Theme.Dimens.ScreenPaddingH, 0));
            return;
        }
        if (list.Count == 0)
        {
            SetGrid("empty", () => States.Empty(S("empty_title"), S("empty_category")));
            return;
        }
        // If focus is inside the old list, its index is carried over to the new one.
        int focused = _list is not null && FocusIn(_list) ? _list.LastFocusedIndex : -1;
        // Rows of the old list are dropped; rows of the new list register as they load.
        _rows.Clear();
        FocusList<Channel> view = new(ListKind.Vertical,
            (index, channel) => RowView(index, channel), 4, 160, 280, Pad(0, 4))
        {
            Items = list,
        };
        _list = view;
        _gridArea.Children.Clear();
        _gridArea.Children.Add(view);
        _gridArea.Children.Add(_nowLine);
        // Forced so that a new list under the same key still passes through SetGrid.
        SetGrid("grid", () => _gridView, force: true);
        if (focused >= 0)
        {
            view.Loaded += (_, _) => DispatcherQueue.TryEnqueue(
                () => view.FocusIndex(Math.Min(focused, list.Count - 1), FocusState.Programmatic));
            return;
        }
        // Without focus to carry over, the initial on-air focus is retried if still pending.
        if (_initialFocusPending) TryFocusNow(40);
    }

    private void SetGrid(object key, Func<FrameworkElement> build, bool force = false)
    {
        // A repeated key is skipped unless forced.
        if (!force && Equals(key, _gridKey)) return;
        bool same = Equals(key, _gridKey);
        _gridKey = key;
        // For a forced repeat the body is already in the host and its list area was refilled, so
        // it is not re-added.
        if (same && _gridHost.Children.Count == 1 && _gridHost.Children[0] == _gridView) return;
        // Every state other than the grid clears the list reference, which makes FocusNow return
        // false.
        if (!Equals(key, "grid")) _list = null;
        _gridHost.Children.Clear();
        _gridHost.Children.Add(build());
    }

    private bool FocusIn(DependencyObject element) =>
        XamlRoot is not null && FocusManager.GetFocusedElement(XamlRoot)
            is DependencyObject focused && Dsl.IsDescendantOf(focused, element);

    private void TryFocusNow(int tries)
    {
        // Stops when the tries run out or automatic focus was cancelled; 40 tries span about four
        // seconds.
        if (tries <= 0 || !_initialFocusPending) return;
        DispatcherQueue.TryEnqueue(async () =>
        {
            if (!_initialFocusPending) return;
            if (FocusNow()) { _initialFocusPending = false; return; }
            await Task.Delay(100);
            TryFocusNow(tries - 1);
        });
    }

    private bool FocusNow()
    {
        if (_list is null || _list.Items.Count == 0) return false;
        // The list is scrolled to the top so the first row can load and register.
        _list.ScrollToIndex(0, 0.2);
        // Succeeds only once the first row is loaded and its on-air cell accepts focus.
        return _rows.TryGetValue(_list.Items[0].StreamId, out EpgRow row) && row.FocusNow();
    }

    public override void FocusInitial()
    {
        // Re-arms automatic focus, even after a key press cleared it, and restarts the retries.
        _initialFocusPending = true;
        TryFocusNow(40);
    }

    private sealed record DispatcherQueueTimerHolder(DispatcherQueueTimer Timer);
}
