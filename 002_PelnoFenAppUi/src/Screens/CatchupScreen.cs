/*
 * Shows the archive channels grouped by live category, with a right-hand column of archive days
 * and one day's programme guide for the chosen channel. Four catalog and parental streams are
 * combined into one `CatchupChannels` value, and each new value or load state rebuilds the content
 * through `Render`. `_host` swaps between error, skeleton, empty and the three-column layout.
 * Focusing or clicking a channel sets `_selected` and redraws the right column, and after a 250 ms
 * pause the guide loads on `_programsJob`. Key handlers on each list move focus between the
 * columns, and `_initialFocusPending` lets the first focus be placed once unless a key press comes
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.Data;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Settings;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using V = Windows.System.VirtualKey;

namespace PelnoFen.App.Ui.Screens;

/**
 * Список каналов с архивом и их архив: у канала есть число дней архива,
 * а его передачи подгружаются лениво, на один день, по запросу.
 */
public sealed class CatchupScreen : Screen
{
    /// <summary>
    /// Loads the Live catalog section, which holds the archive channels; its State drives `_loadState`, and retry and session
    /// refresh both call `Load(true)`.
    /// </summary>
    private readonly SectionLoader _load;

    /// <summary>
    /// The chosen channel, compared everywhere by StreamId; its non-null values feed the throttled
    /// programme load.
    /// </summary>
    private readonly MutableState<Channel?> _selected = new(null);

    private readonly FocusList<CategoryItem> _categoryList;
    /// <summary>
    /// Null while the current category has no channels, so every use checks for null.
    /// </summary>
    private FocusList<Channel>? _channels;
    /// <summary>
    /// `_days` and `_programs` are cleared by `RenderRight`; `_programs` is set only after a load
    /// yields at least one programme.
    /// </summary>
    private FocusList<int>? _days;
    private FocusList<EpgProgram>? _programs;
    private CatchupChannels? _catalog;
    /// <summary>
    /// Category id the list was last drawn for; rows bake in their selected look from `_category`,
    /// so a category change alone forces a redraw.
    /// </summary>
    private string? _categoriesDrawnFor;
    /// <summary>
    /// Category the current channel list was built for; a different category builds a new list
    /// instead of reusing it.
    /// </summary>
    private string? _channelsOf;
    /// <summary>
    /// Days back from today: 0 is today, 1 yesterday. A new channel resets it to 0.
    /// </summary>
    private int _day;
    /// <summary>
    /// Key of what `_host` now shows: "error", "skeleton", "empty" or "layout".
    /// </summary>
    private object? _hostKey;
    /// <summary>
    /// Set by each `Select` call and consumed by the next programme list built, which then takes
    /// focus on its first row.
    /// </summary>
    private bool _focusProgramsWhenLoaded;

    /**
     * Разметка живёт на экране и не пересоздаётся: хоп и правая колонка снимают своих
     * детей и вешают одни и те же экземпляры.
     */
    private readonly Grid _channelHost = new(), _right = new(), _host = new();
    /// <summary>
    /// Days strip in an Auto row above the programmes.
    /// </summary>
    private readonly Grid _rightColumn = Dsl.Grid(null, "Auto,*");
    private readonly Grid _daysHost = new(), _programsHost = new();
    private readonly UiJob _programsJob = new("Catchup");

    private IReadOnlyList<CategoryItem> _categories = [];
    /// <summary>
    /// Id of the first category row, which lists every channel.
    /// </summary>
    private string _category = "__all";
    private IReadOnlyList<Channel> _list = [];
    /// <summary>
    /// Starts as Loading so the skeleton stays until the loader reports.
    /// </summary>
    private SectionLoad _loadState = new SectionLoad.Loading();

    /** Первый фокус ещё не выставлен; любое нажатие клавиши его отменяет. */
    private bool _initialFocusPending = true;

    public CatchupScreen()
    {
        _load = new SectionLoader(Services.Catalog, CatalogSection.Live);

        // A row's selected look comes from comparing `item.Id` with `_category` at build time.
        _categoryList = new FocusList<CategoryItem>(
            ListKind.Vertical,
            (_, item) => LiveScreen.ChannelCategoryRow(item, item.Id == _category, () => OnCategoryClick(item)),
            4, 160, 280, Dsl.Pad(4, 6));
        // Registered with handledEventsToo but returns on handled keys. Right moves to the
        // remembered channel row and stays unhandled when there is no channel list.
        _categoryList.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, e) =>
        {
            if (e.Key != V.Right || e.Handled) return;
            e.Handled = _channels?.FocusRemembered() == true;
        }), true);

        var layout = Dsl.Grid("210,300,*", null);
        layout.ColumnSpacing = 16;
        layout.Margin = new Thickness(Theme.Dimens.ScreenPaddingH, 0, Theme.Dimens.ScreenPaddingH, 16);
        Dsl.Add(layout, Dsl.At(CategoryColumn(), 0, 0), Dsl.At(_channelHost, 0, 1), Dsl.At(_right, 0, 2));
        // Column widths follow the layout's own width, not the window's.
        layout.SizeChanged += (_, e) => Resize(layout, e.NewSize.Width);

        _rightColumn.RowSpacing = 8;
        Dsl.Add(_rightColumn, Dsl.At(_daysHost, 0, 0), Dsl.At(_programsHost, 1, 0));

        _host.Children.Add(States.ListSkeleton(8, 64));
        Children.Add(new SectionScaffold(Section.Catchup, Go.Section, _host));
        // Any key press, even one a child handled, cancels the pending first focus, so a later
        // render won't move focus the user already moved.
        AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, _) => _initialFocusPending = false), true);

        // CombineLatest emits only after all four sources have produced a value; until then
        // `_catalog` stays null and the skeleton or error is shown. Only the Live parts of the
        // parental data are used.
        Watch(Observable.CombineLatest(
                Services.Catalog.ArchiveChannels(), Services.Catalog.Categories(ContentType.Live),
                Services.Parental.Categories, Services.Parental.Hidden,
                (a, c, n, h) => CatchupChannels.Of(a, c, n.Live, h.Live)),
            catalog => { _catalog = catalog; Render(layout); });
        Watch(_load.State, state => { _loadState = state; Render(layout); });
        Watch(Services.Session.RefreshEvents, _ => _load.Load(true));
        // Moving focus down the channel list selects each row in turn; Throttle loads programmes
        // only for the channel focus rests on for 250 ms.
        Watch(_selected.Where(c => c != null)!.Throttle(TimeSpan.FromMilliseconds(250)), _ => LoadPrograms());
    }

    /** Хоп показывает либо состояние, либо раскладку; повторное такое же состояние не перестраивается. */
    private void SetHost(object key, Func<FrameworkElement> build)
    {
        // Keys are strings, so rendering the same state again does not rebuild or reset focus.
        if (Equals(key, _hostKey)) return;
        _hostKey = key;
        _host.Children.Clear();
        _host.Children.Add(build());
    }

    private static void Resize(Grid layout, double width)
    {
        var c = layout.ColumnDefinitions;
        // For example, width 1000 gives columns of 210 and 260; width 800 gives 170 and 220.
        c[0].Width = new GridLength(width >= 1200 ? 240 : width >= 900 ? 210 : 170);
        c[1].Width = new GridLength(width >= 1200 ? 300 : width >= 900 ? 260 : 220);
    }

    /** На современной теме список категорий стоит в своей панели с рамкой. */
    private FrameworkElement CategoryColumn()
    {
        if (Theme.Style != UiStyle.Modern) return _categoryList;
        var p = Theme.Colors;
        return new Border
        {
            Background = Theme.Brush(p.MenuPanel),
            BorderBrush = Theme.Brush(p.Border),
            BorderThickness = new Thickness(1),
            Child = _categoryList,
        };
    }

    private void Render(Grid layout)
    {
        // Content is built before first focus is placed, because focus depends on the `_hostKey`
        // set here.
        RenderContent(layout);
        FocusInitialContent();
    }

    private void RenderContent(Grid layout)
    {
        var catalog = _catalog;
        // The error is shown only when there is nothing to display. A failed refresh with a
        // non-empty catalog keeps the layout.
        if (_loadState is SectionLoad.Failed failed && (catalog == null || catalog.IsEmpty))
        {
            SetHost("error", () => States.Error(failed.Error, () => _load.Load(true)));
            return;
        }
        // A null catalog with no failure, or an empty one still loading, shows the skeleton.
        if (catalog == null || (_loadState is SectionLoad.Loading && catalog.IsEmpty))
        {
            SetHost("skeleton", () => Dsl.Margin(States.ListSkeleton(8, 64), Theme.Dimens.ScreenPaddingH, 0));
            return;
        }
        if (catalog.IsEmpty)
        {
            SetHost("empty", () => States.Empty(Dsl.S("empty_title"), Dsl.S("catchup_no_channels"), "\uE81C"));
            return;
        }

        // The same layout instance is returned each time, so its columns survive state changes.
        SetHost("layout", () => layout);
        // The current category is kept only while it is still listed and not locked. Otherwise the
        // view falls back to all channels.
        if (_category != "__all" && !catalog.Categories.Any(c => c.Id == _category && !c.Locked))
            _category = "__all";

        RenderCategories(catalog);
        RenderChannels(catalog.In(_category));

        /** Канал ещё не выбран – справа подсказка выбрать его. */
        if (_selected.Value == null) RenderRight();
    }

    /** Список категорий перерисовывается, только если он изменился: перерисовка сбрасывает фокус. */
    private void RenderCategories(CatchupChannels catalog)
    {
        // The first row counts every catalog channel and is never locked.
        var items = new List<CategoryItem>
        {
            new("__all", "", catalog.Channels.Count, false, true),
        };
        items.AddRange(catalog.Categories.Select(c => new CategoryItem(c.Id, c.Name, c.ItemCount, c.Locked)));
        // Skips the redraw when the category and every item compare equal.
        if (_categoriesDrawnFor == _category && _categories.SequenceEqual(items)) return;

        /** Замена Items сбрасывает фокус: позицию запоминают, пока фокус ещё в списке */
        int? remembered = FocusIn(_categoryList) ? _categoryList.LastFocusedIndex : null;
        _categories = items;
        _categoriesDrawnFor = _category;
        _categoryList.Items = items;
        // Keeps the focused index if focus was inside. Otherwise it remembers the current
        // category's row, or row 0 when that id is missing.
        _categoryList.Remember(remembered ?? Math.Max(0, IndexOfCategory(_category)));
        // Refocus is queued on the dispatcher and clamped to the new length: focus at index 7 in a
        // new list of 5 goes to index 4.
        if (remembered is { } index)
            DispatcherQueue.TryEnqueue(() =>
                _categoryList.FocusIndex(Math.Min(index, items.Count - 1), FocusState.Programmatic));
    }

    /// <summary>
    /// Returns -1 when absent; callers clamp it with `Math.Max(0, …)`.
    /// </summary>
    private int IndexOfCategory(string id)
    {
        for (var i = 0; i < _categories.Count; i++)
            if (_categories[i].Id == id) return i;
        return -1;
    }

    /**
     * Список каналов по той же схеме, что и категории: своя колонка, фиксированная ширина,
     * и ввод с пульта не теряется: перерисовка не переставляет фокус.
     */
    private void RenderChannels(IReadOnlyList<Channel> list)
    {
        if (list.Count == 0)
        {
            /** Пустое состояние уже показано – ставить его заново незачем */
            if (_channels == null && _channelHost.Children.Count > 0) return;

            // Clearing `_channelsOf` makes the next non-empty list rebuild.
            _list = list;
            _channels = null;
            _channelsOf = null;
            _channelHost.Children.Clear();
            _channelHost.Children.Add(States.Empty(Dsl.S("empty_title"), Dsl.S("empty_category"), "\uE81C"));
            return;
        }

        // The list is reused only for the same category, and returns early when its channels
        // compare equal too.
        var rebuild = _channels == null || _channelsOf != _category;
        if (!rebuild && _list.SequenceEqual(list)) return;

        /** Перерисовка не переставляет фокус: позиция запоминается, пока фокус ещё в списке */
        int? remembered = !rebuild && FocusIn(_channels!) ? _channels!.LastFocusedIndex : null;

        if (rebuild)
        {
            _channels = ChannelList();
            _channelsOf = _category;
            _channelHost.Children.Clear();
            _channelHost.Children.Add(_channels);
        }

        var channels = _channels!;
        _list = list;
        channels.Items = list;

        var selected = _selected.Value;
        // If the selected channel is not in this category, the position is -1 and row 0 is
        // remembered instead.
        var position = selected != null ? IndexOf(list, selected.StreamId) : -1;
        channels.Remember(remembered ?? Math.Max(0, position));
        if (remembered != null)
            DispatcherQueue.TryEnqueue(() => channels.FocusIndex(Math.Min(remembered.Value, list.Count - 1), FocusState.Programmatic));
    }

    /** Колонка каналов с архивом: клик и фокус выбирают канал. */
    private FocusList<Channel> ChannelList()
    {
        var list = new FocusList<Channel>(
            ListKind.Vertical,
            (_, c) => ChannelRow(c),
            6, 160, 280, Dsl.Pad(4, 6));
        // Focus alone selects a channel, which redraws the right column at once; programmes load
        // after the throttle.
        list.FocusedIndexChanged += i =>
        {
            // Guards against indexes from a list whose Items were just replaced.
            if (i >= 0 && i < list.Items.Count) Select(list.Items[i]);
        };
        /** От каналов вправо фокус уходит в программы канала, а если их нет – в дни */
        list.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, e) =>
        {
            if (e.Key != V.Right || e.Handled) return;
            // Programmes are tried first, then days. If neither can take focus, the key stays
            // unhandled.
            e.Handled = _programs?.FocusRemembered() == true || _days?.FocusRemembered() == true;
        }), true);
        return list;
    }

    private static int IndexOf(IReadOnlyList<Channel> list, long id)
    {
        for (var i = 0; i < list.Count; i++)
            if (list[i].StreamId == id) return i;
        return -1;
    }

    /** Закрытая категория открывается только после ввода PIN-кода. */
    private void OnCategoryClick(CategoryItem item)
    {
        if (item.Locked)
        {
            // The category opens only through the callback, after the PIN is accepted.
            VodCards.AskPin(() => OpenCategory(item.Id));
            return;
        }
        OpenCategory(item.Id);
    }

    private void OpenCategory(string id)
    {
        var catalog = _catalog;
        if (catalog == null) return;
        // Clicking the current category only moves focus; nothing is redrawn.
        if (_category != id)
        {
            // `ParkFocus` runs before the lists are replaced, and `FocusChannels` later calls
            // `ReleaseFocusAnchor` once the new focus is set.
            ParkFocus(_categoryList);
            _category = id;
            RenderCategories(catalog);
            RenderChannels(catalog.In(id));
        }
        FocusChannels();
    }

    /** Канал – сначала на него, его архив вслед за фокусом подгрузится в правую колонку. */
    private void FocusChannels()
    {
        // With no channel list, as in an empty category, focus goes back to the category's own
        // row.
        if (_channels is { } channels)
        {
            WhenLoaded(channels, () =>
            {
                channels.FocusRemembered();
                ReleaseFocusAnchor();
            });
            return;
        }

        var index = Math.Max(0, IndexOfCategory(_category));
        WhenLoaded(_categoryList, () =>
        {
            _categoryList.FocusIndex(index, FocusState.Programmatic);
            ReleaseFocusAnchor();
        });
    }

    /**
     * Первый фокус ставится один раз: любое нажатие клавиши его отменяет.
     * Пока идёт загрузка, фокус ждёт смены хопа.
     */
    private void FocusInitialContent()
    {
        // Before the screen is loaded nothing happens; `FocusInitial` runs this again when the
        // screen opens.
        if (!_initialFocusPending || !IsLoaded) return;
        if (_hostKey is not string host) return;

        switch (host)
        {
            case "layout":
            {
                if (_channels is { } channels)
                {
                    WhenLoaded(channels, () =>
                    {
                        // Checked again when the queued action runs, because a key press or a
                        // rebuild may come first. The flag clears only when focus really lands, so
                        // the next render retries.
                        if (_initialFocusPending && _channels == channels && channels.FocusRemembered())
                            _initialFocusPending = false;
                    });
                    return;
                }

                var index = Math.Max(0, IndexOfCategory(_category));
                WhenLoaded(_categoryList, () =>
                {
                    if (_initialFocusPending && _categoryList.FocusIndex(index, FocusState.Programmatic))
                        _initialFocusPending = false;
                });
                return;
            }
            // These states have no lists, so the base screen picks the focus target.
            case "error" or "empty":
            {
                _initialFocusPending = false;
                base.FocusInitial();
                return;
            }
            default:
                return; /** Загрузка идёт – фокус приходит, когда хоп сменится */
        }
    }

    /** Если элемент уже в дереве, Loaded не придёт – действие ставится в очередь сразу. */
    private void WhenLoaded(FrameworkElement element, Action action)
    {
        // The action is queued on the dispatcher in both cases, so it runs after the current
        // layout pass.
        if (element.IsLoaded) DispatcherQueue.TryEnqueue(() => action());
        else element.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() => action());
    }

    /// <summary>
    /// False when the screen has no XamlRoot or nothing has focus.
    /// </summary>
    private bool FocusIn(DependencyObject element) =>
        XamlRoot is { } root && FocusManager.GetFocusedElement(root) is DependencyObject focused && Dsl.IsDescendantOf(focused, element);

    /** Ряд канала: логотип, название и глубина архива в днях. */
    private FrameworkElement ChannelRow(Channel channel)
    {
        var c = Theme.Colors;
        // Only the first look; later changes come through `PaintSelected`.
        var selected = channel.StreamId == _selected.Value?.StreamId;
        var name = Dsl.Text(channel.Name, TextKind.TitleSmall, null, 1);
        // The day count is passed both as the plural selector and as the value.
        var days = Dsl.Text(Dsl.P("catchup_days", channel.ArchiveDays, channel.ArchiveDays), TextKind.LabelSmall, c.Muted, 1);

        var content = Dsl.Grid("Auto,*", null);
        content.ColumnSpacing = 10;
        content.Margin = Dsl.Pad(10, 0);
        Dsl.Add(content,
            Dsl.At(Dsl.Center(Media.ChannelLogo(channel.Logo, channel.Name, 40)), 0, 0),
            Dsl.At(Dsl.Align(Dsl.VStack(0, name, days), HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 1));

        var row = new TvSurface
        {
            Click = () => Select(channel, focusPrograms: true),
            Height = 60,
            FocusedScale = 1.02f,
            Radius = Theme.Dimens.Radius,
            Content = content,
        };
        // The idle brushes are kept so that deselecting restores the row's own colours.
        var idleName = name.Foreground;
        var idleDays = days.Foreground;
        row.SelectedChanged += on =>
        {
            name.Foreground = on ? Theme.Brush(c.SelectionText) : idleName;
            days.Foreground = on ? Theme.Brush(Palette.WithAlpha(c.SelectionText, 0.8f)) : idleDays;
        };
        row.SetSelected(selected);
        AutomationProperties.SetName(row, channel.Name);
        return row;
    }

    /**
     * Выбор канала: повторный клик по выбранному переводит фокус в его программы,
     * новый канал перерисовывает правую колонку.
     */
    private void Select(Channel channel, bool focusPrograms = false)
    {
        // Overwritten on every call. A focus-driven selection after a click cancels the request to
        // focus programmes.
        _focusProgramsWhenLoaded = focusPrograms;

        // The same channel does not reload. A click just moves focus into programmes that are
        // already shown.
        if (channel.StreamId == _selected.Value?.StreamId)
        {
            if (focusPrograms) _programs?.FocusRemembered();
            return;
        }
        var previous = _selected.Value;
        _selected.Value = channel;
        _day = 0;
        /** Выделение переходит с прежнего ряда на новый */
        if (_channels is { } channels)
        {
            // Only the previous row and the new row are restyled; the list is not rebuilt.
            PaintSelected(channels, previous, false);
            PaintSelected(channels, channel, true);
        }
        RenderRight();
    }

    private void PaintSelected(FocusList<Channel> channels, Channel? channel, bool selected)
    {
        // A row is restyled only if the element at the channel's index in `_list` is a
        // `TvSurface`.
        if (channel != null && channels.ElementAt(IndexOf(_list, channel.StreamId)) is TvSurface row)
            row.SetSelected(selected);
    }

    private void RenderRight()
    {
        // Cleared first so key handlers stop routing to the previous channel's lists.
        _days = null;
        _programs = null;

        var channel = _selected.Value;
        if (channel == null)
        {
            _right.Children.Clear();
            _right.Children.Add(States.Empty(Dsl.S("catchup_select_channel"), null, "\uE81C"));
            return;
        }

        /** Дни – от сегодня до глубины архива, но не больше двух недель */
        var offsets = Enumerable.Range(0, Math.Clamp(channel.ArchiveDays, 1, 14) + 1).ToList();
        // Times are in milliseconds; offset 2 shows the date of today's midnight minus 172800000.
        var today = Days.StartOfDay(Clock.Now);
        /**
         * Дни идут слева направо от сегодняшнего; выбранный запоминается в списке,
         * чтобы фокус после перерисовки вставал на него.
         */
        var days = new FocusList<int>(
            ListKind.Horizontal,
            (_, offset) => Buttons.Chip(
                offset switch
                {
                    0 => Dsl.S("today"),
                    1 => Dsl.S("yesterday"),
                    _ => Format.Date(today - offset * Days.Day),
                },
                offset == _day, () => SelectDay(offset)),
            8, 160, 280, Dsl.Pad(4, 6))
        {
            Items = offsets,
        };
        // Offsets start at 0, so the day offset is also its index in the strip.
        days.Remember(_day);
        days.Height = 64;
        /** Вниз – к программам, влево с первого дня – обратно к выбранному каналу */
        days.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, e) =>
        {
            if (e.Handled) return;
            if (e.Key == V.Down) e.Handled = _programs?.FocusRemembered() == true;
            else if (e.Key == V.Left && days.LastFocusedIndex == 0) e.Handled = FocusSelectedChannel();
        }), true);
        _days = days;

        /** День меняется на том же канале – разметка и колонки остаются, перестраивается только содержимое */
        if (!_right.Children.Contains(_rightColumn))
        {
            _right.Children.Clear();
            _right.Children.Add(_rightColumn);
        }
        _daysHost.Children.Clear();
        _daysHost.Children.Add(days);
        _programsHost.Children.Clear();
        // Programmes show a skeleton until `LoadPrograms` replaces it.
        _programsHost.Children.Add(States.ListSkeleton(7, 58));
    }

    /** Назад из правой группы – туда, с чего в неё вошли: в выбранный канал. */
    private bool FocusSelectedChannel()
    {
        if (_channels is not { } channels || _selected.Value is not { } channel) return false;
        var index = IndexOf(_list, channel.StreamId);
        // False when the selected channel is not in the shown category, so the key stays
        // unhandled.
        return index >= 0 && channels.FocusIndex(index, FocusState.Programmatic);
    }

    private void SelectDay(int offset)
    {
        // The chosen day again does nothing and keeps the current guide.
        if (_day == offset) return;
        _day = offset;
        /** Перерисовка проходит синхронно: после неё старой ленты дней в дереве уже нет, и запомненный индекс отдаётся после вставки новой */
        var focusedDay = _days?.LastFocusedIndex ?? offset;
        RenderRight();
        if (_days is { } days) days.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() => days.FocusIndex(focusedDay, FocusState.Programmatic));
        // `_selected` is unchanged, so the throttled subscription won't fire; the load is started
        // here instead.
        LoadPrograms();
    }

    private void LoadPrograms()
    {
        var channel = _selected.Value;
        if (channel == null) return;
        // Captured so the stale check after the await compares against the day asked for.
        var day = _day;
        _programsJob.Launch(async ct =>
        {
            /** День архива – от полуночи до полуночи, но не дальше текущего момента */
            var from = Days.StartOfDay(Clock.Now) - day * Days.Day;
            var to = Clock.Now;
            var outcome = await Services.Epg.Programs(channel, from, Math.Min(from + Days.Day, to), ct);
            // Stops here if the job was cancelled during the fetch.
            ct.ThrowIfCancellationRequested();

            /** Перейти могли, пока список летел: приходящих устаревших передач ставить нельзя */
            if (_selected.Value?.StreamId != channel.StreamId || _day != day) return;

            // The skeleton or earlier list is replaced only after the stale check passes.
            _programsHost.Children.Clear();
            _programs = null;
            if (outcome.ErrorOrNull != null || outcome.ValueOrDefault is not { } all)
            {
                _programsHost.Children.Add(States.Empty(Dsl.S("empty_epg")));
                return;
            }

            /** Совпадения по началу быть не должно, но провайдер иногда шлёт передачу дважды – каждую ставим один раз. */
            var programs = all.Where(p => p.Start < to).DistinctBy(p => p.Start).OrderByDescending(p => p.Start).ToList();
            if (programs.Count == 0)
            {
                _programsHost.Children.Add(States.Empty(Dsl.S("empty_epg")));
                return;
            }

            var list = new FocusList<EpgProgram>(
                ListKind.Vertical,
                (_, p) => ProgramRow(channel, p),
                6, 160, 280, Dsl.Pad(4, 4))
            {
                Items = programs,
            };
            /** С передачи влево – к выбранному каналу, вверх с первой передачи – к дням */
            list.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, e) =>
            {
                if (e.Handled) return;
                // Left always returns to the channel row; Up leaves only from the first programme.
                if (e.Key == V.Left) e.Handled = FocusSelectedChannel();
                else if (e.Key == V.Up && list.LastFocusedIndex == 0)
                    e.Handled = _days?.FocusRemembered() == true;
            }), true);
            _programs = list;
            _programsHost.Children.Add(list);
            if (_focusProgramsWhenLoaded)
            {
                _focusProgramsWhenLoaded = false;
                // Focus goes to row 0, the newest programme.
                list.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() => list.FocusIndex(0, FocusState.Programmatic));
            }
        });
    }

    /** В архиве только завершённые передачи в пределах глубины архива канала. */
    private static bool IsInArchive(Channel channel, EpgProgram program)
    {
        var now = Clock.Now;
        // ArchiveDays is at least 1 here. With 3 days, a programme that started 3 days and one
        // hour ago is listed under its day but marked unavailable.
        return program.End <= now && program.Start >= now - Math.Max(1, channel.ArchiveDays) * Days.Day;
    }

    /** Ряд передачи: время, название, описание при фокусе и значок воспроизведения либо пометка о недоступности. */
    private static FrameworkElement ProgramRow(Channel channel, EpgProgram program)
    {
        var c = Theme.Colors;
        var available = IsInArchive(channel, program);
        // A blank description adds no text; otherwise the text stays hidden until the row gets
        // focus.
        var description = string.IsNullOrWhiteSpace(program.Description)
            ? null
            : Dsl.Visible(Dsl.Text(program.Description, TextKind.BodySmall, c.Muted, 2), false);

        var text = Dsl.VStack(0, Dsl.Text(program.Title, TextKind.TitleSmall, available ? c.Foreground : c.Subtle, 1), description);
        text.VerticalAlignment = VerticalAlignment.Center;
        var content = Dsl.Grid("118,*,Auto", null);
        content.ColumnSpacing = 14;
        content.Margin = Dsl.Pad(14, 10);
        Dsl.Add(content,
            Dsl.At(Dsl.Align(Dsl.Text($"{Format.Time(program.Start)} – {Format.Time(program.End)}", TextKind.LabelLarge, c.Muted, 1), HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 0),
            Dsl.At(text, 0, 1),
            Dsl.At(Dsl.Center(available ? (FrameworkElement)Dsl.Icon("\uE768", 20, c.Primary) : Buttons.Pill(Dsl.S("catchup_not_available"), c.Subtle)), 0, 2));

        var row = new TvSurface
        {
            Click = () => { if (available) Go.Play(new PlayerRequest("catchup", channel.StreamId, null, null, program.Start, program.End, program.Title)); },
            FocusedScale = 1.01f,
            Glow = false,
            Radius = Theme.Dimens.Radius,
            MinHeight = 58,
            Content = content,
        };
        if (description != null)
            row.VisualFocusChanged += focused => description.Visibility = focused.ToVisibility();
        AutomationProperties.SetName(row, program.Title);
        return row;
    }

    /** При каждом открытии экрана первый фокус ставится заново. */
    public override void FocusInitial()
    {
        // Re-armed on each opening, so the first focus is placed again after earlier key presses.
        _initialFocusPending = true;
        FocusInitialContent();
    }
}
