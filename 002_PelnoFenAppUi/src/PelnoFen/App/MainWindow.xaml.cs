/*
 * Stacks five grids (content, video, player, dialogs, toasts) under one root and decides what
 * fills the content layer from two reactive streams: the session gate combined with the account
 * error, and the current account. Style, brand and theme changes go through ApplyLook, which can
 * start brand image downloads that call ApplyLook again when they finish, and which rebuilds the
 * visible route. Catalog loading is tracked by _listLoad: ShowListLoading starts a CatalogLoad,
 * and FinishListLoad, checked by reference, shows the content and restores the remembered section.
 * Keys pass first through a preview handler (full screen, player keys) and then a bubbling handler
 * (back, section keys), while window events move session and playback between foreground and
 * background. Most methods read and write _contentVisible, _listLoad and _shownGate, which
 * together decide which screen is current.
 */
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using PelnoFen.Core;
using PelnoFen.Core.Common;
using PelnoFen.Core.Data;
using PelnoFen.Core.Domain;
using PelnoFen.Core.I18n;
using PelnoFen.Core.Net;
using PelnoFen.Core.Portal;
using PelnoFen.Core.Settings;
using PelnoFen.Core.Sync;
using PelnoFen.App.Ui;
using PelnoFen.App.Ui.Controls;
using PelnoFen.App.Ui.Player;
using PelnoFen.App.Ui.Screens;
using Windows.System;
using Windows.UI.Core;

namespace PelnoFen.App;

/// Each screen decides from the current state what to show — startup, activation,
/// catalog loading, content, or a blocking page. The title bar is native: icon,
/// name, minimize/close.
public sealed partial class MainWindow : Window
{
    private readonly AppServices _services;
    private readonly Navigator _navigator;

    /// <summary>
    /// The gate whose page is on screen, or Ready once content is allowed. ShowGate compares
    /// against it to skip redrawing an identical page, and Rebuild clears it to force a redraw.
    /// </summary>
    private AppGate? _shownGate;
    /// <summary>
    /// Set only by FinishListLoad. It is cleared whenever a blocking gate appears, the list changes
    /// or a forced reload starts.
    /// </summary>
    private bool _contentVisible;
    /// <summary>
    /// The authorization error paired with _shownGate, kept so Rebuild can redraw the same account
    /// page.
    /// </summary>
    private AppError? _blockingError;
    /// <summary>
    /// The last observed minimized state, so the AppWindow.Changed handler acts only on
    /// transitions.
    /// </summary>
    private bool _minimized;

    /// Loading which the window puts on screen, holding the section to return to.
    /// Cancelling or failure brings back what was there.
    private CatalogLoad? _listLoad;
    /// <summary>
    /// The section to restore when the current load finishes. It is Home when the load did not
    /// interrupt visible content.
    /// </summary>
    private Section _listReturnTo;
    /// <summary>
    /// Catalog key of the list the content belongs to. OnListChanged compares against it, so
    /// repeated emissions of the same account do nothing.
    /// </summary>
    private string? _shownCatalogKey;

    /// <summary>
    /// Children added later render above earlier ones, so the order of the Root.Children.Add calls
    /// below sets the stacking: toasts over dialogs, dialogs over the player, the player over
    /// video, video over content.
    /// </summary>
    private readonly Grid _content = new();
    private readonly Grid _video = new();
    private readonly Grid _playerLayer = new();
    private readonly Grid _dialogs = new();
    /// <summary>
    /// Toasts take no hit testing, so they never swallow clicks meant for the layers beneath them.
    /// </summary>
    private readonly Grid _toasts = new() { IsHitTestVisible = false };

    public MainWindow(AppServices services)
    {
        _services = services;
        InitializeComponent();
        // The window's icon — the Win32 hICON, alongside the exe icon.
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "PelnoFen.ico"));
        AppWindow.Title = "PelnoFen";
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = 960;
            presenter.PreferredMinimumHeight = 600;
        }

        Root.Background = Theme.Brush(Theme.Colors.Background);
        Root.XYFocusKeyboardNavigation = XYFocusKeyboardNavigationMode.Enabled;

        Root.Children.Add(_content);
        Root.Children.Add(_video);
        Root.Children.Add(_playerLayer);
        Root.Children.Add(_dialogs);
        Root.Children.Add(_toasts);
        // The layers are handed over before the navigator exists, so dialogs, toasts and the
        // player have a place to render as soon as any screen is created.
        Dialogs.Attach(_dialogs);
        Toasts.Attach(_toasts);
        PlayerHost.Initialize(_video, _playerLayer, _content);
        RadioController.Initialize(services, DispatcherQueue);

        // The navigator fills the content layer with screens built by CreateSection. It is
        // published on App so other code can navigate.
        _navigator = new Navigator(_content, CreateSection);
        App.Navigator = _navigator;

        // Preview: keys for selection and player must not reach the focus engine.
        Root.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown), handledEventsToo: true);
        // Without handledEventsToo, this handler sees only keys that nothing handled earlier,
        // including the preview handler.
        Root.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnKeyDown), handledEventsToo: false);
        Root.AddHandler(
            UIElement.PointerMovedEvent,
            new PointerEventHandler((_, _) => InputMode.UsePointer()),
            handledEventsToo: true);
        Root.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnPointerPressed), handledEventsToo: true);

        // The first look is applied synchronously with initial: true, so no rebuild or fade runs
        // before any content exists.
        var state = App.State;
        ApplyLook(state.Style.Value, state.Brand.Value, state.Theme.Value, initial: true);
        // Every change of look — style, brand or theme.
        App.State.Style
            .CombineLatest(App.State.Brand, App.State.Theme, (s, l, t) => (s, l, t))
            .On(SynchronizationContext.Current)
            .Subscribe(v => ApplyLook(v.s, v.l, v.t, initial: false));
        // A known server's own authorization verdict. It lets the saved list open
        // beside a temporary portal fault but still becomes a terminal page.
        _services.Session.Gate.CombineLatest(_services.Session.AccountError,
                (gate, error) => (gate, error))
            .On(SynchronizationContext.Current)
            .Subscribe(v => ShowGate(v.gate, v.error));
        // Switching lists replaces the page around any authored route and resets
        // stale source facts. Adding a new credential does not disturb playback.
        _services.Current.Flow.On(SynchronizationContext.Current).Subscribe(OnListChanged);
        // A current subscription warning needs fresh server time, so it is recalculated
        // when portal metadata arrives. A device clock alone must not earn a warning.
        _services.Portal.Config.Select(c => c?.License?.ExpiresAt).DistinctUntilChanged()
            .On(SynchronizationContext.Current).Subscribe(_ => LicenseNotice());
        UpdateUi.Attach(_services, DispatcherQueue);
        // When the enabled feature set changes, every section no longer enabled is dropped from
        // the navigator. DistinctUntilChanged keeps unrelated chrome changes from repeating this.
        state.Chrome.Select(c => c.Features).DistinctUntilChanged()
            .On(SynchronizationContext.Current).Subscribe(features =>
            {
                foreach (var s in Sections.All)
                    if (!Sections.Enabled(s, features)) _navigator.DropSection(s);
            });

        Activated += (_, e) =>
        {
            // Every activation state except Deactivated, including a click activation, reports the
            // foreground to the services.
            if (e.WindowActivationState != WindowActivationState.Deactivated) _services.OnForeground();
        };
        // Minimizing sends the session and playback to the background; restoring
        // brings playback back to the foreground.
        AppWindow.Changed += (window, e) =>
        {
            // Only presenter or size changes can alter the minimized state, so other window
            // changes are ignored.
            if (!e.DidPresenterChange && !e.DidSizeChange) return;
            var minimized = AppWindow.Presenter is OverlappedPresenter p &&
                            p.State == OverlappedPresenterState.Minimized;
            // Only transitions act. Restoring resumes just the player, and the session's
            // foreground call comes from the Activated handler.
            if (minimized == _minimized) return;
            _minimized = minimized;
            if (minimized) { _services.OnBackground(); PlayerHost.Current?.OnBackground(); }
            else PlayerHost.Current?.OnForeground();
        };
        Closed += (_, _) =>
        {
            // Playback is silenced BEFORE the session is sent to the background:
            // the window is leaving, and no foreground screen will be able to do so.
            try { PlayerHost.Current?.StopAll(); _services.OnBackground().Wait(TimeSpan.FromSeconds(2)); }
            catch (Exception ex) { AppLog.W("App", "Gašenje nije završeno", ex); }
            // The player engine does not outlive the window either.
            PlayerHost.Current?.Engine.Dispose();
            // Stopping the radio and closing its audio, for the same reason.
            RadioController.Current?.Dispose();
            // Services are disposed last, after the player and radio have stopped using them.
            _services.Dispose();
        };
    }

    public Grid VideoLayer => _video;
    public Grid PlayerLayer => _playerLayer;

    /// Applies look and theme consistently: the style is independent; colors have
    /// priority only in automatic mode and only when the brand provides them.
    /// `initial` — when enabling for the first time, a second transition is not needed.
    private void ApplyLook(UiStyle style, BrandLook look, UiTheme theme, bool initial = false)
    {
        var images = _services.BrandImages;
        // Brand colors win only in Auto mode and only when the brand has them. Theme Light with
        // brand colors strips the colors and gives kind Light. Auto without brand colors gives
        // Dark. Auto with brand colors keeps Auto.
        var ownColors = theme == UiTheme.Auto && look.HasOwnColors;
        var effective = ownColors ? look : look.WithoutColors();
        var kind = ownColors ? UiTheme.Auto
            : theme == UiTheme.Auto ? UiTheme.Dark : theme;
        var layout = effective.For(style);
        var palette = Theme.PaletteFor(kind, layout, Palette.ParseAccent(effective.Accent));
        var logo = images.Cached(effective.LogoFor(palette.IsLight));
        // The backdrop is the layout's background image when a layout exists, otherwise the brand
        // image only when the backdrop kind is StockImage, otherwise none.
        var backdrop = layout is not null
            ? layout.BackgroundImage
            : effective.Backdrop == BrandBackdrop.StockImage ? effective.ImageUrl : null;
        // A logo counts as wide when its first size component is at least 1.6 times the second:
        // 320 by 200 gives 320 ≥ 320, so it is wide, while 300 by 200 is not. A missing logo or
        // unknown size gives false.
        var wide = logo is not null && ImageCache.SizeOf(logo) is var size
                   && size is { } px && px.Item1 >= px.Item2 * 1.6;
        var brand = new AppliedBrand(
            effective.AppName ?? Strings.Get("app_name"),
            logo,
            images.Cached(effective.IconUrl),
            effective, images.Cached(backdrop), wide) { Layout = layout };
        // It does not wait for the file: images missing from the cache are
        // downloaded, and the look is applied again once their bytes are here.
        foreach (var url in look.ImageUrls)
            if (images.Cached(url) is null && _brandDownloads.Add(url))
                _ = DownloadBrandImage(url);

        // A snapshot of the applied theme, compared after Apply to tell whether anything visible
        // changed.
        var previous = (Theme.Style, Theme.Kind, Theme.Colors, Theme.Brand);
        Theme.Apply(style, kind, palette, brand);
        AppWindow.Title = brand.AppName;
        // The raw look is saved, not the color-stripped copy, so brand colors return if the theme
        // goes back to Auto.
        _services.BrandLooks.Save(look);
        // The window itself is part of the new style: in light themes a
        // dark titlebar remains from the previous one (WindowBackgroundBrush only
        // colors the client area).
        Root.RequestedTheme = palette.IsLight ? ElementTheme.Light : ElementTheme.Dark;
        Root.Background = Theme.Brush(Theme.Colors.Background);

        if (initial) return;
        // A reapplication that changes nothing, such as a downloaded image the current look does
        // not use, causes no rebuild or fade.
        if (previous == (Theme.Style, Theme.Kind, Theme.Colors, Theme.Brand)) return;
        Rebuild();
        FadeIn(_content);
    }

    private readonly HashSet<string> _brandDownloads = [];

    /// <summary>
    /// The result is handled on the UI thread, where _brandDownloads and ApplyLook are used. The
    /// URL is removed even when the download failed, so a later ApplyLook can retry it. The look is
    /// reapplied only if the URL still belongs to the current brand.
    /// </summary>
    private async Task DownloadBrandImage(string url)
    {
        var file = await _services.BrandImages.Get(url);
        DispatcherQueue.TryEnqueue(() =>
        {
            _brandDownloads.Remove(url);
            var state = App.State;
            if (file is not null && state.Brand.Value.ImageUrls.Contains(url))
                ApplyLook(state.Style.Value, state.Brand.Value, state.Theme.Value, false);
        });
    }

    /// Micro animation on a new screen: not abrupt but not distracting.
    private static void FadeIn(UIElement element)
    {
        // Fades from fully transparent to opaque over 260 ms, easing out so most of the change
        // happens early.
        var opacity = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
        {
            From = 0, To = 1,
            Duration = TimeSpan.FromMilliseconds(260),
            EasingFunction = new Microsoft.UI.Xaml.Media.Animation.CubicEase
                { EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut },
        };
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(opacity, element);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(opacity, "Opacity");
        new Microsoft.UI.Xaml.Media.Animation.Storyboard { Children = { opacity } }.Begin();
    }

    /// Replacing the list replaces the UI regardless of the chosen section. The
    /// outgoing list's screens, backing refreshes and playback are stopped before a
    /// new list can be observed by them.
    private void OnListChanged(XtreamAccount? account)
    {
        // Null accounts and the key already shown are ignored.
        if (account is null || account.CatalogKey == _shownCatalogKey) return;
        // A switch counts only if an earlier list was showing content or loading. The first list
        // only records its key, and ShowGate starts its loading.
        var changed = _shownCatalogKey is not null && (_contentVisible || _listLoad is not null);
        _shownCatalogKey = account.CatalogKey;
        if (!changed) return;

        Dialogs.CloseAll();
        // Clearing the reference makes FinishListLoad ignore the outgoing load when it completes.
        _listLoad = null;
        if (_contentVisible)
        {
            _contentVisible = false;
            PlayerHost.Current?.StopAll();
            // Radio belongs to the old catalog: a new list does not inherit playback.
            RadioController.Current?.Stop();
            _navigator.Clear();
        }
        // Content was hidden just above, so the non-forced call still proceeds and the new list
        // opens at Home.
        ShowListLoading(force: false);
    }

    /// Warning about a nearing end of subscription — once per day,
    /// only during work with the content.
    /// Validity is based on server time, which the portal returns with its metadata. Without
    /// a server basis, the device clock cannot produce the same promise.
    private void LicenseNotice()
    {
        // Shows only while content is visible and the license expires soon by server time.
        if (!_contentVisible ||
            _services.Portal.Config.Value?.License is not { } license ||
            !license.ExpiresSoon(_services.Portal.ServerNow))
            return;
        // The local date in invariant year-month-day form is the once-per-day key, compared
        // against the saved preference.
        var today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        if (_services.Prefs.Current.LicenseNoticeDay == today) return;
        // The day is saved in the background. The toast does not wait for it.
        _ = AppScope.Launch(_ => _services.Prefs.SetLicenseNoticeDay(today), "License");
        // The partner's own support note if filled in, otherwise the general support text.
        var support = App.State.Partner?.SupportText?.NullIfBlank() ?? App.State.SupportText;
        var message = Dsl.S("license_expires_soon", Format.Date(license.ExpiresAt!.Value));
        // Stays nine seconds. The support text, when present, is appended after a separator.
        Toasts.Show(support is null ? message : $"{message} · {Dsl.S("partner_support", support)}", 9000);
    }

    /// A brand/theme change is rendered in current route without losing its state.
    /// The route is rebuilt, while the
    /// catalog is already in memory in Core and does not need context reload.
    /// If loading is in progress, its screen is rebuilt instead.
    public void Rebuild()
    {
        var section = _navigator.CurrentSection;
        var gate = _shownGate;
        // During loading, only the loading screen is redrawn around the same CatalogLoad, which
        // keeps running.
        if (!_contentVisible && _listLoad is not null)
        {
            ShowListScreen(_listLoad);
            return;
        }
        // Clearing it stops ShowGate's duplicate check from skipping the redraw of the same gate.
        _shownGate = null;
        if (_contentVisible)
        {
            // The navigator is reset and, unless the section was Home, navigated back to it.
            _navigator.Reset();
            if (section != Section.Home) _navigator.Navigate(section);
        }
        else if (gate is not null)
            ShowGate(gate, _blockingError);
    }

    /// Known auth rejection remains the only route-preserving application state.
    /// Other blockers are terminal and stop playback before the full screen appears.
    private void ShowGate(AppGate gate, AppError? accountError)
    {
        // Only these three account errors count as authorization verdicts. Any other error is
        // ignored here.
        AppError? authorizationIssue = accountError is AppError.AccountExpired or AppError.AccountDisabled
            or AppError.WrongCredentials ? accountError : null;
        // Ready with no verdict only records the gate, and starts loading unless content or a load
        // is already on screen.
        if (gate is AppGate.Ready && authorizationIssue is null)
        {
            _shownGate = gate;
            _blockingError = null;
            if (_contentVisible || _listLoad is not null) return;
            ShowListLoading(false);
            return;
        }
        // Every other case abandons a pending load (its completion is then ignored) and tears down
        // visible content and playback.
        _listLoad = null;
        if (_contentVisible)
        {
            _contentVisible = false;
            PlayerHost.Current?.StopAll();
            RadioController.Current?.Stop();
            _navigator.Clear();
        }
        // The same gate and verdict mean the page is already shown.
        if (_shownGate == gate && Equals(_blockingError, authorizationIssue)) return;
        _shownGate = gate;
        _blockingError = authorizationIssue;

        // A Ready gate with an authorization verdict falls to the default branch and shows the
        // account problem page.
        Screen screen = gate switch
        {
            AppGate.Loading => new StartupScreen(),
            AppGate.Activation needed => new ActivationScreen(needed),
            AppGate.Disabled d => BlockedScreen.Disabled(d.Message),
            AppGate.Maintenance m => BlockedScreen.Maintenance(m.Message),
            AppGate.UpdateRequired u => BlockedScreen.Update(u.Update),
            AppGate.LicenseRequired l => BlockedScreen.License(l),
            _ => BlockedScreen.AccountProblem(authorizationIssue ?? AppError.WrongCredentialsError),
        };
        _content.Children.Clear();
        _content.Children.Add(screen);
        // Focus is set once the screen is loaded into the tree.
        screen.Loaded += (_, _) => screen.FocusInitial();
    }

    public bool LoadingList => _listLoad is not null;

    /// Puts the catalog loading screen in place of the content. A forced reload
    /// remembers the current section and returns there when it finishes.
    public void ShowListLoading(bool force)
    {
        // Only one load runs at a time. A second request while loading does nothing.
        if (_listLoad is not null) return;
        var returnTo = Section.Home;
        if (_contentVisible)
        {
            // A non-forced request while content is visible does nothing.
            if (!force) return;
            returnTo = _navigator.CurrentSection;
            _contentVisible = false;
            PlayerHost.Current?.StopAll();
            _navigator.Clear();
        }
        var load = new CatalogLoad(force, CatalogWarmup.SectionsOf(App.State.Chrome.Value.Features));
        _listLoad = load;
        _listReturnTo = returnTo;
        // Recording the current key keeps OnListChanged from treating the same account as a
        // switch.
        _shownCatalogKey = _services.Current.Value?.CatalogKey ?? _shownCatalogKey;
        ShowListScreen(load);
        // The callback receives an error or null, and both end in FinishListLoad for this exact
        // load.
        load.Start(_services, DispatcherQueue, error => FinishListLoad(load, error));
    }

    private void ShowListScreen(CatalogLoad load)
    {
        // Skipping from the loading screen finishes the load as if it succeeded, marked skipped.
        var screen = new CatalogLoadingScreen(load, () => FinishListLoad(load, null, skipped: true));
        _content.Children.Clear();
        _content.Children.Add(screen);
        screen.Loaded += (_, _) => screen.FocusInitial();
    }

    private void FinishListLoad(CatalogLoad load, AppError? error, bool skipped = false)
    {
        // A load that was replaced or abandoned is ignored by reference, so a late callback cannot
        // overwrite newer state.
        if (!ReferenceEquals(_listLoad, load)) return;
        _listLoad = null;
        _contentVisible = true;
        _navigator.Reset();
        var section = _listReturnTo;
        // The remembered section is restored only if the current features still enable it.
        if (section != Section.Home && Sections.Enabled(section, App.State.Chrome.Value.Features))
            _navigator.Navigate(section);
        // Content is shown even after an error. The failure is only reported in a toast.
        if (error is not null)
        {
            Toasts.Show(Dsl.S("win_list_failed", States.ErrorText(error)), 5000);
            return;
        }
        // A forced reload that ran to completion reports success. The license notice is checked
        // only after normal or skipped loads.
        if (load.Force && !skipped)
        {
            Toasts.Show(Dsl.S("settings_done"), 2200);
            return;
        }
        LicenseNotice();
    }

    private Screen CreateSection(Section section) => SectionScreens.Create(section, _navigator);

    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Navigation keys and the gamepad key range switch the input mode to keyboard.
        var navigation = e.Key is VirtualKey.Tab or VirtualKey.Enter or VirtualKey.Escape
            or VirtualKey.Left or VirtualKey.Up or VirtualKey.Right or VirtualKey.Down;
        if (navigation || e.Key is >= VirtualKey.GamepadA and <= VirtualKey.GamepadRightThumbstickLeft)
            InputMode.UseKeyboard();

        // F11 or Alt+Enter toggles full screen.
        if (e.Key == VirtualKey.F11 ||
            e.Key == VirtualKey.Enter &&
            InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Menu).HasFlag(CoreVirtualKeyStates.Down))
        {
            e.Handled = true;
            ToggleFullScreen();
            return;
        }
        // The player sees keys before the focus engine and can consume them.
        if (PlayerHost.Current?.HandlePreviewKey(e) ?? false) e.Handled = true;
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Handled) return;
        // While a dialog is open, it handles its own keys.
        if (Dialogs.AnyOpen) return;
        var focused = FocusManager.GetFocusedElement(Root.XamlRoot);
        var typing = focused is TextBox or PasswordBox or AutoSuggestBox;
        var back = e.Key is VirtualKey.Escape or VirtualKey.GoBack or VirtualKey.GamepadB;
        // Backspace goes back only when it is not editing text.
        if (back || e.Key == VirtualKey.Back && !typing)
        {
            // Escape is flagged so the player can treat it differently from other back keys.
            e.Handled = GoBack(e.Key == VirtualKey.Escape);
            return;
        }
        // Section keys reach the top screen only when no text is being edited, content is visible
        // and the player is closed.
        if (!typing && _contentVisible && PlayerHost.Current?.IsOpen != true &&
            (_navigator.Top?.HandleKey(e.Key) ?? false))
            e.Handled = true;
    }

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        InputMode.UsePointer();
        // The mouse's back button.
        if (e.GetCurrentPoint(Root).Properties.IsXButton1Pressed && !Dialogs.AnyOpen)
            e.Handled = GoBack();
    }

    /// Back goes to the player first, then the current screen or route, and finally
    /// leaves full screen.
    public bool GoBack(bool escape = false)
    {
        // The player gets the first chance at back.
        if (PlayerHost.Current?.HandleBack(escape) ?? false) return true;
        // Without content, only the gate or loading screen on the content layer can consume back.
        if (!_contentVisible)
            return _content.Children.FirstOrDefault() is Screen screen && screen.HandleBack();
        if (_navigator.Back()) return true;
        // Leaving full screen is the last resort. Otherwise false leaves the event unhandled.
        if (IsFullScreen)
        {
            ToggleFullScreen();
            return true;
        }
        return false;
    }

    public bool IsFullScreen => AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen;

    public void ToggleFullScreen() => SetFullScreen(!IsFullScreen);

    public void SetFullScreen(bool on)
    {
        // Setting the state it already has leaves the presenter untouched.
        if (on == IsFullScreen) return;
        AppWindow.SetPresenter(on ? AppWindowPresenterKind.FullScreen : AppWindowPresenterKind.Overlapped);
    }
}
