using LibVLCSharp.Shared;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.System;
using PelnoFen.App.Ui.Controls;
using PelnoFen.App.Ui.Player;
using PelnoFen.Core;
using PelnoFen.Core.Common;
using PelnoFen.Core.Data;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Epg;
using PelnoFen.Core.Settings;
using Media = PelnoFen.App.Ui.Controls.Media;

namespace PelnoFen.App.Ui.Screens;

/// <summary>
/// Live TV: categories on the left, channels in the middle, channel details on the right. The user
/// navigates the categories with arrows: the detail card previews the channel being watched, and a
/// second press on the same channel switches to full screen.
/// </summary>
public sealed partial class LiveScreen : Screen
{
    // ---- State ------------------------------------------------------------

    private const string LogTag = "Live";

    private readonly SectionLoader _load;
    private readonly LivePreviewController _preview;

    private readonly MutableState<string?> _selected = new();
    private readonly MutableState<Channel?> _focused = new();
    private readonly FocusList<CategoryItem>? _categoryList;
    private readonly Grid _categoryHost = new();
    private readonly Grid _channelHost = new();
    private readonly MagCategoryHeader _magHeader;

    private readonly ChannelInfoPanel _info;
    private readonly Grid _layout;

    private IReadOnlyList<CategoryItem> _categories = [];
    private ValueSet<long> _favoriteIds = ValueSet<long>.Empty;
    private SectionLoad _loadState = new SectionLoad.Loading();

    private FocusList<Channel>? _channelList;
    private string? _listCategory;
    private LiveChannels? _channels;
    private readonly Dictionary<long, ChannelRow> _rows = new();
    private long? _restoreId;
    private bool _initialFocusPending = true;
    private string? _focusListOf;
    private object? _channelKey;
    private readonly bool _mag = Theme.Style == UiStyle.Mag;

    // ---- Lifecycle -------------------------------------------------------

    public LiveScreen()
    {
        var services = Services;
        _load = new SectionLoader(services.Catalog, CatalogSection.Live);
        _preview = new LivePreviewController(services, PlayerHost.Current!.Engine);
        _info = new ChannelInfoPanel(OpenFromPreview);

        var d = Theme.Dimens;
        if (_mag)
        {
            _magHeader = new MagCategoryHeader(SwitchCategory, PickCategory);
            // Mag: a single column of channels (the MAG portal layout) with the details on the right.
            _layout = Dsl.Grid("*,600");
            _layout.ColumnSpacing = 16;
            var left = Dsl.Grid(rows: "Auto,*");
            Dsl.Add(left, Dsl.At(_magHeader, 0), Dsl.At(_channelHost, 1));
            Dsl.Add(_layout, Dsl.At(left, 0), Dsl.At(_info, 0, 1));
        }
        else
        {
            _categoryList = new FocusList<CategoryItem>(
                ListKind.Vertical,
                (_, item) => CategoryRow(item),
                spacing: 4, itemWidth: 160, itemHeight: 280,
                padding: Dsl.Pad(4, 6));
            _categoryHost.Children.Add(_categoryList);

            _layout = Dsl.Grid("210,*,460");
            _layout.ColumnSpacing = 16;
            Dsl.Add(_layout, Dsl.At(_categoryHost, 0), Dsl.At(_channelHost, 0, 1), Dsl.At(_info, 0, 2));
        }
        _layout.Margin = new Thickness(d.ScreenPaddingH, 0, d.ScreenPaddingH, 16);
        _layout.SizeChanged += (_, e) => Resize(e.NewSize.Width);
        // Any key from the keyboard or TV remote means the user now steers the focus.
        _layout.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, _) =>
        {
            _initialFocusPending = false;
            _focusListOf = null;
        }), handledEventsToo: true);

        Children.Add(new SectionScaffold(Section.Live, Go.Section, _layout, magHints:
        [
            new MagHint(MagKey.Ok, Dsl.S("mag_hint_play")),
            new MagHint(MagKey.Arrows, Dsl.S("mag_hint_category")),
            new MagHint(MagKey.Menu, Dsl.S("mag_hint_favorite")),
            new MagHint(MagKey.Back, Dsl.S("mag_hint_back")),
        ]));

        Launch(async () =>
        {
            var saved = services.Prefs.Current.LastLiveCategoryId ?? "__all";
            var locked = await services.Parental.AwaitCategories();
            _selected.Value = locked.Live.Contains(saved) ? "__all" : saved;
        });

        var lockedIds = services.Parental.Categories
             .Select(c => c.Live)
             .DistinctUntilChanged();

        var favoritesFlow = services.Favorites.ObserveIds(ContentType.Live);

        Watch(services.Catalog.Categories(ContentType.Live)
                .CombineLatest(
                    lockedIds,
                    favoritesFlow,
                    services.Parental.Items,
                    services.Parental.Hidden,
                    (cats, locked, favIds, lockedItems, hidden) =>
                    {
                        // "All" excludes locked categories (hearted content inside them stays visible in Favorites)
                        var all = cats.Where(c => !locked.Contains(c.Id)).Sum(c => c.ItemCount);
                        var list = new List<CategoryItem>
                        {
                            new("__all", "", all, false, true),
                            new("__fav", "", favIds.Count(id => !lockedItems.IsLocked(ContentType.Live, id)), false, true),
                        };
                        // Hidden categories are left out
                        list.AddRange(cats.Where(c => !hidden.Live.Contains(c.Id))
                                          .Select(c => new CategoryItem(c.Id, c.Name, c.ItemCount, locked.Contains(c.Id), false)));
                        return list;
                    }),
            OnCategories);

        Watch(favoritesFlow, ids =>
        {
            _favoriteIds = ids;
            foreach (var (id, row) in _rows) row.SetFavorite(ids.Contains(id));
        });

        Watch(lockedIds, locked =>
        {
            if (_selected.Value is { } selected && locked.Contains(selected)) _selected.Value = "__all";
        });

        // Channels of the selected category, reloaded whenever the selection changes.
        Watch(_selected.Where(id => id != null)
            .Select(id => id!)
            .DistinctUntilChanged()
            .SelectLatest(id => ChannelsOf(id, lockedIds)
                .Select(list => new LiveChannels(id, list))),
            OnChannels);

        // When the user returns from playback, focus lands on the channel that was playing
        Watch(services.Prefs.Flow.Select(p => p.LastLiveChannelId > 0 ? (long?)p.LastLiveChannelId : null)
            .DistinctUntilChanged(),
            id => _restoreId = id);

        Watch(_load.State, state =>
        {
            _loadState = state;
            RenderChannels();
        });
        Watch(services.Session.RefreshEvents, _ => _load.Load(force: true));

        // EPG of the highlighted channel, debounced so the guide is not fetched while scrolling
        Watch(_focused
            .Throttle(TimeSpan.FromMilliseconds(250))
            .SelectLatestAsync(async (channel, ct) => (channel, epg: channel is null
                ? []
                : await services.Epg.NowNext(channel, ct: ct))),
            v =>
            {
                if (_focused.Value?.StreamId == v.channel?.StreamId) _info.SetEpg(v.channel, v.epg);
            });

        Watch(_focused, channel =>
        {
            if (channel?.StreamId != _info.ChannelId) _info.SetEpg(channel, []);
            // A different channel became the one in focus: refresh the hint over the preview
            UpdatePreviewOverlay();
        });

        Watch(_preview.State, preview =>
        {
            _info.SetPreview(_preview.Enabled ? preview : null, _focused.Value);
            foreach (var (id, row) in _rows) row.SetPreview(preview.ChannelId == id);
            UpdatePreviewOverlay();
        });

        Watch(services.Prefs.Flow.Select(p => p.LivePreview).DistinctUntilChanged(), _ =>
        {
            if (!_preview.Enabled) _preview.Stop();
            _info.SetPreview(_preview.Enabled ? _preview.State.Value : null, _focused.Value);
        });
    }

    /// <summary>
    /// Channels of the selected category; the "favorites" category is made from the hearted items.
    /// Locked favorites are left out, and "All" skips channels of locked categories.
    /// </summary>
    private IObservable<IReadOnlyList<Channel>> ChannelsOf(string id, IObservable<ValueSet<string>> lockedIds)
    {
        var services = Services;
        if (id == "__fav")
        {
            return services.Favorites.Observe(ContentType.Live)
                .CombineLatest(services.Parental.Items,
                    (favs, locked) => favs.Where(f => !locked.IsLocked(ContentType.Live, f.ItemId)).ToList())
                .SelectLatestAsync(async (favs, _) =>
                {
                    // One query for all hearted channels instead of one per channel
                    var byId = new Dictionary<long, Channel>();
                    foreach (var channel in await services.Catalog.Channels(favs.Select(f => f.ItemId)))
                        byId.TryAdd(channel.StreamId, channel);
                    return (IReadOnlyList<Channel>)
                        favs.Select(f => byId.GetValueOrDefault(f.ItemId)).OfType<Channel>().ToList();
                });
        }

        if (id == "__all")
        {
            return services.Catalog.LiveChannels()
                .CombineLatest(lockedIds,
                    (list, locked) => locked.IsEmpty
                        ? list
                        : (IReadOnlyList<Channel>)list.Where(c => c.CategoryId == null || !locked.Contains(c.CategoryId)).ToList());
        }

        return services.Catalog.LiveChannels(id);
    }

    protected override void OnShown()
    {
        _preview.SetVisible(true);
        PlayerHost.Current?.AttachPreview(_preview, _info.Slot, Theme.Dimens.RadiusSmall);
        UpdatePreviewOverlay();
        _initialFocusPending = true;
        FocusInitialChannel();
    }

    protected override void OnHidden()
    {
        _preview.SetVisible(false);
        PlayerHost.Current?.DetachPreview(_preview);
    }

    public override void FocusInitial() => FocusInitialChannel();

    /// <summary>Reselecting Live keeps this screen as it is.</summary>
    public override bool KeepOnReselect => true;

    public override bool OnPlayerClosed()
    {
        _initialFocusPending = true;
        FocusInitialChannel();
        return _channelList is not null;
    }

    private void Resize(double width)
    {
        // Channel detail card: it shrinks on a small screen without ever going under 280 px.
        // MAG clamps it between 320 and 760 px.
        var info = _mag ? Math.Clamp(width * 0.45, 320, 760) : Math.Clamp(width * 0.34, 280, 640);
        var cols = _layout.ColumnDefinitions;
        cols[^1].Width = new GridLength(info);
        // Category column: 240 px from a width of 1100 px, 210 px below that
        if (!_mag) cols[0].Width = new GridLength(width >= 1100 ? 240 : 210);
    }

    // ---- Categories -------------------------------------------------------

    private void OnCategories(IReadOnlyList<CategoryItem> categories)
    {
        _categories = categories;
        if (_categoryList is not null)
        {
            var previous = FocusedIndex(_categoryList);
            _categoryList.Items = categories;
            // After a PIN change the previous index would point at a different category:
            // fall back to the opened category until the user moves the focus themselves
            _categoryList.Remember(
                previous ?? Math.Max(0, IndexOfCategory(_selected.Value)));
            if (previous is { } index)
                DispatcherQueue.TryEnqueue(() => _categoryList.FocusIndex(Math.Min(index, categories.Count - 1)));
        }

        UpdateMagHeader();
    }

    private int IndexOfCategory(string? id)
    {
        for (var i = 0; i < _categories.Count; i++) if (_categories[i].Id == id) return i;
        return -1;
    }

    /// <summary>
    /// Index of the element focus is on, null when nothing inside the list is focused.
    /// </summary>
    private int? FocusedIndex<T>(FocusList<T> list)
    {
        if (XamlRoot is not null &&
            FocusManager.GetFocusedElement(XamlRoot) is DependencyObject focused &&
            Dsl.IsDescendantOf(focused, list))
            return list.LastFocusedIndex;
        return null;
    }

    private FrameworkElement CategoryRow(CategoryItem item) =>
        ChannelCategoryRow(item, item.Id == _selected.Value, () => OnCategoryClick(item));

    /// <summary>A category row of a channel list; catch-up uses it too.</summary>
    public static FrameworkElement ChannelCategoryRow(CategoryItem item, bool selected, Action onClick)
    {
        var palette = Theme.Colors;
        var classic = Theme.Style == UiStyle.Classic;

        var label = Dsl.Text(item.Label, classic ? TextKind.TitleSmall : TextKind.TitleMedium);
        var heart = item.Id == "__fav" ? Dsl.Icon("\uEB51", 16) : null;
        var trailing = item.Locked ? (UIElement?)Dsl.Icon("\uE72E", 16)
                     : item.Count > 0 ? Dsl.Text(item.Count.ToString(), classic ? TextKind.TitleMedium : TextKind.LabelLarge)
                     : null;

        void Recolor(bool focused)
        {
            var fg = classic ? Buttons.ClassicRowText(selected)
                   : selected ? palette.SelectionText
                   : focused ? palette.Foreground : palette.MenuText;
            label.Foreground = Theme.Brush(fg);
            if (heart is not null) heart.Foreground = Theme.Brush(fg);
            switch (trailing)
            {
                case FontIcon icon: icon.Foreground = Theme.Brush(fg); break;
                case TextBlock text: text.Foreground = Theme.Brush(classic ? fg : Palette.WithAlpha(fg, 0.7f)); break;
            }
        }

        var grid = Dsl.Grid("Auto,*,Auto");
        grid.ColumnSpacing = 8;
        grid.Margin = Dsl.Pad(classic ? 16 : 12, 0);
        if (heart is not null) Dsl.Add(grid, Dsl.At(Dsl.Center(heart), 0));
        Dsl.Add(grid, Dsl.At(Dsl.Align(label, HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 1));
        if (trailing is FrameworkElement element) Dsl.Add(grid, Dsl.At(Dsl.Center(element), 0, 2));

        var row = classic
            ? Buttons.ClassicRow(onClick, grid)
            : new TvSurface
            {
                Click = onClick,
                Height = 46,
                Radius = Theme.Dimens.RadiusSmall,
                Color = Colors.Transparent,
                FocusedScale = 1.02f,
                IdleBorder = false,
                IdleGradient = false,
                Glow = false,
                Content = grid,
            };
        if (classic) row.Height = 50;
        else row.SetSelected(selected);
        row.VisualFocusChanged += Recolor;
        Recolor(false);

        AutomationProperties.SetName(row, item.Label);
        return row;
    }

    private void OnCategoryClick(CategoryItem item)
    {
        if (item.Locked)
        {
            AskPin(item);
            return;
        }

        OpenCategory(item.Id);
    }

    private void OpenCategory(string id)
    {
        _focusListOf = id;

        if (_selected.Value == id)
        {
            FocusChannels();
            return;
        }

        _selected.Value = id;
        if (_categoryList is not null)
        {
            var index = IndexOfCategory(id);
            // The list has to be redrawn: the old FocusList still shows the selected row of the old category
            _categoryList.Items = _categories;
            _categoryList.Remember(Math.Max(0, index));
        }

        UpdateMagHeader();

        // Adult categories are not remembered as the last opened one
        if (Services.Parental.Adult.Value.Live.Contains(id)) return;
        var services = Services;
        AppScope.Launch(_ => services.Prefs.SetLastLive(id, services.Prefs.Current.LastLiveChannelId), LogTag);
    }

    private void AskPin(CategoryItem item)
    {
        var parental = Services.ParentalSession;
        Dialogs.Pin(Dsl.S("parental_enter_pin"), pin =>
        {
            var ok = parental.Unlock(pin);
            if (ok) DispatcherQueue.TryEnqueue(() => OpenCategory(item.Id));
            return Task.FromResult(ok);
        }, null, 4, 8, parental.PinLength.Value);
    }

    /// <summary>MAG: RIGHT/LEFT moves to the next/previous category without a dialog.</summary>
    private void SwitchCategory(int delta)
    {
        if (_categories.Count == 0) return;
        var i = Math.Max(0, IndexOfCategory(_selected.Value));
        var target = _categories[((i + delta) % _categories.Count + _categories.Count) % _categories.Count];
        if (target.Locked) { AskPin(target); return; }
        OpenCategory(target.Id);
    }

    /// <summary>MAG: MENU picks the category from a list, for long category lists.</summary>
    private void PickCategory()
    {
        var items = _categories.Select(c => (c.Id, c.Label)).ToList();
        Dialogs.Options(Dsl.S("mag_hint_category"), items, _selected.Value ?? "", id =>
        {
            var category = _categories.FirstOrDefault(c => c.Id == id);
            if (category is not null) OnCategoryClick(category);
        });
    }

    /// <summary>MAG: category name above the channel list, so the currently opened category is always known.</summary>
    private void UpdateMagHeader()
    {
        if (_magHeader is null) return;
        var category = _categories.FirstOrDefault(c => c.Id == _selected.Value);
        _magHeader.Set(category?.Label ?? "", _channels?.CategoryId == _selected.Value ? _channels?.Channels.Count : null);
    }

    // ---- Channels ---------------------------------------------------------

    private void OnChannels(LiveChannels channels)
    {
        _channels = channels;
        UpdateMagHeader();
        RenderChannels();
    }

    private void RenderChannels()
    {
        var channels = _channels;
        var items = channels?.Channels;

        if (_loadState is SectionLoad.Failed failed)
        {
            SetChannelContent("error", () => States.Error(failed.Error, () => _load.Load(force: true)));
            return;
        }

        if (channels is null || items is null || (_loadState is SectionLoad.Loading && items.Count == 0))
        {
            SetChannelContent("skeleton", () => States.ListSkeleton());
            return;
        }

        if (items.Count == 0)
        {
            var message = channels.CategoryId == "__fav" ? Dsl.S("empty_favorites") : Dsl.S("empty_category");
            SetChannelContent(("empty", channels.CategoryId), () => States.Empty(Dsl.S("empty_title"), message, "\uE7F4"));
            _focusListOf = null;
            // On first show, and always on MAG, focus goes to the category since the list has nothing to focus.
            if (_initialFocusPending || _mag) FocusSelectedCategory();
            return;
        }

        var sameList = _channelList is not null && _listCategory == channels.CategoryId;
        if (!sameList)
        {
            _rows.Clear();
            var list = new FocusList<Channel>(
                ListKind.Vertical,
                (_, channel) => ChannelRowView(channel),
                spacing: 6, itemWidth: 160, itemHeight: 280,
                padding: Dsl.Pad(4, 6));
            list.FocusedIndexChanged += index =>
            {
                if (index >= 0 && index < list.Items.Count) _focused.Value = list.Items[index];
            };
            // MAG: channels sit in one column, so LEFT/RIGHT switches the category instead of landing on the category list
            list.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnChannelListKey), handledEventsToo: true);
            _channelList = list;
            _listCategory = channels.CategoryId;
            _channelKey = null;
            _channelHost.Children.Clear();
            _channelHost.Children.Add(list);
            list.Items = items;
            FocusAfterRender();
            return;
        }

        if (!ReferenceEquals(_channelList!.Items, items))
        {
            var focused = FocusedIndex(_channelList);
            var id = focused is { } at && at < _channelList.Items.Count ? (long?)_channelList.Items[at].StreamId : null;
            _rows.Clear();
            _channelList.Items = items;
            if (id is { } channelId)
            {
                var index = IndexOf(items, channelId);
                DispatcherQueue.TryEnqueue(() =>
                    _channelList?.FocusIndex(Math.Max(0, Math.Min(index < 0 ? focused!.Value : index, items.Count - 1))));
            }
        }
    }

    /// <summary>
    /// Replaces the channel area with a state view. When <paramref name="key"/> is the same as
    /// last time nothing happens, so the same content is not rebuilt.
    /// </summary>
    private void SetChannelContent(object key, Func<FrameworkElement> build)
    {
        if (Equals(key, _channelKey)) return;
        _channelKey = key;
        _channelList = null;
        _listCategory = null;
        _rows.Clear();
        _channelHost.Children.Clear();
        _channelHost.Children.Add(build());
    }

    private static int IndexOf(IReadOnlyList<Channel> list, long id)
    {
        for (var i = 0; i < list.Count; i++)
            if (list[i].StreamId == id) return i;
        return -1;
    }

    /// <summary>
    /// The two ways focus can arrive on a freshly rendered channel list:
    ///  • the user opened this category to move into its channels — go straight to the first channel;
    ///  • the screen just opened and the user has not pressed anything yet — land on the channel that was last played.
    /// </summary>
    private void FocusAfterRender()
    {
        if (_focusListOf is not null && _focusListOf == _listCategory)
        {
            _focusListOf = null;
            FocusChannels(index: 0);
        }
        else if (_initialFocusPending)
        {
            FocusInitialChannel();
        }
    }

    private void FocusChannels(int? index = null)
    {
        if (_channelList is not { } list) return;
        if (list.IsLoaded)
            DispatcherQueue.TryEnqueue(() =>
            {
                if (index is { } i) list.FocusIndex(i);
                else list.FocusRemembered();
            });
        else list.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() =>
        {
            if (index is { } i) list.FocusIndex(i);
            else list.FocusRemembered();
        });
    }

    private void FocusInitialChannel()
    {
        if (_channelList is not { } list || list.Items.Count == 0 || !IsLoaded) return;
        var i = _restoreId is { } id ? IndexOf(list.Items, id) : -1;
        var index = Math.Max(0, i);
        list.Remember(index);
        if (!list.IsLoaded) list.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() =>
        {
            if (_initialFocusPending && list.FocusIndex(index)) _initialFocusPending = false;
        });
        else DispatcherQueue.TryEnqueue(() =>
        {
            if (_initialFocusPending && list.FocusIndex(index)) _initialFocusPending = false;
        });
    }

    private void FocusSelectedCategory()
    {
        if (_magHeader is { } header)
        {
            if (header.Surface.Focus(FocusState.Programmatic)) _initialFocusPending = false;
            return;
        }
        if (_categoryList is null) return;
        var index = Math.Max(0, IndexOfCategory(_selected.Value));
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_categoryList.FocusIndex(index) && _initialFocusPending) _initialFocusPending = false;
        });
    }

    /// <summary>MAG: LEFT and RIGHT on the channel list move the category instead of going to the category list</summary>
    private void OnChannelListKey(object sender, KeyRoutedEventArgs e)
    {
        if (!_mag || e.Handled) return;
        if (e.Key is VirtualKey.Left or VirtualKey.Right)
        {
            e.Handled = true;
            SwitchCategory(e.Key == VirtualKey.Left ? -1 : 1);
        }
    }

    private FrameworkElement ChannelRowView(Channel channel)
    {
        var row = new ChannelRow(channel, _favoriteIds.Contains(channel.StreamId),
            _preview.State.Value.ChannelId == channel.StreamId,
            () => PlayChannel(channel),
            () => ToggleFavorite(channel));
        // Keep the view by stream ID so a preview/state change can update the row it was about
        row.Surface.Loaded += (_, _) => _rows[channel.StreamId] = row;
        row.Surface.Unloaded += (_, _) => { if (_rows.TryGetValue(channel.StreamId, out var r) && r == row) _rows.Remove(channel.StreamId); };
        row.LoadProgram(Services.Epg);
        return row.Surface;
    }

    /// <summary>
    /// Focus → preview; a second OK/Enter press or a repeated click on the same channel → full screen.
    /// The hand-off is handled by <see cref="PlayerHost.OpenFromPreview"/>: when the preview was running,
    /// the player is moved from its miniplayer straight into full screen.
    /// </summary>
    private void PlayChannel(Channel channel)
    {
        _focused.Value = channel;                     // record this channel as the one the user was watching
        if (_preview.OnChannelClick(channel) != ChannelClick.FullScreen) return;

        var inPreview = _preview.IsActive;            // taken before HandOffForFullScreen stops the preview
        var handOff = _preview.HandOffForFullScreen(channel);
        var request = new PlayerRequest("live", channel.StreamId, _selected.Value);
        if (inPreview) PlayerHost.OpenFromPreview(request, handOff);
        else Go.Play(request);                        // no preview running: ordinary navigation
    }

    /// <summary>The detail card is focused and the user presses OK: move to the channel in the preview.</summary>
    private void OpenFromPreview()
    {
        if (_preview.State.Value.Channel is { } channel) PlayChannel(channel);
    }

    private void ToggleFavorite(Channel channel)
    {
        var services = Services;
        var added = !_favoriteIds.Contains(channel.StreamId);
        AppScope.Launch(_ => services.Favorites.Toggle(new Favorite(ContentType.Live, channel.StreamId, channel.Name, channel.Logo, channel.CategoryId)), LogTag);
        Toasts.Show(Dsl.S(added ? "win_favorite_added" : "win_favorite_removed"));
    }

    /// <summary>
    /// Shows that a different channel is in focus over the video while the preview is running.
    /// That is the channel a second press on OK would open in full screen.
    /// </summary>
    private void UpdatePreviewOverlay()
    {
        var preview = _preview.State.Value;
        var focused = _focused.Value;
        if (preview.Channel is not { } active || focused is null || active.StreamId == focused.StreamId || !preview.Showing)
        {
            PlayerHost.Current?.SetPreviewOverlay(null);
            return;
        }

        var chip = Dsl.Box(Dsl.Text(Dsl.S("live_preview_other", active.Name), TextKind.LabelMedium, Colors.White),
            Theme.Black(0.65f), 6, Dsl.Pad(8, 3));
        chip.HorizontalAlignment = HorizontalAlignment.Left;
        chip.VerticalAlignment = VerticalAlignment.Bottom;
        chip.Margin = Dsl.Pad(8);
        PlayerHost.Current?.SetPreviewOverlay(chip);
    }


    private sealed class ChannelRow
    {
        private readonly FontIcon _favorite; private readonly FontIcon _previewIcon;
        private readonly TextBlock _name; private readonly TextBlock _program;
        private readonly Channel _channel;
        private readonly Grid _progressHost = new() { Margin = Dsl.Pad(0, 4, 0, 0), Visibility = Visibility.Collapsed };
        private bool _focused, _inPreview; private CancellationTokenSource? _programLoad;

        public ChannelRow(Channel channel, bool favorite, bool inPreview, Action onClick, Action onLongClick)
        {
            _channel = channel;
            var c = Theme.Colors;
            var classic = Theme.Style == UiStyle.Classic;
            _inPreview = inPreview;

            var num = Dsl.Center(Dsl.Size(
                Dsl.Text(channel.Num > 0 ? channel.Num.ToString() : "", TextKind.LabelLarge, c.Muted),
                34, double.NaN));
            _name = Dsl.Text(channel.Name, TextKind.TitleSmall);
            _program = Dsl.Text("", TextKind.BodySmall, c.Muted);
            _program.Visibility = Visibility.Collapsed;
            var logo = Dsl.Center(Media.ChannelLogo(channel.Logo, channel.Name, 44));

            var body = Dsl.VStack(0, _name, _program, _progressHost);
            body.VerticalAlignment = VerticalAlignment.Center;

            // Marks the channel that is running in the preview.
            _previewIcon = Dsl.Icon("\uE768", 18, c.PrimaryBright);
            _previewIcon.Visibility = inPreview ? Visibility.Visible : Visibility.Collapsed;
            AutomationProperties.SetName(_previewIcon, Dsl.S("live_preview_other", channel.Name));
            // Channels with an archive get a badge
            var archive = channel.HasArchive ? Dsl.Icon("\uE81C", 16, c.Subtle) : null;
            if (archive is not null) ToolTipService.SetToolTip(archive, Dsl.S("live_archive_badge"));
            _favorite = Dsl.Icon("\uEB51", 16, c.PrimaryBright);
            _favorite.Visibility = favorite ? Visibility.Visible : Visibility.Collapsed;
            var end = Dsl.HStack(10, Dsl.Center(_previewIcon), archive is not null ? Dsl.Center(archive) : null, Dsl.Center(_favorite));
            end.VerticalAlignment = VerticalAlignment.Center;

            var grid = Dsl.Grid("Auto,Auto,*,Auto");
            grid.ColumnSpacing = 10;
            grid.Margin = Dsl.Pad(12, 0);
            Dsl.Add(grid, Dsl.At(num, 0), Dsl.At(logo, 0, 1), Dsl.At(body, 0, 2), Dsl.At(end, 0, 3));

            Surface = classic
                ? Buttons.ClassicRow(onClick, grid, onLongClick)
                : new TvSurface
                {
                    Click = onClick,
                    LongClick = onLongClick,
                    FocusedScale = 1.02f,
                    Radius = Theme.Dimens.Radius,
                    Content = grid,
                };
            Surface.Height = 66;
            Surface.VisualFocusChanged += f => { _focused = f; Paint(); };
            Surface.Unloaded += (_, _) => _programLoad?.Cancel();
            AutomationProperties.SetName(Surface, channel.Name);
            Paint();
        }

        public TvSurface Surface { get; }

        public void SetFavorite(bool favorite)
            => _favorite.Visibility = favorite ? Visibility.Visible : Visibility.Collapsed;

        public void SetPreview(bool inPreview)
        {
            _inPreview = inPreview;
            _previewIcon.Visibility = inPreview ? Visibility.Visible : Visibility.Collapsed;
            Paint();
        }

        private void Paint()
        {
            var c = Theme.Colors;
            _name.Foreground = Theme.Brush(Theme.Style == UiStyle.Classic
                ? Buttons.ClassicRowText(_inPreview) : c.Foreground);
            _program.Foreground = Theme.Brush(_focused ? Palette.WithAlpha(c.Foreground, 0.85f) : c.Muted);
        }

        /// <summary>
        /// Current program and its progress, loaded after a short delay so rows that are
        /// scrolled past quickly do not start a fetch.
        /// </summary>
        public async void LoadProgram(EpgRepository epg)
        {
            _programLoad?.Cancel();
            var cts = new CancellationTokenSource();
            _programLoad = cts;
            try
            {
                await Task.Delay(400, cts.Token);
                var now = Clock.Now;
                var programs = await epg.NowNext(_channel, now, cts.Token);
                if (cts.IsCancellationRequested) return;
                var live = programs.FirstOrDefault(p => p.IsLive(now));
                if (live is null) return;

                _program.Text = Format.Time(live.Start) + "  " + live.Title;
                _program.Visibility = Visibility.Visible;
                _progressHost.Children.Clear();
                _progressHost.Children.Add(Media.ProgressLine(live.Progress(now), height: 2));
                _progressHost.Visibility = Visibility.Visible;
            }
            catch (OperationCanceledException) { }
            catch (Exception x) { AppLog.D(LogTag, "EPG reda nije učitan: " + x.GetType().Name); }
        }
    }
}
