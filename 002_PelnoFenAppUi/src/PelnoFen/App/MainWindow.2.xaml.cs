using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using PelnoFen.App.Ui;
using PelnoFen.App.Ui.Controls;
using PelnoFen.App.Ui.Player;
using PelnoFen.App.Ui.Screens;
using PelnoFen.Core;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.I18n;
using PelnoFen.Core.Net;
using PelnoFen.Core.Portal;
using PelnoFen.Core.Settings;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using Windows.System;
using Windows.UI.Core;
using static PelnoFen.App.Ui.Dsl;

namespace PelnoFen.App;

public sealed partial class MainWindow : Window
{
    private readonly AppServices _services;
    private readonly Navigator _navigator;
    private readonly Grid _content = new();
    private readonly Grid _video = new();
    private readonly Grid _playerLayer = new();
    private readonly Grid _dialogs = new();
    private readonly Grid _toasts = new() { IsHitTestVisible = false };
    private readonly HashSet<string> _brandDownloads = new();
    /// <summary>AppGate koji je trenutno na ekranu.</summary>
    private AppGate? _shownGate;
    /// <summary>Da li je učitan sadržaj (bar/navigacija/taster).</summary>
    private bool _contentVisible;
    /// <summary>Account error that currently blocks the window (expired, disabled or wrong credentials).</summary>
    private AppError? _blockingError;
    private bool _minimized;

    public MainWindow(AppServices services)
    {
        _services = services;
        InitializeComponent();
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "PelnoFen.ico"));
        AppWindow.Title = "PelnoFen";
        if (AppWindow.Presenter is OverlappedPresenter overlapped)
        {
            overlapped.PreferredMinimumWidth = 960;
            overlapped.PreferredMinimumHeight = 600;
        }

        Root.Background = Theme.Brush(Theme.Colors.Background);
        Root.XYFocusKeyboardNavigation = XYFocusKeyboardNavigationMode.Enabled;
        Root.Children.Add(_content);
        Root.Children.Add(_video);            // VLC host
        Root.Children.Add(_playerLayer);     // player controls over the video
        Root.Children.Add(_dialogs);
        Root.Children.Add(_toasts);
        Dialogs.Attach(_dialogs);
        Toasts.Attach(_toasts);
        PlayerHost.Initialize(_video, _playerLayer, _content);
        RadioController.Initialize(services, DispatcherQueue);

        _navigator = new Navigator(_content, CreateSection);
        App.Navigator = _navigator;

        // keyboard: key input that is not handled anywhere falls here
        Root.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown), true);
        Root.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnKeyDown), false);
        Root.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler((_, _) => InputMode.UsePointer()), true);
        Root.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnPointerPressed), true);

        // theme and brand follow the user's choice
        var state = App.State;
        ApplyLook(state.Style.Value, state.Brand.Value, true);
        // Later changes of style or brand apply the look again; ApplyLook skips the rebuild when nothing visible changed.
        state.Style.CombineLatest(state.Brand, (style, brand) => (style, brand))
             .On(SynchronizationContext.Current!)
             .Subscribe(v => ApplyLook(v.style, v.brand));

        // The gate and the account error decide between a blocking screen and the catalog.
        _services.Session.Gate.CombineLatest(_services.Session.AccountError,
                (gate, error) => (gate, error))
            .On(SynchronizationContext.Current!)
            .Subscribe(v => ShowGate(v.gate, v.error));
        // A switch to another catalog reloads the list.
        _services.Current.Flow.On(SynchronizationContext.Current!).Subscribe(OnListChanged);
        // The licence reminder is checked again whenever the expiry date changes.
        _services.Portal.Config.Select(c => c?.License?.ExpiresAt).DistinctUntilChanged()
                 .On(SynchronizationContext.Current!).Subscribe(_ => LicenseNotice());

        UpdateUi.Attach(_services, DispatcherQueue);

        // Sections turned off by the features are dropped from navigation.
        state.Chrome.Select(chrome => chrome.Features).DistinctUntilChanged()
            .On(SynchronizationContext.Current!)
            .Subscribe(features =>
            {
                foreach (var section in Sections.All)
                    if (!Sections.Enabled(section, features)) _navigator.DropSection(section);
            });

        Activated += (_, e) =>
        {
            if (e.WindowActivationState != WindowActivationState.Deactivated) _services.OnForeground();
        };
        AppWindow.Changed += (window, e) =>
        {
            if (!e.DidPresenterChange && !e.DidSizeChange) return;
            var minimized = AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized };
            if (minimized == _minimized) return;            // resize/return do not trigger anything anymore
            _minimized = minimized;
            // minimizing sends the services and the player to the background, restoring brings the player back
            if (minimized) { _services.OnBackground(); PlayerHost.Current?.OnBackground(); }
            else PlayerHost.Current?.OnForeground();
        };
        Closed += (_, _) =>
        {
            try
            {
                PlayerHost.Current?.StopAll();
                _services.OnBackground().Wait(TimeSpan.FromSeconds(2));
            }
            catch (Exception e) { AppLog.W("App", "Gašenje nije završeno", e); }
            PlayerHost.Current?.Engine.Dispose();
            RadioController.Current?.Dispose();
            _services.Dispose();
        };
    }

    public Grid VideoLayer => _video;
    public Grid PlayerLayer => _playerLayer;

    // === theme and brand ======================================================

    private void ApplyLook(UiStyle style, BrandLook look, bool initial = false)
    {
        var cache = _services.BrandImages;
        var logo = cache.Cached(look.LogoUrl);
        var layout = look.For(style);
        var backdrop = layout is not null ? layout.BackgroundImage : (look.Backdrop == BrandBackdrop.Image ? look.ImageUrl : null);
        var current = new AppliedBrand(
            look.AppName ?? Strings.Get("app_name"),
            logo, cache.Cached(look.IconUrl), look,
            cache.Cached(backdrop),
            // a banner wider than it is tall is the whole outfit rather than a mascot beside the name,
            // so it is run by itself as a horizontal logo. Unknown dimensions keep it beside the title.
            logo is not null && ImageCache.SizeOf(logo) is (var logoWidth, var logoHeight) && logoWidth >= logoHeight * 1.6)
        { Layout = layout };

        // Images of the look that are not cached yet are fetched once at a time; the look is applied again when they arrive.
        foreach (var url in look.ImageUrls)
            if (cache.Cached(url) is null && _brandDownloads.Add(url)) DownloadBrandImage(url);

        // snapshot BEFORE THE CHANGE, to tell whether anything visible changed
        var before = (Theme.Style, Theme.Colors, Theme.Brand);
        Theme.Apply(style, Palette.ParseAccent(look.Accent), current);
        AppWindow.Title = current.AppName;
        _services.BrandLooks.Save(look);

        // Updated settings can return the state to what the screen is already painted in. There is no swap then, and a
        // rebuild would only destroy the screens that are open.
        if (!initial && before == (Theme.Style, Theme.Colors, Theme.Brand)) return;

        Root.Background = Theme.Brush(Theme.Colors.Background);
        Rebuild();
        FadeIn(_content);
    }

    /// <summary>Fetches one of the brand's images and applies the look again when it belongs to the current brand.</summary>
    private async Task DownloadBrandImage(string url)
    {
        var file = await _services.BrandImages.Get(url);
        DispatcherQueue.TryEnqueue(() =>
        {
            _brandDownloads.Remove(url);
            var state = App.State;
            if (file is not null && state.Brand.Value.ImageUrls.Contains(url))
                ApplyLook(state.Style.Value, state.Brand.Value);
        });
    }
    /// <summary>Fade-in for the whole content, as a Storyboard animation of <see cref="UIElement.Opacity"/>.</summary>
    private static void FadeIn(UIElement element)
    {
        var animation = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(260),
            EasingFunction = new Microsoft.UI.Xaml.Media.Animation.CubicEase
                { EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut }
        };
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(animation, element);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(animation, "Opacity");
        var storyboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
        storyboard.Children.Add(animation);
        storyboard.Begin();
    }

    /// <summary>Catalog key of the visible list, the running catalog load and the section to return to after it.</summary>
    private string? _shownCatalogKey;
    private PelnoFen.App.Ui.Screens.CatalogLoad? _listLoad;
    private PelnoFen.App.Ui.Section _listReturnTo;

    private void OnListChanged(XtreamAccount? account)
    {
        if (account is null || account.CatalogKey == _shownCatalogKey) return;
        // Only the actual switch of the visible list counts: the first list since the window started
        // only records its key.
        var switched = _shownCatalogKey is not null && (_contentVisible || _listLoad is not null);
        _shownCatalogKey = account.CatalogKey;
        if (!switched) return;

        // The previous source is closed – its loading and its dialogs.
        Dialogs.CloseAll();
        _listLoad = null;
        // Playback is incompatible with loading, and so is the open catalog during one.
        if (_contentVisible)
        {
            _contentVisible = false;
            PlayerHost.Current?.StopAll();
            RadioController.Current?.Stop();
            _navigator.Clear();
        }
        ShowListLoading(false);
    }

    /// <summary>Licence reminder with the operator's support contact, shown at most once a day while the
    /// catalog is open and the licence expires soon.</summary>
    private void LicenseNotice()
    {
        var license = _services.Portal.Config.Value?.License;
        if (!_contentVisible || license?.ExpiresSoon(_services.Portal.ServerNow) != true) return;
        var today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        if (_services.Prefs.Current.LicenseNoticeDay == today) return;
        _ = _services.Prefs.SetLicenseNoticeDay(today);
        var support = App.State.Partner?.SupportText.NullIfBlank() ?? App.State.SupportText;
        Toasts.Show(S("license_expires_soon", Format.Date(license.ExpiresAt!.Value))
                    + (support is null ? "" : " · " + S("partner_support", support)), 9000);
    }

    // === screens and navigation ============================================

    /// <summary>Builds the visible part of the interface: the current screen, or an active blocker.</summary>
    public void Rebuild()
    {
        var remember = _navigator.CurrentSection;
        var gate = _shownGate;          // force the same state again
        if (!_contentVisible && _listLoad is not null) { ShowListScreen(_listLoad); return; }
        _shownGate = null;
        if (_contentVisible)
        {
            _navigator.Reset();
            if (remember != PelnoFen.App.Ui.Section.Home) _navigator.Navigate(remember);
        }
        else if (gate is not null) ShowGate(gate, _blockingError);
    }

    private void ShowGate(AppGate gate, AppError? accountError)
    {
        var accountBlock = accountError is AppError.AccountExpired or AppError.AccountDisabled
                           or AppError.WrongCredentials ? accountError : null;
        // everything is okay: the catalog is loaded or stays as it is
        if (gate is AppGate.Ready && accountBlock is null)
        {
            _shownGate = gate;
            _blockingError = null;
            if (_contentVisible || _listLoad is not null) return;
            ShowListLoading(false);
            return;
        }
        // A gate or an account problem arriving over a loading or an open catalog must not leave it on the window.
        _listLoad = null;
        if (_contentVisible)
        {
            _contentVisible = false;
            PlayerHost.Current?.StopAll();
            RadioController.Current?.Stop();
            _navigator.Clear();
        }
        if (_shownGate == gate && Equals(_blockingError, accountBlock)) return;
        _shownGate = gate;
        _blockingError = accountBlock;

        Screen screen = gate switch
        {
            AppGate.Loading => new PelnoFen.App.Ui.Screens.StartupScreen(),
            AppGate.Activation a => new ActivationScreen(a),
            AppGate.Disabled d => BlockedScreen.Disabled(d.Message),
            AppGate.Maintenance m => BlockedScreen.Maintenance(m.Message),
            AppGate.UpdateRequired u => BlockedScreen.Update(u.Update),
            AppGate.LicenseRequired l => BlockedScreen.License(l),
            // otherwise the account problem is shown
            _ => BlockedScreen.AccountProblem(accountBlock ?? AppError.WrongCredentialsError)
        };
        _content.Children.Clear();
        _content.Children.Add(screen);
        screen.Loaded += (_, _) => screen.FocusInitial();
    }

    /// <summary>Whether a catalog load is running.</summary>
    public bool LoadingList => _listLoad is not null;

    /// <summary>Loads the visible list's catalog. <paramref name="force"/> also reloads while the catalog is
    /// open, and returns to the current section afterwards.</summary>
    public void ShowListLoading(bool force)
    {
        if (_listLoad is not null) return;
        var section = Ui.Section.Home;
        if (_contentVisible)
        {
            if (!force) return;
            section = _navigator.CurrentSection;
            _contentVisible = false;
            PlayerHost.Current?.StopAll();      // the queue is counted anew and the source may be changed
            _navigator.Clear();
        }
        var load = new CatalogLoad(force, PelnoFen.Core.Data.CatalogWarmup.SectionsOf(App.State.Chrome.Value.Features));
        _listLoad = load;
        _listReturnTo = section;
        _shownCatalogKey = _services.Current.Value?.CatalogKey ?? _shownCatalogKey;  // later repetition of the same data is not a switch
        ShowListScreen(load);
        load.Start(_services, DispatcherQueue, error => FinishListLoad(load, error));
    }

    private void ShowListScreen(CatalogLoad load)
    {
        var screen = new PelnoFen.App.Ui.Screens.CatalogLoadingScreen(load,
            // skipping opens the catalog with what is there
            () => FinishListLoad(load, null, skipped: true));
        _content.Children.Clear();
        _content.Children.Add(screen);
        screen.Loaded += (_, _) => screen.FocusInitial();
    }

    private void FinishListLoad(CatalogLoad load, AppError? error, bool skipped = false)
    {
        if (!ReferenceEquals(_listLoad, load)) return;   // already finished, or there is a new source
        _listLoad = null;
        _contentVisible = true;
        _navigator.Reset();
        if (_listReturnTo is not PelnoFen.App.Ui.Section.Home
            && Sections.Enabled(_listReturnTo, App.State.Chrome.Value.Features))
            _navigator.Navigate(_listReturnTo);
        if (error is not null)
            Toasts.Show(S("win_list_failed", States.ErrorText(error)), 5000);
        else if (load.Force && !skipped) Toasts.Show(S("settings_done"), 2200);
        else LicenseNotice();
    }

    private Screen CreateSection(Ui.Section section) => SectionScreens.Create(section, _navigator);

    // === keyboard and back =================================================

    /// <summary>Preview: keyboard, remote and gamepad keys switch to keyboard mode, F11 or Alt+Enter toggles
    /// fullscreen, and the player sees the keys first.</summary>
    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key is VirtualKey.Tab or VirtualKey.Enter or VirtualKey.Escape
                or VirtualKey.Left or VirtualKey.Up or VirtualKey.Right or VirtualKey.Down
            || e.Key is >= VirtualKey.GamepadA and <= VirtualKey.GamepadRightThumbstickLeft)
            InputMode.UseKeyboard();
        // F11 or Alt+Enter from anywhere – including the player, so that fullscreen can be entered right away.
        if (e.Key == VirtualKey.F11 || (e.Key == VirtualKey.Enter
            && Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Menu).HasFlag(CoreVirtualKeyStates.Down)))
        { e.Handled = true; ToggleFullScreen(); return; }
        if (PlayerHost.Current?.HandlePreviewKey(e) == true) e.Handled = true;
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Handled || Dialogs.AnyOpen) return;      // dialogue handles own keys and Esc itself
        // inside a text field the keys belong to the text
        var editing = FocusManager.GetFocusedElement(Root.XamlRoot) is TextBox or PasswordBox or AutoSuggestBox;
        switch (e.Key)
        {
            case VirtualKey.Escape: case VirtualKey.GoBack: case VirtualKey.GamepadB:
                e.Handled = GoBack(e.Key == VirtualKey.Escape);
                break;
            case VirtualKey.Back when !editing:
                e.Handled = GoBack();
                break;
            default:
                if (!editing && _contentVisible && PlayerHost.Current?.IsOpen != true
                    && _navigator.Top?.HandleKey(e.Key) == true) e.Handled = true;
                break;
        }
    }

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        InputMode.UsePointer();
        var point = e.GetCurrentPoint(Root);
        if (point.Properties.IsXButton1Pressed && !Dialogs.AnyOpen) e.Handled = GoBack();        // side button 1 = back
    }

    /// <summary>Global back. First the player, then the interface, then fullscreen.</summary>
    public bool GoBack(bool escape = false)
    {
        if (PlayerHost.Current?.HandleBack(escape) == true) return true;
        // without the catalog the screen on display handles back itself
        if (!_contentVisible)
            return _content.Children.FirstOrDefault() is Screen stuck && stuck.HandleBack();
        if (_navigator.Back()) return true;
        if (IsFullScreen) { ToggleFullScreen(); return true; }
        return false;
    }

    public bool IsFullScreen => AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen;

    public void ToggleFullScreen() => SetFullScreen(!IsFullScreen);

    public void SetFullScreen(bool on)
    {
        if (on == IsFullScreen) return;
        AppWindow.SetPresenter(on ? AppWindowPresenterKind.FullScreen : AppWindowPresenterKind.Overlapped);
    }
}
