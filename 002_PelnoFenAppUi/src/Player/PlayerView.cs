/*
 * Draws the player screen as stacked grids over the video surface and redraws them from the
 * controller's state stream. Each state push goes to OnState, which stores it and calls Render.
 * Render rebuilds the status layer, the active overlay and the next-episode card, each only when
 * its cache key differs from the last one built. Which overlay shows is view-local state: Show and
 * SetOverlay switch it and arm a hide timer, which drops the info, seek and control bars after a
 * few seconds, while the channel, track and episode panels stay until closed. Keys arrive through
 * HandlePreviewKey and HandleBack, mouse and touch through handlers on the root and surface, and
 * all of them act on the controller, the host's engine or the overlay. Dispose ends the
 * subscription, stops the timers and writes out a pending volume save.
 */
using System.Reactive.Linq;
using PelnoFen.App.Ui.Controls;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Settings;
using Windows.System;
using VirtualKey = Windows.System.VirtualKey;

namespace PelnoFen.App.Ui.Player;

/// <summary>Player UI over PlayerController — modern, classic and mag bars, touch and remote.</summary>
public sealed class PlayerView : UserControl
{
    // Keys that Windows.System.VirtualKey has no names for.
    private const VirtualKey MediaNextTrack = (VirtualKey)176, MediaPreviousTrack = (VirtualKey)177,
        MediaStop = (VirtualKey)178, MediaPlayPause = (VirtualKey)179;

    // Bar spacing by UI style.
    private const double ClassicBarMargin = 36, ClassicBarPadding = 28, MagBarPadding = 40, ModernBarPadding = 48;

    /// <summary>
    /// Source of the state stream and target of every playback command; this view never changes
    /// playback state itself.
    /// </summary>
    private readonly PlayerController _vm;
    /// <summary>
    /// Gives access to the engine (position, duration, volume, mute, play-when-ready) and does
    /// resizing and closing for the view.
    /// </summary>
    private readonly PlayerHost _host;

    /// <summary>
    /// A transparent brush, unlike no background, lets the grid receive taps and pointer events
    /// over areas with no content.
    /// </summary>
    private readonly Grid _root = new() { Background = Theme.Brush(Colors.Transparent) };
    /// <summary>
    /// Bottom layer and the only target of tap, double-tap and right-tap; panels mark their own
    /// taps handled so they never reach it.
    /// </summary>
    private readonly Grid _surface = new() { Background = Theme.Brush(Colors.Transparent) };
    /// <summary>
    /// Holds at most the spinner, the reconnecting message or the error card; RenderStatus clears
    /// and refills it.
    /// </summary>
    private readonly Grid _statusLayer = new();
    /// <summary>
    /// Holds at most one bar or panel; RenderOverlay replaces it whenever the overlay key changes.
    /// </summary>
    private readonly Grid _overlayLayer = new();
    /// <summary>
    /// Holds the next-episode card, anchored bottom right; emptied when the card no longer applies.
    /// </summary>
    private readonly Grid _nextCardHost = new()
    {
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Bottom
    };
    /// <summary>
    /// Holds the back button only while the control bar is up under mouse or touch input; Render
    /// adds and removes it.
    /// </summary>
    private readonly Grid _topLeft = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = Dsl.Pad(20) };
    private readonly Border _numberBox;
    private readonly TextBlock _numberText;
    private readonly Border _noticeBox;
    private readonly TextBlock _noticeText;
    private readonly Border _volumeBox;
    private readonly TextBlock _volumeText;

    /// <summary>
    /// One-shot countdown that hides the info, seek and control bars, and afterwards the mouse
    /// cursor.
    /// </summary>
    private readonly DispatcherQueueTimer _hideTimer;
    /// <summary>
    /// Repeats every 500 ms for the whole life of the view and calls the current seek-bar refresh,
    /// if any.
    /// </summary>
    private readonly DispatcherQueueTimer _positionTimer;
    /// <summary>
    /// Delays a single mouse click so that a double click can cancel it.
    /// </summary>
    private readonly DispatcherQueueTimer _clickTimer;
    /// <summary>
    /// Hides the volume box 1.5 s after the last change.
    /// </summary>
    private readonly DispatcherQueueTimer _volumeTimer;
    /// <summary>
    /// Debounce for saving the volume: each change restarts it, and only the last level is written.
    /// </summary>
    private readonly DispatcherQueueTimer _volumeSave;
    /// <summary>
    /// Subscription to the controller's state; Dispose ends it.
    /// </summary>
    private readonly IDisposable _subscription;
    /// <summary>
    /// Latest state pushed by the controller; Render and the input handlers read it.
    /// </summary>
    private PlayerUiState _state;
    /// <summary>
    /// Starts at Info so the bar with the title or channel is shown when the player opens.
    /// </summary>
    private Overlay _overlay = Overlay.Info;
    /// <summary>
    /// Keys of the last built overlay, status and next card; setting one to null forces the next
    /// render to rebuild that part.
    /// </summary>
    private object? _overlayKey, _statusKey, _nextKey;
    /// <summary>
    /// Stream id of the live channel the bar was last shown for, used to spot a zap.
    /// </summary>
    private long? _shownChannelId;
    /// <summary>
    /// Input mode: mouse moves and clicks set _mouse, taps set _touch, and any key clears both. The
    /// flags choose the hide delay, whether buttons grab focus and whether the back button shows.
    /// </summary>
    private bool _touch, _mouse;
    /// <summary>
    /// Count of auto-repeat events for the key held down, reset when another key arrives; SeekStep
    /// reads it.
    /// </summary>
    private int _repeat;
    private VirtualKey _repeatKey;
    /// <summary>
    /// Set by VodBar to its Refresh and cleared on every overlay rebuild, so the position timer
    /// only updates a bar that is on screen.
    /// </summary>
    private Action? _positionUpdate;
    /// <summary>
    /// Last mouse position relative to _root, used to ignore jitter and to hit-test the bar; null
    /// after the pointer leaves.
    /// </summary>
    private Windows.Foundation.Point? _lastPointer;
    private bool _cursorHidden;
    /// <summary>
    /// _exiting is set once by Exit and stops SetOverlay from taking focus back; _disposed turns
    /// OnState and Render into no-ops.
    /// </summary>
    private bool _exiting, _disposed;
    /// <summary>
    /// Episode progress subscription, alive only while the episodes panel is the built overlay.
    /// </summary>
    private IDisposable? _panelProgress;
    /// <summary>
    /// Measured widths of the VOD button row for levels 0 to 4, kept together with the button
    /// layout they were measured for.
    /// </summary>
    private (object Layout, double[] Widths)? _rowWidths;

    /// <summary>
    /// Builds the fixed elements (digit entry, notice and volume boxes), the timers and the input
    /// handlers, then subscribes to state. Rendering waits for Loaded, when the host can size the
    /// video and focus can be set.
    /// </summary>
    public PlayerView(PlayerController vm, PlayerHost host)
    {
        _vm = vm;
        _host = host;
        _state = vm.State.Value;

        // The view itself must be focusable to receive keys. Tab cycles inside it, and arrow keys
        // move focus between bar and panel buttons.
        IsTabStop = true;
        UseSystemFocusVisuals = false;
        TabFocusNavigation = KeyboardNavigationMode.Cycle;
        XYFocusKeyboardNavigation = XYFocusKeyboardNavigationMode.Enabled;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        Content = _root;
        AutomationProperties.SetAutomationId(this, "player");
        _ = Theme.Colors;

        // Channel number being typed: like a remote's digit entry
        _numberText = Dsl.Bold(Dsl.Text("", TextKind.DisplaySmall, Colors.White));
        // Large digits so the typed channel number reads from a distance; the box shows only while
        // NumberInput is not empty.
        _numberText.FontSize = 48;
        _numberBox = Dsl.Box(_numberText, Theme.Black(0.6f), radius: 10, padding: Dsl.Pad(20, 8));
        _numberBox.HorizontalAlignment = HorizontalAlignment.Right;
        _numberBox.VerticalAlignment = VerticalAlignment.Top;
        _numberBox.Margin = Dsl.Pad(40);
        _numberBox.Visibility = Visibility.Collapsed;
        _numberBox.IsHitTestVisible = false;

        // Notice for what the player could not do (seek, resume...) or a changed aspect.
        _noticeText = Dsl.Text("", TextKind.TitleSmall, Colors.White, maxLines: 2);
        _noticeBox = Dsl.Box(_noticeText, Theme.Black(0.72f), radius: Dsl.PillRadius, padding: Dsl.Pad(22, 10));
        _noticeBox.HorizontalAlignment = HorizontalAlignment.Center;
        _noticeBox.VerticalAlignment = VerticalAlignment.Top;
        _noticeBox.Margin = Dsl.Pad(0, 40, 0, 0);
        _noticeBox.Visibility = Visibility.Collapsed;
        _noticeBox.IsHitTestVisible = false; // never eats the surface's tap

        // Volume level, shown for a moment after a change.
        _volumeText = Dsl.Text("", TextKind.LabelLarge, Colors.White);
        _volumeBox = Dsl.Box(Dsl.HStack(8,
            Dsl.Center(Dsl.Icon("\uE767", 18, Colors.White)),
            Dsl.Center(_volumeText)), Theme.Black(0.7f), radius: Dsl.PillRadius, padding: Dsl.Pad(16, 8));
        _volumeBox.HorizontalAlignment = HorizontalAlignment.Right;
        _volumeBox.VerticalAlignment = VerticalAlignment.Top;
        _volumeBox.Margin = Dsl.Pad(0, 40, 40, 0);
        _volumeBox.Visibility = Visibility.Collapsed;
        _volumeBox.IsHitTestVisible = false;

        // Child order is the drawing order: the surface is at the bottom, then status, overlay,
        // next card, number, notice and volume, with the back button on top.
        _root.Children.Add(_surface);
        _root.Children.Add(_statusLayer);
        _root.Children.Add(_overlayLayer);
        _root.Children.Add(_nextCardHost);
        _root.Children.Add(_numberBox);
        _root.Children.Add(_noticeBox);
        _root.Children.Add(_volumeBox);
        _root.Children.Add(_topLeft);

        // Every timer runs on this thread's dispatcher queue, so its ticks can touch elements
        // directly.
        var dispatcher = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        _hideTimer = dispatcher.CreateTimer();
        _hideTimer.IsRepeating = false;
        // The tick runs only after the interval set by RestartHide, and each show or input
        // restarts the countdown.
        _hideTimer.Tick += (_, _) =>
        {
            // The bar keeps on screen while the pointer is over it.
            if (_mouse && _overlay is Overlay.Controls && PointerOverBar())
            {
                // The countdown restarts instead of hiding, so the bar stays for as long as the
                // pointer rests on it.
                RestartHide();
                return;
            }
            // Panels (channels, audio/subtitles) stay open until manually closed.
            if (_overlay is Overlay.Info or Overlay.Seek or Overlay.Controls) SetOverlay(Overlay.None);
            // The cursor hides once nothing is shown under mouse use, except while the error card
            // is up, because its buttons must stay clickable.
            if (_mouse && _overlay is Overlay.None && _state.Status is not PlayerStatus.Failed) SetCursorHidden(true);
        };

        _positionTimer = dispatcher.CreateTimer();
        _positionTimer.Interval = TimeSpan.FromMilliseconds(500);
        _positionTimer.Tick += (_, _) => _positionUpdate?.Invoke();
        // Started at once and never stopped until Dispose; when no VOD bar is built, the tick does
        // nothing.
        _positionTimer.Start();

        _clickTimer = dispatcher.CreateTimer();
        _clickTimer.IsRepeating = false;
        _clickTimer.Interval = TimeSpan.FromMilliseconds(260); // ~ the system DoubleClickTime
        // A tick means no second click arrived within 260 ms, so the click counts as single.
        _clickTimer.Tick += (_, _) => OnMouseClick();

        _volumeTimer = dispatcher.CreateTimer();
        _volumeTimer.IsRepeating = false;
        _volumeTimer.Interval = TimeSpan.FromMilliseconds(1500);
        // Hides the volume box after 1.5 s unless ShowVolume restarted the timer in between.
        _volumeTimer.Tick += (_, _) => _volumeBox.Visibility = Visibility.Collapsed;

        // Saving waits until the changes stop, not on each step.
        _volumeSave = dispatcher.CreateTimer();
        _volumeSave.IsRepeating = false;
        _volumeSave.Interval = TimeSpan.FromMilliseconds(800);
        // Reads the engine level at tick time, so after several quick steps only the final level
        // is saved.
        _volumeSave.Tick += (_, _) =>
        {
            var level = _host.Engine.Volume;
            AppScope.Launch(_ => App.Services.Prefs.SetVolume(level), "Player");
        };

        // Mouse: the bar shows when the pointer moves and hides again after a while
        _root.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler(OnPointerMoved), true);

        // Tap and double-tap go through one handler each, which tells mouse input apart from
        // touch.
        _surface.Tapped += OnTapped;
        _surface.DoubleTapped += OnDoubleTapped;
        // Marked handled so the right tap goes no further; it opens the same track panel as the T
        // key.
        _surface.RightTapped += (_, e) =>
        {
            e.Handled = true;
            Show(Overlay.Tracks); // Right click opens the track picker
        };
        // The wheel is caught on the root, so it works over the video and over the bars.
        _root.PointerWheelChanged += (_, e) =>
        {
            // With a panel open the wheel is left alone, so the panel's list can scroll.
            if (PanelOpen) return;
            var delta = e.GetCurrentPoint(_root).Properties.MouseWheelDelta;
            if (delta == 0) return;
            e.Handled = true;
            // Each wheel event moves the volume by 5 steps, whatever the size of its delta.
            ChangeVolume(delta > 0 ? 5 : -5);
        };
        // Forgetting the point makes PointerOverBar false, and the next move after re-entry wakes
        // the bar even at the same spot.
        _root.PointerExited += (_, _) => _lastPointer = null;

        // State is observed on the captured synchronization context so that OnState can touch
        // elements; without one it is observed as it comes.
        var ctx = SynchronizationContext.Current;
        _subscription = (ctx != null ? vm.State.On(ctx) : vm.State).Subscribe(OnState);

        Loaded += (_, _) =>
        {
            Focus(FocusState.Programmatic); // Without this keys never arrive on a desktop window
            // The host sizes the video only once the view has a real size, so resizing waits for
            // Loaded.
            _host.ApplyResize();
            Render();
            // Starts the first countdown, which hides the Info bar shown at open.
            RestartHide();
        };
        // A new size can change the VOD control level and the episodes panel width, so the overlay
        // is rendered again. RenderOverlay rebuilds only if its key changed.
        SizeChanged += (_, _) =>
        {
            _host.ApplyResize();
            Render();
        };
    }

    /// <summary>
    /// Can be called more than once; only the first call acts. It unhooks state, episode progress
    /// and timers, and restores the cursor.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _subscription.Dispose();
        _panelProgress?.Dispose();
        // Brings the cursor back in case the view was closed while it was hidden.
        SetCursorHidden(false);
        // The volume save timer is left out of this loop on purpose: it is handled below so that a
        // pending save is not lost.
        foreach (var timer in new[] { _hideTimer, _positionTimer, _clickTimer, _volumeTimer }) timer.Stop();
        // A change still waiting in the debounce is written now with the current engine level.
        if (_volumeSave.IsRunning)
        {
            _volumeSave.Stop();
            var level = _host.Engine.Volume;
            AppScope.Launch(_ => App.Services.Prefs.SetVolume(level), "Player");
        }
    }

    /// <summary>
    /// Receives each state push. It reacts to a channel change, an episode ending or a new resize
    /// mode, then renders. Pushes that arrive after Dispose are ignored.
    /// </summary>
    private void OnState(PlayerUiState state)
    {
        if (_disposed) return;
        var previous = _state;
        _state = state;
        // Channel change: the bar shows the new channel.
        var shown = state.DisplayChannel?.StreamId;
        // Only live playback compares channels. For example, zapping from stream 10 to stream 11
        // shows the bar once for 11, and later pushes for 11 do nothing here.
        if (state.IsLive && shown != _shownChannelId)
        {
            _shownChannelId = shown;
            // Keeps the control bar if it is up, and otherwise shows Info; an open panel is left
            // as it is.
            if (!PanelOpen) Show(_overlay == Overlay.Controls ? Overlay.Controls : Overlay.Info);
        }
        // Only on the change into Ended, and only with the episode list open, the controller is
        // asked to hold auto-play. Later pushes that are still Ended don't ask again.
        if (_overlay == Overlay.Episodes && state.Status is PlayerStatus.Ended && previous.Status is not PlayerStatus.Ended) _vm.HoldAutoPlay();
        // The host applies the new video sizing only when the mode actually changed between two
        // states.
        if (previous.ResizeMode != state.ResizeMode) _host.ApplyResize();
        Render();
    }

    /// <summary>
    /// Panels stay open until closed; every other overlay is a bar that times out, or None.
    /// </summary>
    private bool PanelOpen => _overlay is Overlay.Channels or Overlay.Tracks or Overlay.Episodes;

    /// <summary>
    /// Switches the overlay and starts the hide countdown that fits it; most input paths go through
    /// here.
    /// </summary>
    private void Show(Overlay overlay)
    {
        SetOverlay(overlay);
        RestartHide();
    }

    /// <summary>
    /// Changes the overlay without touching the hide timer. It forces a rebuild on change and takes
    /// focus back to the view when a bar or nothing is left.
    /// </summary>
    private void SetOverlay(Overlay overlay)
    {
        var changed = _overlay != overlay;
        _overlay = overlay;
        // Opening the episode list after playback ended also holds auto-play, matching the check
        // in OnState for the opposite order.
        if (changed && overlay == Overlay.Episodes && _state.Status is PlayerStatus.Ended) _vm.HoldAutoPlay();
        if (changed)
        {
            // Clearing the key makes RenderOverlay build the new overlay even if other state is
            // unchanged.
            _overlayKey = null;
            Render();
        }
        // Panel or bar closed: focus returns to the player, the remote has something to listen to.
        if (!_exiting && overlay is Overlay.None or Overlay.Info or Overlay.Seek && IsLoaded && !FocusInside(_root)) Focus(FocusState.Programmatic);
        // Focus left on a removed button of the bar: it returns to the player.
        if (!_exiting && overlay is Overlay.None or Overlay.Info or Overlay.Seek && FocusInside(_overlayLayer))
            Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Always stops the countdown, and restarts it only for a bar, or for mouse use with nothing
    /// shown (so the cursor can hide). Intervals are 4 s for Info and Seek, and 4 s with a mouse or
    /// 6 s otherwise for Controls.
    /// </summary>
    private void RestartHide()
    {
        _hideTimer.Stop();
        if (_overlay is not (Overlay.Info or Overlay.Seek or Overlay.Controls) && !(_mouse && _overlay is Overlay.None)) return;
        // The remote keeps the controls longer than the mouse.
        _hideTimer.Interval = TimeSpan.FromMilliseconds(_overlay == Overlay.Controls
            ? (_mouse ? 4000 : 6000)
            : 4000);
        _hideTimer.Start();
    }

    /// <summary>
    /// True when the last known mouse position lies over any element of the overlay layer. With no
    /// known position, or when the view is not in a window, the result is false.
    /// </summary>
    private bool PointerOverBar()
    {
        if (_lastPointer is not { } point || XamlRoot == null) return false;
        // The point is stored relative to _root and is converted to window coordinates, which the
        // hit test expects.
        var screen = _root.TransformToVisual(null).TransformPoint(point);
        return VisualTreeHelper.FindElementsInHostCoordinates(screen, _overlayLayer).Any();
    }

    /// <summary>
    /// Repeated calls with the same value do nothing, so the cursor is assigned only on a real
    /// change.
    /// </summary>
    private void SetCursorHidden(bool hidden)
    {
        if (hidden == _cursorHidden) return;
        _cursorHidden = hidden;
        // A null ProtectedCursor returns the element to the default cursor.
        ProtectedCursor = hidden ? BlankCursor.Get() : null;
    }

    /// <summary>
    /// True when the focused element lies inside the given element. The view itself never counts,
    /// so focus resting on the player is treated as outside any bar.
    /// </summary>
    private bool FocusInside(DependencyObject element) =>
        XamlRoot != null && Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(XamlRoot) is DependencyObject focused
        && Dsl.IsDescendantOf(focused, element) && !ReferenceEquals(focused, this);

    /// <summary>
    /// Redraws from the stored state. Status, overlay and next card check their own keys, while the
    /// digit box, notice and back button are cheap and set on every call.
    /// </summary>
    private void Render()
    {
        if (_disposed) return;
        var state = _state;
        RenderStatus(state);
        RenderOverlay(state);
        RenderNextCard(state);

        _numberText.Text = state.NumberInput;
        _numberBox.Visibility = (state.NumberInput.Length > 0).ToVisibility();

        // Each notice maps to one localized string, and the aspect notice names the current resize
        // mode. No notice gives an empty text with the box collapsed.
        _noticeText.Text = state.Notice switch
        {
            PlayerNotice.SeekUnsupported => Dsl.S("player_seek_unsupported"),
            PlayerNotice.ResumeUnsupported => Dsl.S("player_resume_unsupported"),
            PlayerNotice.ExternalMissing => Dsl.S("player_external_missing"),
            PlayerNotice.Aspect => Dsl.S("player_aspect_notice", Dsl.S(state.ResizeMode switch
            {
                ResizeMode.Fill => "player_aspect_state_fill",
                ResizeMode.Zoom => "player_aspect_state_zoom",
                _ => "player_aspect_state_fit"
            })),
            _ => ""
        };
        _noticeBox.Visibility = state.Notice.HasValue.ToVisibility();

        // The back button exists only with mouse or touch and the control bar up; once added it
        // stays until that ends, and it is not rebuilt on every render.
        var controls = (_touch || _mouse) && _overlay is Overlay.Controls;
        if (controls && _topLeft.Children.Count == 0)
        {
            var back = Buttons.IconButton("\uE72B", Dsl.S("action_back"), Exit, 48, null, true);
            back.IsTabStop = false; // Arrow travel serves the remote: tap the button, arrows move on
            _topLeft.Children.Add(back);
        }
        else if (!controls)
        {
            _topLeft.Children.Clear();
        }
    }

    /// <summary>
    /// Fills the status layer from the playback status. The layer stays empty for statuses with no
    /// case below.
    /// </summary>
    private void RenderStatus(PlayerUiState s)
    {
        // Status is rebuilt only on change, so the spinner doesn't restart on every render.
        var statusKey = (s.Status, s.UsingFallbackFormat);
        // Comparing the boxed tuple with the stored key skips the rebuild when status and fallback
        // flag compare equal to the last ones.
        if (Equals(statusKey, _statusKey)) return;
        _statusKey = statusKey;

        _statusLayer.Children.Clear();
        _statusLayer.IsHitTestVisible = s.Status is PlayerStatus.Failed; // the retry button is pressable; the rest is not
        switch (s.Status)
        {
            case PlayerStatus.Loading or PlayerStatus.Buffering:
                _statusLayer.Children.Add(Dsl.Center(States.Spinner(52)));
                break;
            case PlayerStatus.Reconnecting r:
                // The message carries the attempt count and the maximum, for example attempt 2 of
                // 5.
                var label = Dsl.Text(Dsl.S("player_reconnecting", r.Attempt, r.Max), TextKind.TitleMedium, Colors.White);
                label.HorizontalAlignment = HorizontalAlignment.Center;
                var shown = Dsl.VStack(14, Dsl.Center(States.Spinner(48)), label);
                // The fallback hint appears only while reconnecting, and the key includes the flag
                // so the hint shows when the flag turns on.
                if (s.UsingFallbackFormat)
                {
                    var hint = Dsl.Text(Dsl.S("player_fallback_format"), TextKind.BodySmall, Theme.White(0.7f));
                    hint.HorizontalAlignment = HorizontalAlignment.Center;
                    shown.Children.Add(hint);
                }
                _statusLayer.Children.Add(Dsl.Center(shown));
                break;
            case PlayerStatus.Failed failed:
                _statusLayer.Children.Add(ErrorCard(failed.Error));
                break;
        }
    }

    /// <summary>
    /// Centered error card with the error text and two actions: reinstall for an unavailable player
    /// (through the updater, if there is one) or retry for any other error, plus a close button
    /// that leaves the player.
    /// </summary>
    private FrameworkElement ErrorCard(AppError error)
    {
        var c = Theme.Colors;

        // Error with a way out on the same screen.
        var retry = error is AppError.PlayerUnavailable
            ? Buttons.Button(Dsl.S("win_reinstall"), () => App.Updater?.Reinstall(), "\uE896", TvButtonStyle.Primary)
            : Buttons.Button(Dsl.S("action_retry"), _vm.Retry, "\uE72C", TvButtonStyle.Primary);
        var close = Buttons.Button(Dsl.S("action_close"), Exit, style: TvButtonStyle.Secondary);
        var title = Dsl.Text(Dsl.S("player_error_title"), TextKind.HeadlineSmall);
        var body = Dsl.Text(States.ErrorText(error), TextKind.BodyLarge, c.Muted, maxLines: 4);
        foreach (var tb in new[] { title, body }) { tb.HorizontalAlignment = HorizontalAlignment.Center; tb.TextAlignment = TextAlignment.Center; }
        var row = Dsl.HStack(12, retry, close);
        row.HorizontalAlignment = HorizontalAlignment.Center;
        var card = new Border
        {
            MaxWidth = 520,
            Background = Theme.Brush(c.Surface, 0.96f),
            CornerRadius = new CornerRadius(Theme.Dimens.RadiusLarge),
            Padding = Dsl.Pad(28),
            Child = Dsl.VStack(8, title, body, Dsl.Margin(row, 0, 12, 0, 0))
        };
        // Remote: focus lands on the primary action
        retry.Loaded += (_, _) => { if (!_mouse && !_touch) retry.Focus(FocusState.Programmatic); };
        return Dsl.Center(card);
    }

    /// <summary>
    /// Offers the next episode once playback ended, unless the episode list is open. The card is
    /// keyed by episode id, so it is built, and its button focused, once per episode.
    /// </summary>
    private void RenderNextCard(PlayerUiState s)
    {
        var next = s.Status is PlayerStatus.Ended && _overlay != Overlay.Episodes ? s.NextEpisode : null;
        // For example, ending with next episode 42 builds the card once, and later pushes with 42
        // stop here. Opening the episode list turns next into null, which clears the card.
        if (Equals(next?.Id, _nextKey)) return;
        _nextKey = next?.Id;
        _nextCardHost.Children.Clear();
        if (next is null) return;
        var c = Theme.Colors;
        var play = Buttons.Button(Dsl.S("action_play"), _vm.PlayNextEpisode, "\uE893", TvButtonStyle.Primary);
        play.HorizontalAlignment = HorizontalAlignment.Left;
        var card = new Border
        {
            Margin = Dsl.Pad(40),
            Width = 380,
            Background = Theme.Brush(c.Surface, 0.96f),
            CornerRadius = new CornerRadius(Theme.Dimens.RadiusLarge),
            Padding = Dsl.Pad(20),
            Child = Dsl.VStack(12, Dsl.Text(Dsl.S("player_up_next", TextUtil.EpisodeCode(next.Season, next.EpisodeNum) + " " + next.Title), TextKind.TitleSmall, maxLines: 2), play)
        };
        _nextCardHost.Children.Add(card);
        // Focus waits for Loaded because a button that is not yet in the tree cannot take it.
        play.Loaded += (_, _) => play.Focus(FocusState.Programmatic); // Without focus the card could not be reached
    }

    /// <summary>
    /// Rebuilds the overlay layer only when the tuple for the current overlay differs from the last
    /// one. The tuple holds exactly the values that overlay shows, so an unrelated state push
    /// leaves the built bar or panel and its focus alone.
    /// </summary>
    private void RenderOverlay(PlayerUiState s)
    {
        var muted = _host.Engine.Muted;
        var full = App.Window?.IsFullScreen == true;
        // The condense level is measured only for the VOD control bar; the other bars never show
        // the button row and use 0.
        var level = _overlay == Overlay.Controls && !s.IsLive ? ControlsLevel(s) : 0;
        // The live bar follows channel, EPG, favorite, input mode, mute and fullscreen. The VOD
        // bars add the item, the episode neighbours, the condense level, play-when-ready and the
        // end of playback. The panels follow their own lists, the episodes panel also its width,
        // and None depends on the overlay alone.
        var key = _overlay is Overlay.Info or Overlay.Controls && s.IsLive
            ? (object)(_overlay, s.DisplayChannel?.StreamId, s.Epg, s.IsFavorite, _touch || _mouse, muted, full)
            : _overlay is Overlay.Info or Overlay.Seek or Overlay.Controls
                ? (object)(_overlay, s.Item, s.IsFavorite, (s.PreviousEpisode?.Id, s.NextEpisode?.Id,
                    s.Series != null, level), _host.Engine.PlayWhenReady, s.Status is PlayerStatus.Ended, _touch || _mouse, muted, full)
                : _overlay == Overlay.Channels ? (object)(_overlay, s.Channels, s.DisplayChannel?.StreamId)
                : _overlay == Overlay.Tracks ? (object)(_overlay, s.AudioTracks, s.TextTracks, s.SubtitlesOff,
                    s.ResizeMode, s.IsFavorite)
                : _overlay == Overlay.Episodes ? (object)(_overlay, s.Series, PlayingListedId(s), EpisodesPanelWidth)
                : _overlay;
        if (Equals(key, _overlayKey)) return;
        _overlayKey = key;

        // The focused button keeps its focus in the rebuilt content, found by its automation id.
        var focused = XamlRoot != null && Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(XamlRoot) is FrameworkElement element
            && Dsl.IsDescendantOf(element, _overlayLayer)
            ? AutomationProperties.GetAutomationId(element) : null;
        _overlayLayer.Children.Clear();
        // Old episode progress and the old seek-bar refresh belong to the content being removed,
        // so both are dropped before the new content is built.
        _panelProgress?.Dispose();
        _panelProgress = null;
        _positionUpdate = null;
        // Info and Controls pick the live or the VOD bar from the state, and Seek always uses the
        // VOD bar. The episode list needs series details; without them, and for None, nothing is
        // built.
        FrameworkElement? content = _overlay switch
        {
            Overlay.Info => s.IsLive ? LiveBar(s, false) : VodBar(s, false),
            Overlay.Seek => VodBar(s, false),
            Overlay.Controls => s.IsLive ? LiveBar(s, true) : VodBar(s, true, level),
            Overlay.Channels => ChannelPanel(s),
            Overlay.Tracks => TracksPanel(s),
            Overlay.Episodes => s.Series is { } series ? EpisodesOverlay(s, series) : null,
            _ => null
        };
        if (content is null) return;

        _overlayLayer.Children.Add(content);
        // After the new content loads, focus goes to the first control whose automation id matches
        // the one focused before the rebuild, if there is one.
        if (!string.IsNullOrEmpty(focused))
            content.Loaded += (_, _) =>
                Dsl.Descendants(content).OfType<Control>().FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == focused)?.Focus(FocusState.Programmatic);
    }

    // Bars over the video stay dark: a light theme falls back to the dark palette.
    private static Palette BarColors => Theme.Colors.IsLight ? Palettes.Dark : Theme.Colors;

    // Bar frame by UI style: modern fades into the picture, mag has a highlight line on top, classic is a framed card at the bottom.
    private static FrameworkElement BarFrame(UIElement content, double topPadding)
    {
        // BarColors keeps the bars dark even under a light theme. topPadding is used only by the
        // modern frame, where it is the height of its fade.
        var c = BarColors;
        switch (Theme.Style)
        {
            case UiStyle.Classic:
                return new Border
                {
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = Dsl.Pad(ClassicBarMargin, ClassicBarPadding),
                    Background = Theme.Brush(c.FromLook ? c.PlayerBar : c.Surface, 0.92f),
                    BorderBrush = Theme.Brush(Theme.White(0.2f)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Padding = Dsl.Pad(ClassicBarPadding, 20),
                    Child = content
                };
            case UiStyle.Mag:
                var mag = new Grid { VerticalAlignment = VerticalAlignment.Bottom };
                mag.Children.Add(new Border
                {
                    Background = Theme.Vertical((0, Palette.WithAlpha(c.Bar, 0.95f)), (1, Palette.WithAlpha(c.BarDeep, 0.96f))),
                    Padding = Dsl.Pad(MagBarPadding, 18),
                    Child = content
                });
                mag.Children.Add(new Border { Height = 3, Background = Theme.Brush(c.Highlight), VerticalAlignment = VerticalAlignment.Top });
                return mag;
            default:
                var modern = new Border { VerticalAlignment = VerticalAlignment.Bottom };
                // The gradient runs from fully transparent at the top to 92% of the bar color at
                // the bottom, so the video shows through above the text.
                modern.Background = Theme.Vertical((0, Colors.Transparent), (0.35, Palette.WithAlpha(c.PlayerBar, 0.75f)), (1, Palette.WithAlpha(c.PlayerBar, 0.92f)));
                modern.Padding = new Thickness(ModernBarPadding, topPadding, ModernBarPadding, 32);
                modern.Child = content;
                return modern;
        }
    }

    /// <summary>
    /// Horizontal space the frame takes from the view width. Classic is 2 × 36 margin + 2 × 28
    /// padding = 128, rounded to 130; mag is 2 × 40 = 80; modern is 2 × 48 = 96.
    /// </summary>
    private static double BarInsetH => Theme.Style switch { UiStyle.Classic => 130, UiStyle.Mag => 80, _ => 96 };

    /// <summary>
    /// Styled channel number for the live bar; a number of zero or less gives null.
    /// </summary>
    private static FrameworkElement? ChannelNumber(int num)
    {
        if (num <= 0) return null;
        var c = BarColors;
        return Theme.Style switch
        {
            UiStyle.Classic => Dsl.Center(Dsl.Text(num.ToString(), TextKind.HeadlineSmall, c.Highlight)),
            UiStyle.Mag => Dsl.Center(Dsl.Box(Dsl.Bold(Dsl.Text(num.ToString(), TextKind.HeadlineSmall, c.BarDeep)),
                c.Highlight, radius: 3, padding: Dsl.Pad(12, 2))),
            _ => Dsl.Center(Dsl.Text(num.ToString(), TextKind.HeadlineSmall, c.PrimaryBright))
        };
    }

    /// <summary>
    /// Icon button for the bars with an automation id, which RenderOverlay and FocusFirst use to
    /// find it again. The wrapped click restarts the hide countdown while the control bar is up, so
    /// using a button keeps the bar.
    /// </summary>
    private TvSurface Button(string id, string glyph, string label, Action onClick, double size = 52)
    {
        var b = Buttons.IconButton(glyph, label, () => { onClick(); if (_overlay == Overlay.Controls) RestartHide(); }, size, null, true);
        AutomationProperties.SetAutomationId(b, id);
        b.FocusOnPointer = false; // A click doesn't move the focus away from where the remote left it
        return b;
    }

    // Window buttons: fullscreen and mute — also the only way to exit a borderless fullscreen on touch.
    private IEnumerable<UIElement> WindowButtons()
    {
        // Built lazily: mute and fullscreen state are read when the caller enumerates, which here
        // is while the row is built.
        var muted = _host.Engine.Muted;
        yield return Button("mute", muted ? "\uE74F" : "\uE767",
            Dsl.S(muted ? "win_unmute" : "win_mute"), () => SetMuted(!_host.Engine.Muted));
        var full = App.Window?.IsFullScreen == true;
        yield return Button("fullscreen", full ? "\uE73F" : "\uE740",
            Dsl.S(full ? "win_exit_fullscreen" : "win_fullscreen"), ToggleFullScreen);
    }

    /// <summary>
    /// Live bar: logo, number, name and EPG with a progress line, plus a button row when controls
    /// is true. A state without a display channel gives no bar.
    /// </summary>
    private FrameworkElement? LiveBar(PlayerUiState s, bool controls)
    {
        if (s.DisplayChannel is not { } channel) return null;
        var c = BarColors;
        var style = Theme.Style;
        var now = Clock.Now;
        // Programs are taken in list order. For example, if 20:00–21:00 is live now, the next
        // entry is the first one starting at 21:00 or later. With nothing live, it is the first
        // one starting at or after the current time.
        var current = s.Epg.FirstOrDefault(p => p.IsLive(now));
        var next = s.Epg.FirstOrDefault(p => p.Start >= (current?.End ?? now));
        // Only the modern style carries the live badge.
        var badge = style == UiStyle.Modern ? Buttons.LiveBadge(null) : null;
        var infoRow = Dsl.HStack(12, ChannelNumber(channel.Num),
            Dsl.Center(Dsl.Text(channel.Name, TextKind.HeadlineSmall, Colors.White)), badge);
        var info = Dsl.VStack(4, infoRow);
        if (current is not null)
        {
            info.Children.Add(Dsl.Margin(Dsl.Text($"{Format.Time(current.Start)} – {Format.Time(current.End)}   " + current.Title,
                TextKind.TitleMedium, Colors.White), 0, 2, 0, 0));
            // The line shows the share of the current program already played and gets a fixed 640
            // px width.
            var bar = Media.ProgressLine(current.Progress(now), c.Progress, 4, Theme.White(0.18f));
            bar.MaxWidth = 640; bar.HorizontalAlignment = HorizontalAlignment.Left; bar.Width = 640;
            info.Children.Add(Dsl.Margin(bar, 0, 6, 0, 6));
        }
        else info.Children.Add(Dsl.Text(Dsl.S("live_no_epg"), TextKind.BodyMedium, Theme.White(0.7f)));
        if (next is not null) info.Children.Add(Dsl.Text($"{Dsl.S("live_next")}: {Format.Time(next.Start)}  {next.Title}",
            TextKind.BodyMedium, Theme.White(0.75f)));

        // Clock at the top right; white in the modern style, the highlight color otherwise.
        var clock = SectionScaffold.ClockText(style == UiStyle.Mag, style == UiStyle.Modern ? Colors.White : c.Highlight);
        clock.VerticalAlignment = VerticalAlignment.Top;
        // Three columns: logo, the info stack taking the remaining width, and the clock.
        var grid = Dsl.Grid("Auto,*,Auto", null);
        grid.ColumnSpacing = 20;
        Dsl.Add(grid,
            Dsl.At(
                Dsl.Align(
                    Media.ChannelLogo(channel.Logo, channel.Name, style == UiStyle.Mag ? 72 : 84),
                    HorizontalAlignment.Stretch,
                    VerticalAlignment.Center),
                row: 0, column: 0, rowSpan: 1, columnSpan: 1),
            Dsl.At(Dsl.Align(info, HorizontalAlignment.Stretch, VerticalAlignment.Center), row: 0, column: 1, rowSpan: 1, columnSpan: 1),
            Dsl.At(clock, row: 0, column: 2, rowSpan: 1, columnSpan: 1));
        var content = Dsl.VStack(14, grid);
        if (controls)
        {
            var row = Dsl.HStack(14,
                Button("channels", "\uE8FD", Dsl.S("player_channel_list"), OpenChannelList),
                Button("prev", "\uE892", Dsl.S("player_prev_channel"), () => _vm.Zap(-1)),
                Button("next", "\uE893", Dsl.S("player_next_channel"), () => _vm.Zap(1)),
                new Border { Width = 18 },
                Button("audio", "\uE8D6", Dsl.S("player_audio"), () => Show(Overlay.Tracks)),
                Button("subtitles", "\uE7F0", Dsl.S("player_subtitles"), () => Show(Overlay.Tracks)),
                Button("aspect", "\uE799", Dsl.S("player_aspect"), _vm.CycleResizeMode),
                Button("favorite", s.IsFavorite ? "\uEB51" : "\uEB52", Dsl.S(s.IsFavorite ? "action_favorite_remove" : "action_favorite_add"), _vm.ToggleFavorite));
            row.Children.Add(new Border { Width = 18 });
            foreach (var b in WindowButtons()) row.Children.Add(b);
            content.Children.Add(row);
            // Only under remote input the first button of the row takes focus; with mouse or
            // touch, focus is left where it was.
            if (!_touch && !_mouse) FocusFirst(row);
        }
        // 64 px gives the modern fade room above the logo and text.
        return BarFrame(content, 64);
    }

    /// <summary>
    /// VOD bar: title, subtitle, seek bar and times, plus the button row when interactive. It also
    /// installs the refresh that the position timer calls every 500 ms.
    /// </summary>
    private FrameworkElement? VodBar(PlayerUiState s, bool interactive, int level = 0)
    {
        var c = BarColors;
        var engine = _host.Engine;
        // The subtitle names series and episode code for an episode, channel and start time for a
        // catch-up program, and is absent otherwise.
        var subtitle = s.Item is PlaybackItem.SeriesEpisode ep ? ep.Series.Name + " · " + TextUtil.EpisodeCode(ep.Episode.Season, ep.Episode.EpisodeNum)
            : s.Item is PlaybackItem.Catchup cu ? cu.Channel.Name + " · " + Format.Time(cu.Program.Start) : null;
        var accent = c.FromLook ? c.Progress : Theme.Style == UiStyle.Modern ? c.Primary : c.Highlight;
        var info = Dsl.VStack(0, Dsl.Text(s.Item?.Title, TextKind.HeadlineSmall, Colors.White, maxLines: 1));
        if (subtitle is not null) info.Children.Add(Dsl.Text(subtitle, TextKind.BodyMedium, Theme.White(0.75f), maxLines: 1));
        TextBlock elapsed = null!, remaining = null!;
        elapsed = Dsl.Text("", TextKind.LabelMedium, Theme.White(0.85f));
        remaining = Dsl.Text("", TextKind.LabelMedium, Theme.White(0.85f));
        var timeRow = Dsl.Grid("Auto,*,Auto", null);
        Dsl.Add(timeRow, Dsl.At(elapsed, row: 0, column: 0, rowSpan: 1, columnSpan: 1), Dsl.At(remaining, row: 0, column: 2, rowSpan: 1, columnSpan: 1));
        timeRow.Margin = Dsl.Pad(0, 6, 0, 0);

        SeekBar seek = null!;
        // Holds the dragged position while scrubbing, so the timer's refreshes show the thumb and
        // not the engine position; it is null when no drag is in progress.
        long? scrubMs = null;
        seek = new SeekBar(accent, interactive);
        seek.Margin = Dsl.Pad(0, 12, 0, 0);

        // Reads duration and position on each call. For example, 900,000 of 3,600,000 ms gives
        // fraction 0.25 and a remaining time of 2,700,000 ms shown with a minus sign. With a
        // duration of zero or less, the bar sits at 0 and the remaining time is blank.
        void Refresh()
        {
            var total = engine.Duration;
            var position = scrubMs ?? engine.Position;
            var can = total > 0;
            seek.Fraction = can ? (double)position / total : 0;
            elapsed.Text = Format.Clock(position);
            remaining.Text = can ? "-" + Format.Clock(Math.Max(0, total - position)) : "";
        }

        // While dragging, the fraction becomes milliseconds, for example 0.5 of 3,600,000 is
        // 1,800,000, and is only displayed. The drag also keeps the bar from hiding.
        seek.Scrub += f => { if (engine.Duration > 0) scrubMs = (long)(f * engine.Duration); Refresh(); RestartHide(); };
        // On release the controller seeks to the computed position, and the scrub value is cleared
        // so the engine position takes over again.
        seek.Seek += f => { if (engine.Duration > 0) _vm.SeekTo((long)(f * engine.Duration)); scrubMs = null; Refresh(); RestartHide(); };

        Refresh();
        // From now on the position timer calls this Refresh, until the next overlay rebuild clears
        // it.
        _positionUpdate = Refresh;

        info.Children.Add(seek);
        info.Children.Add(timeRow);
        if (interactive)
        {
            var row = VodButtons(s, level);
            info.Children.Add(Dsl.Margin(row, 0, 14, 0, 0));
            // Remote users land on play/pause, the most likely next action.
            if (!_touch && !_mouse) FocusFirst(row, "play");
        }
        return BarFrame(info, 56);
    }

    /// <summary>Buttons of the VOD bar; level 0..4 condenses the row for narrow windows: the episode buttons turn
    /// icon-only one by one, then the spacing tightens. The level comes from the measured width of these rows.</summary>
    private StackPanel VodButtons(PlayerUiState s, int level)
    {
        // The play/pause glyph shows pause only while the engine wants to play and playback has
        // not ended.
        var playing = _host.Engine.PlayWhenReady && s.Status is not PlayerStatus.Ended;
        // At level 4, gaps shrink from 14 to 10 px and spacers from 18 to 6 px.
        var condensed = level >= 4;
        var row = Dsl.HStack(condensed ? 10 : 14,
            Button("rewind", "\uEB9E", Dsl.S("win_rewind"), () => _vm.SeekBy(-10_000)),
            Button("play", playing ? "\uE769" : "\uE768", Dsl.S(playing ? "win_pause" : "action_play"), _vm.TogglePlayPause, 60),
            Button("forward", "\uEB9D", Dsl.S("win_forward"), () => _vm.SeekBy(10_000)),
            new Border { Width = condensed ? 6 : 18 },
            Button("audio", "\uE8D6", Dsl.S("player_audio"), () => Show(Overlay.Tracks)),
            Button("subtitles", "\uE7F0", Dsl.S("player_subtitles"), () => Show(Overlay.Tracks)),
            Button("aspect", "\uE799", Dsl.S("player_aspect"), _vm.CycleResizeMode));
        row.VerticalAlignment = VerticalAlignment.Center;
        // Favorite appears only for a movie item; series episodes and catch-up have no favorite
        // button in this row.
        if (s.Item is PlaybackItem.Vod) row.Children.Add(Button("favorite", s.IsFavorite ? "\uEB51" : "\uEB52",
            Dsl.S(s.IsFavorite ? "action_favorite_remove" : "action_favorite_add"), _vm.ToggleFavorite));
        // Icon-only from level 1 for previous, level 2 for all episodes and level 3 for next, so
        // each step saves one label.
        if (s.PreviousEpisode is not null) row.Children.Add(EpisodeButton("previousEpisode", "\uE892", Dsl.S("player_previous_episode"), _vm.PlayPreviousEpisode, level >= 1));
        if (s.NextEpisode is not null) row.Children.Add(EpisodeButton("nextEpisode", "\uE893", Dsl.S("player_next_episode"), _vm.PlayNextEpisode, level >= 3));
        if (s.Series is not null) row.Children.Add(EpisodeButton("allEpisodes", "\uE8FD", Dsl.S("player_all_episodes"), () => Show(Overlay.Episodes), level >= 2));
        row.Children.Add(new Border { Width = condensed ? 6 : 18 });
        foreach (var b in WindowButtons()) row.Children.Add(b);
        return row;
    }

    // Episode buttons carry their text while the row has room; without it they become icons and the text
    // stays with screen readers as the name.
    private TvSurface EpisodeButton(string id, string glyph, string label, Action onClick, bool iconOnly)
    {
        // Icon-only mode reuses the round bar button, with the label as its accessible name.
        if (iconOnly) return Button(id, glyph, label, onClick);
        var b = Buttons.Button(label, onClick, glyph, TvButtonStyle.Secondary, true, true);
        AutomationProperties.SetAutomationId(b, id);
        b.VerticalAlignment = VerticalAlignment.Center;
        b.FocusOnPointer = false; // A click doesn't move the focus away from where the remote left it
        return b;
    }

    /// <summary>0 = full bar; 1-3 turn the episode buttons into icons; 4 also tightens the spacing.
    /// The first level whose measured row fits the window is taken; the rows are measured as they are built for display.</summary>
    private int ControlsLevel(PlayerUiState s)
    {
        // Each level's row width is compared with the usable width. For example, with a view 1000
        // px wide in modern style that leaves 904 px, and widths of 1100, 1000, 950, 900 and 850
        // give level 3.
        var available = ActualWidth - BarInsetH;
        // Before layout, the width is zero or less, and the full bar is used.
        if (available <= 0) return 0;

        // The widths depend on which buttons are in the row and on the style; they are measured once per layout.
        var layout = (s.Item is PlaybackItem.Vod, s.PreviousEpisode != null, s.NextEpisode != null, s.Series != null, Theme.Style);
        (object Layout, double[] Widths) widths;
        // Widths are reused while the same buttons appear in the same style; any other layout
        // measures again.
        if (_rowWidths is var cached && cached != null && Equals(cached.Value.Layout, layout)) widths = cached.Value;
        else
        {
            var measured = new double[5];
            for (var i = 0; i < 5; i++)
            {
                // Each level builds a throwaway row and measures it unconstrained, giving its
                // natural width.
                var row = VodButtons(s, i);
                row.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
                measured[i] = row.DesiredSize.Width;
            }
            widths = (layout, measured);
            _rowWidths = widths;
        }
        // The first level whose row fits wins. If none fits, the most condensed level, 4, is used
        // anyway.
        for (var i = 0; i < 5; i++) if (widths.Widths[i] <= available) return i;
        return 4;
    }

    /// <summary>Focuses the given button of the row, or its first one, once the row is loaded.</summary>
    private static void FocusFirst(Panel buttons, string? id = null)
    {
        // Focus waits for Loaded so the controls are in the tree. If no control has the given id,
        // the first control of the row is used.
        buttons.Loaded += (_, _) =>
            (buttons.Children.OfType<Control>().FirstOrDefault(c => id == null || AutomationProperties.GetAutomationId(c) == id)
             ?? buttons.Children.OfType<Control>().FirstOrDefault())?.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Channel list panel on the left, built from the state's channels, with the playing channel
    /// marked and focused.
    /// </summary>
    private FrameworkElement ChannelPanel(PlayerUiState s)
    {
        var c = Theme.Colors;
        var currentId = s.DisplayChannel?.StreamId;
        var classic = Theme.Style is UiStyle.Classic;
        var list = new FocusList<Channel>(ListKind.Vertical, (_, channel) =>
        {
            var current = channel.StreamId == currentId;
            // A channel with number zero or less shows an empty cell, so names stay aligned.
            var num = Dsl.Center(Dsl.Size(Dsl.Text(channel.Num > 0 ? channel.Num.ToString() : "", TextKind.LabelLarge, c.Muted), 36, double.NaN));
            var name = Dsl.Text(channel.Name, TextKind.TitleSmall, classic ? Buttons.ClassicRowText(current) : c.Foreground);
            var grid = Dsl.Grid("Auto,Auto,*", null); // number, logo, name
            grid.ColumnSpacing = 12;
            Dsl.Add(grid,
                Dsl.At(num, row: 0, column: 0, rowSpan: 1, columnSpan: 1),
                Dsl.At(Dsl.Center(Media.ChannelLogo(channel.Logo, channel.Name, 38)), row: 0, column: 1, rowSpan: 1, columnSpan: 1),
                Dsl.At(Dsl.Align(name, HorizontalAlignment.Stretch, VerticalAlignment.Center), row: 0, column: 2, rowSpan: 1, columnSpan: 1));
            grid.Margin = Dsl.Pad(10, 0);
            // Classic style uses its own row element and its own text color for the current row;
            // the other styles mark the current tile as selected.
            var tile = classic ? Buttons.ClassicRow(() => PickChannel(channel), grid)
                : new TvSurface { Click = () => PickChannel(channel), FocusedScale = 1.02f, Radius = Theme.Dimens.RadiusSmall, Content = grid };
            if (!classic) tile.SetSelected(current);
            if (current && !classic) name.Foreground = Theme.Brush(c.SelectionText);
            tile.Height = 56;
            AutomationProperties.SetName(tile, channel.Name);
            return tile;
        }, 6, 160, 280, Dsl.Pad(16, 4));
        list.Items = s.Channels;
        var index = 0;
        // Finds the playing channel's index, or 0 if it is not in the list, for example when the
        // list is empty.
        for (var i = 0; i < s.Channels.Count; i++) if (s.Channels[i].StreamId == currentId) { index = i; break; }
        list.Remember(index); // Reopening — from the same position, not the top of the list
        // Focus comes after Loaded: a synchronous FocusIndex at open could not find the row in XamlRoot.
        list.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() => list.FocusIndex(index, FocusState.Programmatic));
        // A 420 px panel on the left edge, so most of the video stays visible.
        var panel = new Border { Width = 420, HorizontalAlignment = HorizontalAlignment.Left, Background = Theme.Brush(c.Surface, 0.96f), Padding = Dsl.Pad(0, 20), Child = list };
        panel.Tapped += (_, e) => e.Handled = true; // A tap on the panel doesn't reach the surface behind and close it
        return panel;
    }

    /// <summary>
    /// Starts the chosen channel and closes the panel. OnState then shows the bar for the new
    /// channel once the state reports it.
    /// </summary>
    private void PickChannel(Channel channel)
    {
        _vm.PlayChannel(channel);
        SetOverlay(Overlay.None);
    }

    /// <summary>
    /// Right-side panel with audio tracks, subtitles, aspect modes and, where it applies, favorite.
    /// Each row is built by the local row function.
    /// </summary>
    private FrameworkElement TracksPanel(PlayerUiState s)
    {
        var c = Theme.Colors;
        var col = Dsl.VStack(8);
        TvSurface? first = null;
        // Each tile shows a check icon when selected. The first tile built is kept so that it can
        // take focus when the panel opens.
        TvSurface row(string label, bool selected, Action onClick)
        {
            var content = Dsl.Grid("*,Auto", null);
            var text = Dsl.Align(Dsl.Text(label, TextKind.LabelLarge), HorizontalAlignment.Stretch, VerticalAlignment.Center);
            Dsl.Add(content, Dsl.At(text, row: 0, column: 0, rowSpan: 1, columnSpan: 1));
            if (selected) Dsl.Add(content, Dsl.At(Dsl.Center(Dsl.Icon("\uE73E", 20, c.Primary)), row: 0, column: 1, rowSpan: 1, columnSpan: 1));
            var tile = new TvSurface { Click = onClick, Height = 48, FocusedScale = 1.02f, Glow = false, Radius = Theme.Dimens.RadiusSmall, Content = Dsl.Margin(content, 14, 0) };
            AutomationProperties.SetName(tile, label);
            first ??= tile;
            return tile;
        }

        col.Children.Add(Dsl.Text(Dsl.S("player_audio"), TextKind.TitleMedium));
        // With no audio tracks reported, a single selected default row is shown, and clicking it
        // does nothing.
        if (s.AudioTracks.Count == 0) col.Children.Add(row(Dsl.S("player_track_default"), true, () => { }));
        foreach (var t in s.AudioTracks) col.Children.Add(row(t.Label, t.Selected, () => _vm.SelectAudio(t)));

        col.Children.Add(Dsl.Margin(Dsl.Text(Dsl.S("player_subtitles"), TextKind.TitleMedium), 0, 10, 0, 0));
        // The off row is checked when subtitles are off or no text track is selected. A text track
        // is checked only while subtitles are not off, so two rows are never checked together.
        col.Children.Add(row(Dsl.S("player_subtitles_off"), s.SubtitlesOff || s.TextTracks.All(t => !t.Selected), () => _vm.SelectSubtitle(null)));
        foreach (var t in s.TextTracks) col.Children.Add(row(t.Label, t.Selected && !s.SubtitlesOff, () => _vm.SelectSubtitle(t)));

        col.Children.Add(Dsl.Margin(Dsl.Text(Dsl.S("player_aspect"), TextKind.TitleMedium), 0, 10, 0, 0));
        foreach (var (mode, key) in new[] { (ResizeMode.Fit, "player_aspect_fit"), (ResizeMode.Fill, "player_aspect_fill"), (ResizeMode.Zoom, "player_aspect_zoom") })
            col.Children.Add(row(Dsl.S(key), s.ResizeMode == mode, () => _vm.SetResizeMode(mode)));
        // Favorite applies to live channels and movies, not to episodes or catch-up.
        if (s.IsLive || s.Item is PlaybackItem.Vod)
        {
            col.Children.Add(new Border { Height = 10 });
            col.Children.Add(row(Dsl.S(s.IsFavorite ? "action_favorite_remove" : "action_favorite_add"), s.IsFavorite, _vm.ToggleFavorite));
        }
        var scroll = new ScrollViewer
        {
            Content = col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            IsTabStop = false, Padding = Dsl.Pad(24)
        };
        var panel = new Border { Width = 380, HorizontalAlignment = HorizontalAlignment.Right, Background = Theme.Brush(c.Surface, 0.97f), Child = scroll };
        panel.Tapped += (_, e) => e.Handled = true; // A tap on the panel doesn't reach the surface behind and close it
        // Remote: focus lands on the first row when the panel opens.
        var focus = first;
        // The panel can be empty of tiles only if no rows were added, and then no focus is set.
        if (focus != null) panel.Loaded += (_, _) => focus.Focus(FocusState.Programmatic);
        return panel;
    }

    /// <summary>
    /// Id of the list entry matching the playing episode, or null for other items. The episodes
    /// overlay key uses it, so the list rebuilds when the playing episode changes.
    /// </summary>
    private static long? PlayingListedId(PlayerUiState s)
        => s.Item is PlaybackItem.SeriesEpisode { Episode: var e } ? s.Series?.ListedEpisode(e)?.Id : null;

    /// <summary>
    /// Width is capped at 460 px or 75% of the view: for example, a view 560 px wide gives 420
    /// px. Before layout, 460 is used.
    /// </summary>
    private double EpisodesPanelWidth => ActualWidth > 0 ? Math.Min(460, ActualWidth * 0.75) : 460;

    /// <summary>
    /// Episode list panel on the right, with the playing episode marked and watch progress pushed
    /// in as it arrives. The progress subscription lives until the next overlay rebuild or Dispose.
    /// </summary>
    private FrameworkElement EpisodesOverlay(PlayerUiState s, SeriesDetails series)
    {
        var current = s.Item is PlaybackItem.SeriesEpisode ep ? series.ListedEpisode(ep.Episode) : null;
        var panelView = new EpisodesPanel(series, current, PickEpisode)
        {
            Width = EpisodesPanelWidth,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        panelView.Tapped += (_, args) => args.Handled = true; // A tap on the panel doesn't reach the surface behind and close it
        var ctx = SynchronizationContext.Current;
        // Progress values are observed on the UI context when there is one, since SetProgress
        // updates the panel.
        var progress = _vm.EpisodeProgress(series.Series.SeriesId);
        var onUi = ctx != null ? progress.On(ctx) : progress;
        _panelProgress = onUi.Subscribe(
            panelView.SetProgress,
            ex => AppLog.W("Player", "Napredak epizoda nije učitan", ex));
        return panelView;
    }

    /// <summary>
    /// Plays the chosen episode and swaps the panel for the Info bar, whose countdown then hides
    /// it.
    /// </summary>
    private void PickEpisode(Episode episode)
    {
        _vm.PlayEpisode(episode);
        Show(Overlay.Info);
    }

    // Mag preview: the channel list is the screen behind the player, so leaving the player opens it.
    private void OpenChannelList()
    {
        // In mag style during preview, leaving the player is how the channel list opens; otherwise
        // the panel opens over the video.
        if (Theme.Style == UiStyle.Mag && _vm.Route.Preview) { Exit(); return; }
        Show(Overlay.Channels);
    }

    /// <summary>
    /// Asks the host to close, only once; _exiting also stops later overlay changes from taking
    /// focus.
    /// </summary>
    private void Exit()
    {
        if (_exiting) return;
        _exiting = true;
        _host.Close();
    }

    /// <summary>Back key/button: closes an open panel or bar first, then leaves fullscreen if asked, then the player.</summary>
    public bool HandleBack(bool exitFullScreenFirst = false)
    {
        // Always returns true. An open panel closes first. The seek and control bars close only
        // without a mouse; with a mouse, and with Info or nothing shown, Back goes on to leave
        // fullscreen if asked and then exits.
        if (PanelOpen || _overlay is Overlay.Seek or Overlay.Controls && !_mouse)
        {
            SetOverlay(Overlay.None);
            Focus(FocusState.Programmatic);
            return true;
        }
        // Leaving fullscreen takes one Back press of its own when the caller asks for it.
        if (exitFullScreenFirst && App.Window?.IsFullScreen == true) { ToggleFullScreen(); return true; }
        Exit();
        return true;
    }

    /// <summary>TV remote in the player window. The open control bar or panel consumes the keys so that Back can close panels in turn.</summary>
    public bool HandlePreviewKey(KeyRoutedEventArgs e)
    {
        // Returns true when the key was used. Back keys return false at once so that they reach
        // HandleBack.
        var key = e.Key;
        // Back keys go to HandleBack.
        if (key is VirtualKey.Back or VirtualKey.Escape or VirtualKey.GoBack or VirtualKey.GamepadB) return false;
        // Keys are not pointer input: the cursor stays hidden while they are used.
        _touch = false;
        // Any key switches to remote mode: bars keep the longer hide delay, buttons grab focus and
        // the cursor hides.
        _mouse = false;
        SetCursorHidden(true);
        // Counts auto-repeats of the same key. For example, holding Right gives repeat counts 0,
        // 1, 2 and so on, and pressing another key resets the count to 0.
        if (key == _repeatKey && e.KeyStatus.WasKeyDown) _repeat++; else { _repeat = 0; _repeatKey = key; }

        // With a panel or the control bar open, only media keys are taken; arrows and OK return
        // false and move or press the focused control.
        if (PanelOpen || _overlay is Overlay.Controls)
        {
            if (_overlay is Overlay.Controls) RestartHide();
            return HandleMediaKeys(key);
        }

        // Digits feed the controller's channel number entry, which Render shows in the number box.
        if (DigitOf(key) is { } digit) { _vm.TypeDigit(digit); return true; }
        if (HandleMediaKeys(key)) return true;

        // Arrows split by content. Live uses up and down to zap and left and right for the list
        // and the info bar. VOD uses up and down for the controls and left and right to seek.
        var live = _state.IsLive;
        switch (key)
        {
            // PageUp zaps forward and PageDown backward, the opposite of Up and Down, which zap
            // backward and forward.
            case VirtualKey.PageUp:
                _vm.Zap(1);
                return true;
            case VirtualKey.PageDown:
                _vm.Zap(-1);
                return true;
            case VirtualKey.Up:
            case VirtualKey.GamepadDPadUp:
                if (live) _vm.Zap(-1); else Show(Overlay.Controls);
                return true;
            case VirtualKey.Down:
            case VirtualKey.GamepadDPadDown:
                if (live) _vm.Zap(1); else Show(Overlay.Controls);
                return true;
            case VirtualKey.Left:
            case VirtualKey.GamepadDPadLeft:
                if (live) Show(Overlay.Channels);
                else { _vm.SeekBy(-SeekStep()); Show(Overlay.Seek); }
                return true;
            case VirtualKey.Right:
            case VirtualKey.GamepadDPadRight:
                if (live) Show(Overlay.Info);
                else { _vm.SeekBy(SeekStep()); Show(Overlay.Seek); }
                return true;
            case VirtualKey.Enter:
            case VirtualKey.GamepadA:
                if (e.KeyStatus.WasKeyDown) return true; // Auto-repeat only repeats media commands, not OK
                // OK retries after a failure; otherwise it opens the channel list when live and
                // the controls for VOD.
                if (_state.Status is PlayerStatus.Failed) _vm.Retry();
                else if (live) OpenChannelList();
                else Show(Overlay.Controls);
                return true;
            case VirtualKey.T:
            case VirtualKey.Application:
            case VirtualKey.GamepadMenu:
                Show(Overlay.Tracks);
                return true;
            case VirtualKey.G:
            case VirtualKey.I:
            case VirtualKey.GamepadView:
                Show(Overlay.Info);
                return true;
            case VirtualKey.F:
                ToggleFullScreen();
                return true;
            case VirtualKey.M:
                SetMuted(!_host.Engine.Muted);
                return true;
            case VirtualKey.Add:
            case (VirtualKey)187: // "+" key on the main keyboard
                ChangeVolume(5);
                return true;
            case VirtualKey.Subtract:
            case (VirtualKey)189: // "−" key on the main keyboard
                ChangeVolume(-5);
                return true;
            case VirtualKey.A:
                _vm.CycleResizeMode();
                return true;
        }
        return false;
    }

    /// <summary>Media keys: play/pause, next, previous and stop. They work with a panel or the bar open too.</summary>
    private bool HandleMediaKeys(VirtualKey key)
    {
        // Returns true when the key was used. Space is the only key here that gives way to the
        // focused control.
        switch (key)
        {
            case VirtualKey.Space:
                // While the control bar is being used, Space belongs to the element in focus (activates a button).
                if (!FocusInside(_overlayLayer))
                {
                    _vm.TogglePlayPause();
                    if (!_state.IsLive) Show(Overlay.Seek);
                    return true;
                }
                // Falls out of the switch and returns false, so the focused bar button receives
                // Space.
                break;
            case MediaPlayPause:
                _vm.TogglePlayPause();
                return true;
            case MediaNextTrack:
                if (_state.IsLive) _vm.Zap(1); else _vm.PlayNextEpisode();
                return true;
            case MediaPreviousTrack:
                // For VOD, previous track restarts from the beginning instead of going to a
                // previous episode.
                if (_state.IsLive) _vm.Zap(-1); else _vm.SeekTo(0);
                return true;
            case MediaStop:
                Exit();
                return true;
        }
        return false;
    }

    /// <summary>
    /// Step grows with the auto-repeat count: 10 s at first, 30 s after 8 repeats and 60 s after
    /// 20. For example, the ninth repeat of a held Left seeks back 30 s.
    /// </summary>
    private long SeekStep() => _repeat switch { > 20 => 60_000, > 8 => 30_000, _ => 10_000 };

    /// <summary>
    /// Top-row and numeric-keypad digits map to characters '0' to '9', for example Number7 or
    /// NumberPad7 to '7'; any other key gives null.
    /// </summary>
    private static char? DigitOf(VirtualKey key) =>
        key is >= VirtualKey.Number0 and <= VirtualKey.Number9 ? (char)('0' + (key - VirtualKey.Number0)) :
        key is >= VirtualKey.NumberPad0 and <= VirtualKey.NumberPad9 ? (char)('0' + (key - VirtualKey.NumberPad0)) : null;

    /// <summary>
    /// Registered on the root for already-handled events too, so moves over bars and panels count
    /// as well. Only mouse moves count; a move wakes or keeps the control bar and shows the cursor.
    /// </summary>
    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (e.Pointer.PointerDeviceType != PointerDeviceType.Mouse) return;
        var point = e.GetCurrentPoint(_root).Position;
        // Moves at the same point (pointer at rest) don't wake the bar.
        if (_lastPointer is { } previous && Math.Abs(previous.X - point.X) < 1 && Math.Abs(previous.Y - point.Y) < 1) return;
        // Moves of less than 1 px on both axes from the last point are dropped as jitter before
        // this point is stored.
        _lastPointer = point;
        _mouse = true;
        _touch = false;
        SetCursorHidden(false);
        // Info, Seek and nothing shown are upgraded to the control bar; an open panel is left
        // alone.
        if (_overlay is Overlay.Info or Overlay.Seek or Overlay.None) Show(Overlay.Controls);
        else if (_overlay == Overlay.Controls) RestartHide();
    }

    /// <summary>
    /// Touch and pen toggle the controls at once. A mouse click only restarts the click timer, so a
    /// double click can cancel it.
    /// </summary>
    private void OnTapped(object sender, TappedRoutedEventArgs e)
    {
        e.Handled = true;
        if (e.PointerDeviceType != PointerDeviceType.Mouse) { TouchToggle(); return; }
        // Mouse: a single click waits for a possible double click, which toggles fullscreen.
        _mouse = true;
        _clickTimer.Stop();
        // Stop then Start restarts the full 260 ms wait from this click.
        _clickTimer.Start();
    }

    /// <summary>
    /// Touch or screen-reader toggle: closes the control bar or a panel, and otherwise opens the
    /// control bar.
    /// </summary>
    private void TouchToggle()
    {
        _touch = true;
        _mouse = false;
        // While the error card is up, taps do nothing, so its buttons stay in place.
        if (_state.Status is PlayerStatus.Failed) return;
        Show(_overlay == Overlay.Controls || PanelOpen ? Overlay.None : Overlay.Controls);
    }

    /// <summary>
    /// Runs when the click timer fires, that is, for a single mouse click. An open panel closes;
    /// otherwise live toggles the controls and VOD toggles play/pause and shows the controls.
    /// </summary>
    private void OnMouseClick()
    {
        if (_state.Status is PlayerStatus.Failed) return;
        if (PanelOpen)
        {
            SetOverlay(Overlay.None);
            return;
        }
        if (_state.IsLive) Show(_overlay == Overlay.Controls ? Overlay.None : Overlay.Controls);
        else
        {
            _vm.TogglePlayPause();
            Show(Overlay.Controls);
        }
    }

    /// <summary>
    /// A mouse double click toggles fullscreen. A touch double tap on VOD seeks or pauses depending
    /// on where it lands, and on live it does nothing.
    /// </summary>
    private void OnDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        e.Handled = true;
        if (e.PointerDeviceType == PointerDeviceType.Mouse)
        {
            // Cancels the pending single click, so the first click of the pair neither pauses nor
            // toggles the bar.
            _clickTimer.Stop();
            ToggleFullScreen();
            return;
        }
        if (_state.IsLive) return;
        _touch = true;
        var x = e.GetPosition(_surface).X;
        // The surface is split into thirds. For example, at 1200 px wide a tap at x 300 seeks back
        // 10 s, at x 900 seeks forward and at x 600 toggles play.
        var third = _surface.ActualWidth / 3;
        if (x < third) _vm.SeekBy(-10_000);
        else if (x > _surface.ActualWidth - third) _vm.SeekBy(10_000);
        else _vm.TogglePlayPause();
        // With the control bar up, only its countdown restarts; otherwise the seek bar shows the
        // new position.
        if (_overlay == Overlay.Controls) RestartHide();
        else Show(Overlay.Seek);
    }

    /// <summary>
    /// Fullscreen and mute icons are part of the bar, so the cleared key makes the next render
    /// rebuild the bar with the new state.
    /// </summary>
    private void ToggleFullScreen()
    {
        App.Window?.ToggleFullScreen();
        _overlayKey = null;
        Render();
    }

    // Volume keys and the wheel change the level and show it for a moment.
    private void ChangeVolume(int delta)
    {
        // Muted counts as level 0. For example, muted at 40 plus 5 gives 5 and unmutes, while 3
        // minus 5 clamps to 0 and mutes.
        var engine = _host.Engine;
        var value = System.Math.Clamp((engine.Muted ? 0 : engine.Volume) + delta, 0, 100);
        engine.SetVolume(value);
        engine.SetMuted(value == 0);
        ShowVolume();
        // Restarting the debounce delays the save until 800 ms after the last change.
        _volumeSave.Stop();
        _volumeSave.Start();
    }

    /// <summary>
    /// Mute shows the volume box and rebuilds the bar so the mute icon matches.
    /// </summary>
    private void SetMuted(bool muted)
    {
        var engine = _host.Engine;
        // Unmuting at level 0 first sets 50, so unmuting is always audible.
        if (!muted && engine.Volume == 0) engine.SetVolume(50);
        engine.SetMuted(muted);
        ShowVolume();
        _overlayKey = null; // The mute button is rebuilt with the new state
        Render();
    }

    /// <summary>
    /// Shows the level or the muted label and restarts the 1.5 s timer, so the box stays while
    /// changes continue.
    /// </summary>
    private void ShowVolume()
    {
        var engine = _host.Engine;
        _volumeText.Text = engine.Muted ? Dsl.S("win_muted") : Dsl.S("win_volume", engine.Volume);
        _volumeBox.Visibility = Visibility.Visible;
        _volumeTimer.Stop();
        _volumeTimer.Start();
    }

    /// <summary>
    /// The view reports itself through its own peer to screen readers and UI automation.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new SurfacePeer(this);

    // Screen readers see the video surface as one pane named after the item; invoking it toggles the controls like a tap.
    private sealed partial class SurfacePeer : FrameworkElementAutomationPeer, IInvokeProvider
    {
        /// <summary>
        /// View whose state names the pane and whose tap toggle runs on Invoke.
        /// </summary>
        private readonly PlayerView _owner;

        public SurfacePeer(PlayerView owner) : base(owner) => _owner = owner;

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Pane;

        /// <summary>
        /// Returns itself for the Invoke pattern so that screen readers can activate the pane.
        /// </summary>
        protected override object? GetPatternCore(PatternInterface patternInterface)
            => patternInterface == PatternInterface.Invoke ? this : base.GetPatternCore(patternInterface);

        /// <summary>
        /// Named after the playing item's title, falling back to the default name when there is no
        /// item.
        /// </summary>
        protected override string GetNameCore() => _owner._state.Item?.Title ?? base.GetNameCore();

        /// <summary>
        /// Invoke behaves like a touch tap and toggles the control bar.
        /// </summary>
        public void Invoke() => _owner.TouchToggle();
    }

    /// <summary>
    /// None, Info, Seek and Controls are bars that hide on a timer, or nothing; Channels, Tracks
    /// and Episodes are panels that stay until closed.
    /// </summary>
    private enum Overlay
    {
        None,
        Info,
        Seek,
        Controls,
        Channels,
        Tracks,
        Episodes
    }
}
