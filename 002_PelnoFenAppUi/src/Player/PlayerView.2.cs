/*
 * Draws the layers over the playback surface and turns key, mouse, touch and wheel input into
 * controller calls or overlay changes. The view subscribes to the controller's state stream and
 * keeps the latest snapshot in _state. Render then redraws the status, overlay, next-episode,
 * number, notice and back-button layers, and each is rebuilt only when a key made from the state
 * it shows has changed. One _overlay mode decides which bar or panel is visible, and the _touch
 * and _mouse flags record the last kind of input, which sets focus behaviour, bar timeouts and the
 * floating back button. Dispatcher timers hide overlays, refresh the seek position, tell single
 * clicks from double clicks, hide the volume pill and delay saving the volume. Dispose stops the
 * subscription and the timers and writes any volume change that is still waiting to be saved.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Settings;
using Windows.System;
using static PelnoFen.App.Ui.Dsl;

namespace PelnoFen.App.Ui.Player;

/// <summary>
/// Everything drawn over <see cref = "PlayerHost" />: reacts to the controller state and
/// takes remote, keyboard, mouse and touch input.
/// </summary>
public sealed class PlayerView : UserControl
{
    // Keys that Windows.System.VirtualKey has no names for.
    const VirtualKey MediaNextTrack = (VirtualKey)176;
    const VirtualKey MediaPreviousTrack = (VirtualKey)177;
    const VirtualKey MediaStop = (VirtualKey)178;
    const VirtualKey MediaPlayPause = (VirtualKey)179;
    /// <summary>
    /// OemPlus and OemMinus share the volume cases with VirtualKey.Add and VirtualKey.Subtract in
    /// HandlePreviewKey, so either key of each pair moves the volume by 5.
    /// </summary>
    const VirtualKey OemPlus = (VirtualKey)187;
    const VirtualKey OemMinus = (VirtualKey)189;

    /// <summary>
    /// The controller that receives every command (Zap, SeekBy, SeekTo, Retry, TypeDigit and
    /// others); the view reads its state only through the State stream.
    /// </summary>
    readonly PlayerController _vm;
    /// <summary>
    /// Supplies the Engine (volume, mute, position, duration, play state), ApplyResize for the
    /// video surface, and Close, which Exit calls once.
    /// </summary>
    readonly PlayerHost _host;

    /// <summary>
    /// _root stacks its children in the order they are added, and later children draw above earlier
    /// ones. A transparent background, unlike a null one, keeps the grid hit-testable, so pointer
    /// moves and wheel events arrive over empty areas too.
    /// </summary>
    readonly Grid _root = new () { Background = Theme.Brush(Colors.Transparent) };
    /// <summary>
    /// Takes taps, double taps and right taps; it is the lowest layer, so bars and panels above it
    /// get their own input first.
    /// </summary>
    readonly Grid _surface = new () { Background = Theme.Brush(Colors.Transparent) };
    readonly Grid _statusLayer = new ();
    readonly Grid _overlayLayer = new ();
    /// <summary>
    /// Holds the next-episode card only while playback has ended and a next episode is known.
    /// </summary>
    readonly Grid _nextCardHost = new () { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
    readonly Grid _topLeft = new () { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = Pad(20) };
    readonly Border _numberBox;
    readonly TextBlock _numberText;
    readonly Border _noticeBox;
    readonly TextBlock _noticeText;
    readonly Border _volumeBox;
    readonly TextBlock _volumeText;
    /// <summary>
    /// One-shot timer whose interval is set in RestartHide each time it is armed; its tick closes
    /// timed overlays and may hide the cursor.
    /// </summary>
    readonly DispatcherQueueTimer _hideTimer;
    readonly DispatcherQueueTimer _positionTimer;
    /// <summary>
    /// Delays a mouse single click by 260 ms so a double click can cancel it before OnMouseClick
    /// runs.
    /// </summary>
    readonly DispatcherQueueTimer _clickTimer;
    readonly DispatcherQueueTimer _volumeTimer;
    /// <summary>
    /// Delays writing the volume preference: every change restarts it, so only the value 800 ms
    /// after the last change is saved.
    /// </summary>
    readonly DispatcherQueueTimer _volumeSave;
    readonly System.IDisposable _subscription;

    /// <summary>
    /// Last snapshot received; rendering and input handlers read this field rather than the stream,
    /// so they all see the same state.
    /// </summary>
    PlayerUiState _state;
    PlayerView.Overlay _overlay = Overlay.Info;
    // Overlay contents are rebuilt only when these change — the position tick runs
    // every 500 ms and must not disturb focus.
    object? _overlayKey;
    /// <summary>
    /// Cache keys for RenderStatus (the status and fallback flag) and RenderNextCard (the next
    /// episode's Id).
    /// </summary>
    object? _statusKey;
    object? _nextKey;
    /// <summary>
    /// StreamId of the live channel for which the info overlay was last raised, so OnState raises
    /// it once per channel change and not on every state update.
    /// </summary>
    long? _shownChannelId;
    /// <summary>
    /// Last input kind: any non-back key clears both flags, a real mouse move sets _mouse, and a
    /// touch tap sets _touch.
    /// </summary>
    bool _touch;
    bool _mouse;
    /// <summary>
    /// ApplyPosition of the VOD bar on screen; RenderOverlay clears it before each rebuild, so the
    /// 500 ms tick does nothing while a live bar or panel is shown.
    /// </summary>
    System.Action? _positionUpdate;
    /// <summary>
    /// Last mouse position in _root coordinates, cleared when the pointer leaves _root; the jitter
    /// filter and PointerOverBar read it.
    /// </summary>
    Windows.Foundation.Point? _lastPointer;
    bool _cursorHidden;
    /// <summary>
    /// Set once by Exit; it stops SetOverlay from pulling focus back into the view while the host
    /// is closing it.
    /// </summary>
    bool _exiting;
    bool _disposed;
    /// <summary>
    /// Counts back-to-back auto-repeat events of _repeatKey; SeekStep reads it to lengthen seeks
    /// while a direction key is held.
    /// </summary>
    int _repeat;
    VirtualKey _repeatKey;

    /// <summary>
    /// Reads vm.State.Value at once, so the first Render has data before any emission arrives, then
    /// builds the fixed layers, starts the timers and hooks up input.
    /// </summary>
    public PlayerView(PlayerController vm, PlayerHost host)
    {
        _vm = vm;
        _host = host;
        _state = vm.State.Value;
        // A tab stop lets the view itself hold focus, which is where keys land while no control is
        // shown; Cycle keeps Tab navigation inside the player.
        IsTabStop = true;
        UseSystemFocusVisuals = false;
        TabFocusNavigation = KeyboardNavigationMode.Cycle;
        XYFocusKeyboardNavigation = XYFocusKeyboardNavigationMode.Enabled;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        Content = _root;
        _ = Theme.Colors;

        _numberText = Bold(Text("", TextKind.DisplaySmall, Colors.White, lines: 1));
        _numberText.FontSize = 48;
        _numberBox = Box(_numberText, Theme.Black(0.6f), radius: 10, padding: Pad(20, 8));
        _numberBox.HorizontalAlignment = HorizontalAlignment.Right;
        _numberBox.VerticalAlignment = VerticalAlignment.Top;
        _numberBox.Margin = Pad(40);
        _numberBox.Visibility = Visibility.Collapsed;
        // Not hit-testable, so the badge never takes taps meant for the surface below it.
        _numberBox.IsHitTestVisible = false;

        _noticeText = Text("", TextKind.TitleSmall, Colors.White, lines: 2);
        _noticeBox = Box(_noticeText, Theme.Black(0.72f), radius: 999, padding: Pad(22, 10));
        _noticeBox.HorizontalAlignment = HorizontalAlignment.Center;
        _noticeBox.VerticalAlignment = VerticalAlignment.Top;
        _noticeBox.Margin = Pad(0, 40, 0, 0);
        _noticeBox.Visibility = Visibility.Collapsed;
        _noticeBox.IsHitTestVisible = false;

        _volumeText = Text("", TextKind.LabelLarge, Colors.White, lines: 1);
        _volumeBox = Box(
            HStack(8,
                Center(Icon("\uE767", 18, Colors.White)),
                Center(_volumeText)),
            Theme.Black(0.7f),
            radius: 999,
            padding: Pad(16, 8));
        _volumeBox.HorizontalAlignment = HorizontalAlignment.Right;
        _volumeBox.VerticalAlignment = VerticalAlignment.Top;
        _volumeBox.Margin = Pad(0, 40, 40, 0);
        _volumeBox.Visibility = Visibility.Collapsed;
        _volumeBox.IsHitTestVisible = false;

        // The order of these adds is the z-order: the number, notice and volume pills and the back
        // button all draw above any bar or panel.
        _root.Children.Add(_surface);
        _root.Children.Add(_statusLayer);
        _root.Children.Add(_overlayLayer);
        _root.Children.Add(_nextCardHost);
        _root.Children.Add(_numberBox);
        _root.Children.Add(_noticeBox);
        _root.Children.Add(_volumeBox);
        _root.Children.Add(_topLeft);

        var queue = DispatcherQueue.GetForCurrentThread();
        _hideTimer = queue.CreateTimer();
        _hideTimer.IsRepeating = false;
        _hideTimer.Tick += (_, _) =>
        {
            // While the mouse rests on the control bar, the countdown starts again and the bar
            // stays. Otherwise timed overlays close, and with nothing left on screen a mouse
            // user's cursor is hidden, except on a failure, where the error card still needs the
            // pointer.
            if (_mouse && _overlay == Overlay.Controls && PointerOverBar())
            {
                RestartHide();
                return;
            }
            if (_overlay is Overlay.Info or Overlay.Seek or Overlay.Controls)
            {
                SetOverlay(Overlay.None);
            }
            if (_mouse && _overlay == Overlay.None && _state.Status is not PlayerStatus.Failed)
            {
                SetCursorHidden(true);
            }
        };
        // Runs for the whole life of the view and only calls whatever position update the current
        // VOD bar registered.
        _positionTimer = queue.CreateTimer();
        _positionTimer.Interval = System.TimeSpan.FromMilliseconds(500);
        _positionTimer.Tick += (_, _) => _positionUpdate?.Invoke();
        _positionTimer.Start();
        _clickTimer = queue.CreateTimer();
        _clickTimer.IsRepeating = false;
        _clickTimer.Interval = System.TimeSpan.FromMilliseconds(260);
        _clickTimer.Tick += (_, _) => OnMouseClick();
        _volumeTimer = queue.CreateTimer();
        _volumeTimer.IsRepeating = false;
        _volumeTimer.Interval = System.TimeSpan.FromMilliseconds(1500);
        _volumeTimer.Tick += (_, _) => _volumeBox.Visibility = Visibility.Collapsed;
        _volumeSave = queue.CreateTimer();
        _volumeSave.IsRepeating = false;
        _volumeSave.Interval = System.TimeSpan.FromMilliseconds(800);
        _volumeSave.Tick += (_, _) =>
        {
            // The volume is read when the timer fires, so the saved value is the last one set, not
            // the one from the first change in a burst.
            var volume = _host.Engine.Volume;
            AppScope.Launch(_ => App.Services.Prefs.SetVolume(volume), "Player");
        };

        // handledEventsToo lets pointer moves reveal the bar even when a button or list in the
        // overlay has already handled the event.
        _root.AddHandler(
            UIElement.PointerMovedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(OnPointerMoved),
            handledEventsToo: true);
        _surface.Tapped += OnTapped;
        _surface.DoubleTapped += OnDoubleTapped;
        _surface.RightTapped += (_, e) =>
        {
            e.Handled = true;
            Show(Overlay.Tracks);
        };
        // Inside the channel or tracks panel the wheel is left to the list. Elsewhere only the
        // sign of the delta counts: 120 or 480 both give +5, and -120 gives -5.
        _root.PointerWheelChanged += (_, e) =>
        {
            if (_overlay is Overlay.Channels or Overlay.Tracks)
            {
                return;
            }
            var delta = e.GetCurrentPoint(_root).Properties.MouseWheelDelta;
            if (delta == 0)
            {
                return;
            }
            e.Handled = true;
            ChangeVolume(delta > 0 ? 5 : -5);
        };
        // Clearing the point makes PointerOverBar false once the mouse leaves, so the hide timer
        // can close the bar.
        _root.PointerExited += (_, _) => _lastPointer = null;

        var context = System.Threading.SynchronizationContext.Current;
        // The stream goes through On with the current synchronization context when one exists, and
        // is subscribed to directly when none does.
        _subscription = (context is null ? vm.State : vm.State.On(context)).Subscribe(OnState);

        Loaded += (_, _) =>
        {
            // Focus goes to the view so keys work at once, and the hide countdown starts so the
            // default Info overlay closes after 4 s.
            _ = Focus(FocusState.Programmatic);
            _host.ApplyResize();
            Render();
            RestartHide();
        };
        SizeChanged += (_, _) =>
        {
            _host.ApplyResize();
            Render();
        };
    }

    public void Dispose()
    {
        // Safe to call more than once because of _disposed.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _subscription.Dispose();
        // The cursor is restored before the view goes away, so a hidden cursor is not left on the
        // window.
        SetCursorHidden(false);
        foreach (var timer in new[] { _hideTimer, _positionTimer, _clickTimer, _volumeTimer })
        {
            timer.Stop();
        }
        // _volumeSave is kept out of the stop loop: if a save is still waiting, it is cancelled
        // and the volume is saved at once, so the last change is not lost.
        if (_volumeSave.IsRunning)
        {
            _volumeSave.Stop();
            var volume = _host.Engine.Volume;
            AppScope.Launch(_ => App.Services.Prefs.SetVolume(volume), "Player");
        }
    }

    /// Reacts to the controller's state; a newly shown live channel brings up the
    /// info overlay.
    void OnState(PlayerUiState state)
    {
        // Emissions that arrive after Dispose are ignored.
        if (_disposed)
        {
            return;
        }
        var old = _state;
        _state = state;
        var displayId = state.DisplayChannel?.StreamId;
        // A new live channel, or the first live state, raises Info, or keeps Controls if the bar
        // is already up; an open channel or tracks panel is not interrupted.
        if (state.IsLive && displayId != _shownChannelId)
        {
            _shownChannelId = displayId;
            if (_overlay is not (Overlay.Channels or Overlay.Tracks))
            {
                Show(_overlay == Overlay.Controls ? Overlay.Controls : Overlay.Info);
            }
        }
        // The surface is resized only when ResizeMode actually changed, while Render runs on every
        // state.
        if (old.ResizeMode != state.ResizeMode)
        {
            _host.ApplyResize();
        }
        Render();
    }

    void Show(Overlay overlay)
    {
        // SetOverlay plus a restarted hide countdown; calling SetOverlay alone leaves the timer as
        // it is.
        SetOverlay(overlay);
        RestartHide();
    }

    void SetOverlay(Overlay overlay)
    {
        var changed = _overlay != overlay;
        _overlay = overlay;
        if (changed)
        {
            // A changed mode clears the cached key, so RenderOverlay rebuilds even when the state
            // itself has not changed.
            _overlayKey = null;
            Render();
        }
        // Without controls on screen focus belongs to the player itself: it is taken
        // back when it has left the player, or when it still sits in the overlay.
        if (!_exiting
            && overlay is Overlay.None or Overlay.Info or Overlay.Seek
            && IsLoaded
            && !FocusInside(_root))
        {
            _ = Focus(FocusState.Programmatic);
        }
        if (!_exiting && overlay is Overlay.None or Overlay.Info or Overlay.Seek && FocusInside(_overlayLayer))
        {
            _ = Focus(FocusState.Programmatic);
        }
    }

    void RestartHide()
    {
        // Stopping first makes every call a restart. The timer is re-armed only for Info, Seek and
        // Controls, or for a mouse user with nothing shown, where the tick hides the cursor.
        // Controls stay 4 s for a mouse and 6 s for keys or touch; Info and Seek stay 4 s.
        _hideTimer.Stop();
        if (_overlay is not (Overlay.Info or Overlay.Seek or Overlay.Controls) && !(_mouse && _overlay == Overlay.None))
        {
            return;
        }
        _hideTimer.Interval = System.TimeSpan.FromMilliseconds(
            _overlay == Overlay.Controls ? (_mouse ? 4000 : 6000) : 4000);
        _hideTimer.Start();
    }

    bool PointerOverBar()
    {
        // Without a recorded pointer, or before the view has a XamlRoot, the pointer counts as not
        // over the bar.
        if (_lastPointer is not { } pointer || XamlRoot is null)
        {
            return false;
        }
        // Translate to window coordinates before hit-testing the overlay bars.
        var at = _root.TransformToVisual(null).TransformPoint(pointer);
        // True when any hit-testable element of the overlay layer lies under the last mouse point.
        return VisualTreeHelper.FindElementsInHostCoordinates(at, _overlayLayer).Any();
    }

    void SetCursorHidden(bool hidden)
    {
        // Repeated calls with the same value are skipped, so ProtectedCursor is set only on a real
        // change.
        if (hidden == _cursorHidden)
        {
            return;
        }
        _cursorHidden = hidden;
        ProtectedCursor = hidden ? BlankCursor.Get() : null;
    }

    bool FocusInside(DependencyObject element)
    {
        // Before the view has a XamlRoot, nothing counts as focused inside.
        if (XamlRoot is null)
        {
            return false;
        }
        // The view itself holding focus does not count, so this is true only for a control inside
        // element.
        return Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(XamlRoot) is DependencyObject focused
            && IsDescendantOf(focused, element)
            && focused != this;
    }

    // ----- Rendering -----

    void Render()
    {
        if (_disposed)
        {
            return;
        }
        // The snapshot is read once so every layer draws from the same state.
        var state = _state;
        RenderStatus(state);
        RenderOverlay(state);
        RenderNextCard(state);
        _numberText.Text = state.NumberInput;
        // The channel-number badge appears only while digits are being typed.
        _numberBox.Visibility = (state.NumberInput.Length > 0).ToVisibility();
        // Each notice maps to a localized string; the aspect notice includes the name of the
        // current mode, and any mode other than Fill or Zoom reads as fit.
        _noticeText.Text = state.Notice is { } notice ? notice switch
        {
            PlayerNotice.SeekUnsupported => S("player_seek_unsupported"),
            PlayerNotice.ResumeUnsupported => S("player_resume_unsupported"),
            PlayerNotice.ExternalMissing => S("player_external_missing"),
            PlayerNotice.Aspect => S("player_aspect_notice",
                S(state.ResizeMode switch
                {
                    ResizeMode.Fill => "player_aspect_state_fill",
                    ResizeMode.Zoom => "player_aspect_state_zoom",
                    _ => "player_aspect_state_fit",
                })),
            _ => "",
        } : "";
        _noticeBox.Visibility = (state.Notice != null).ToVisibility();

        // A floating back button so touch and mouse users can leave the player.
        var barShown = (_touch || _mouse) && _overlay == Overlay.Controls;
        // The button is built once and kept while the bar stays up, and removed as soon as it is
        // hidden.
        if (barShown && _topLeft.Children.Count == 0)
        {
            var back = Buttons.IconButton("\uE72B", S("action_back"), Exit, 48);
            // Kept out of key navigation, so remote focus never lands on it.
            back.IsTabStop = false;
            _topLeft.Children.Add(back);
        }
        else if (!barShown)
        {
            _topLeft.Children.Clear();
        }
    }

    void RenderStatus(PlayerUiState s)
    {
        // The layer is rebuilt only when the status or the fallback flag differs from the last
        // drawn tuple.
        var key = (s.Status, s.UsingFallbackFormat);
        if (Equals(key, _statusKey))
        {
            return;
        }
        _statusKey = key;
        _statusLayer.Children.Clear();
        // Only the error card takes hits, so spinners and the reconnect message never block taps
        // on the surface.
        _statusLayer.IsHitTestVisible = s.Status is PlayerStatus.Failed;
        // Statuses not listed here leave the layer empty.
        switch (s.Status)
        {
            case PlayerStatus.Loading or PlayerStatus.Buffering:
                _statusLayer.Children.Add(Center(States.Spinner(52)));
                break;
            case PlayerStatus.Reconnecting r:
                var line = Text(S("player_reconnecting", r.Attempt, r.Max),
                    TextKind.TitleMedium, Colors.White);
                line.HorizontalAlignment = HorizontalAlignment.Center;
                var stack = VStack(14, Center(States.Spinner(48)), line);
                if (s.UsingFallbackFormat)
                {
                    var hint = Text(S("player_fallback_format"), TextKind.BodySmall, Theme.White(0.7f));
                    hint.HorizontalAlignment = HorizontalAlignment.Center;
                    stack.Children.Add(hint);
                }
                _statusLayer.Children.Add(Center(stack));
                break;
            case PlayerStatus.Failed f:
                _statusLayer.Children.Add(ErrorCard(f.Error));
                break;
        }
    }

    FrameworkElement ErrorCard(Core.Common.AppError error)
    {
        var colors = Theme.Colors;
        // Retry goes to the controller; Close leaves the player through Exit.
        var retry = Buttons.Button(S("action_retry"), _vm.Retry, "\uE72C", TvButtonStyle.Primary);
        var close = Buttons.Button(S("action_close"), Exit);
        var title = Text(S("player_error_title"), TextKind.HeadlineSmall);
        var message = Text(States.ErrorText(error), TextKind.BodyLarge, colors.Muted, 4);
        foreach (var text in new[] { title, message })
        {
            text.HorizontalAlignment = HorizontalAlignment.Center;
            text.TextAlignment = TextAlignment.Center;
        }
        var content = HStack(12, retry, close);
        content.HorizontalAlignment = HorizontalAlignment.Center;
        var card = new Border
        {
            MaxWidth = 520,
            Background = Theme.Brush(colors.Surface, 0.96f),
            CornerRadius = new CornerRadius(Theme.Dimens.RadiusLarge),
            Padding = Pad(28),
            Child = VStack(8, title, message, Margin(content, 0, 12, 0, 0)),
        };
        var panel = Center(card);
        // Focus the retry button only when the player is used with the remote.
        retry.Loaded += (_, _) => { if (!_mouse && !_touch) { retry.Focus(FocusState.Programmatic); } };
        return panel;
    }

    void RenderNextCard(PlayerUiState s)
    {
        // The card exists only while Status is Ended and a next episode is known. Its Id is the
        // cache key, so the card is built once per episode and a null key clears it once.
        var episode = s.Status is PlayerStatus.Ended ? s.NextEpisode : null;
        if (Equals(episode?.Id, _nextKey))
        {
            return;
        }
        _nextKey = episode?.Id;
        _nextCardHost.Children.Clear();
        if (episode is null)
        {
            return;
        }

        var colors = Theme.Colors;
        var play = Buttons.Button(S("action_play"), _vm.PlayNextEpisode, "\uE893", TvButtonStyle.Primary);
        play.HorizontalAlignment = HorizontalAlignment.Left;
        var card = new Border
        {
            Margin = Pad(40),
            Width = 380,
            Background = Theme.Brush(colors.Surface, 0.96f),
            CornerRadius = new CornerRadius(Theme.Dimens.RadiusLarge),
            Padding = Pad(20),
            Child = VStack(12,
                Text(S("player_up_next", Core.Common.TextUtil.EpisodeCode(episode.Season, episode.EpisodeNum) + " " + episode.Title),
                    TextKind.TitleSmall, lines: 2),
                play),
        };
        _nextCardHost.Children.Add(card);
        // The play button takes focus when it loads, so confirming plays the next episode.
        play.Loaded += (_, _) => play.Focus(FocusState.Programmatic);
    }

    void RenderOverlay(PlayerUiState s)
    {
        var isFavorite = s.IsFavorite;
        // The key holds everything the chosen overlay shows: for live bars the channel, guide,
        // favourite, input kind, mute and full screen; for VOD bars the item, next episode, play
        // state and ended flag; for panels their lists. Position is not in the key, because the
        // 500 ms tick updates it in place, so ticks never rebuild.
        object? key = _overlay switch
        {
            Overlay.Info or Overlay.Controls when s.IsLive => (_overlay, s.DisplayChannel?.StreamId, s.Epg, isFavorite,
                controls: _touch || _mouse, muted: _host.Engine.Muted, fullScreen: App.Window?.IsFullScreen is true),
            Overlay.Info or Overlay.Seek or Overlay.Controls => (_overlay, s.Item, isFavorite,
                next: s.NextEpisode?.Id, play: _host.Engine.PlayWhenReady, ended: s.Status is PlayerStatus.Ended,
                controls: _touch || _mouse, muted: _host.Engine.Muted, fullScreen: App.Window?.IsFullScreen is true),
            Overlay.Channels => (_overlay, s.Channels, s.DisplayChannel?.StreamId),
            Overlay.Tracks => (_overlay, s.AudioTracks, s.TextTracks, s.SubtitlesOff, s.ResizeMode, isFavorite),
            _ => _overlay,
        };
        if (Equals(key, _overlayKey))
        {
            return;
        }
        _overlayKey = key;
        // Rebuilding drops focus, so the focused overlay control is remembered by its
        // AutomationId and focused again once the new content has loaded.
        string? focusedId = null;
        if (XamlRoot is not null
            && Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(XamlRoot) is FrameworkElement focused
            && IsDescendantOf(focused, _overlayLayer))
        {
            focusedId = Microsoft.UI.Xaml.Automation.AutomationProperties.GetAutomationId(focused);
        }
        // The position callback is cleared before the build, so a live bar or panel leaves the
        // tick idle; VodBar sets it again.
        _overlayLayer.Children.Clear();
        _positionUpdate = null;
        FrameworkElement? content = _overlay switch
        {
            Overlay.Info => s.IsLive ? LiveBar(s, false) : VodBar(s, false),
            Overlay.Seek => VodBar(s, false),
            Overlay.Controls => s.IsLive ? LiveBar(s, true) : VodBar(s, true),
            Overlay.Channels => ChannelPanel(s),
            Overlay.Tracks => TracksPanel(s),
            _ => null,
        };
        // None, or a live bar with no display channel, leaves the layer empty.
        if (content is null)
        {
            return;
        }
        _overlayLayer.Children.Add(content);
        if (!string.IsNullOrEmpty(focusedId))
        {
            content.Loaded += (_, _) => Dsl.Descendants(content)
                .OfType<Control>()
                .FirstOrDefault(c => Microsoft.UI.Xaml.Automation.AutomationProperties.GetAutomationId(c) == focusedId)
                ?.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>Bottom bar shared by the info strip and the control bar.</summary>
    static FrameworkElement BarFrame(UIElement content, double topPadding)
    {
        // Classic gives a floating rounded card, Nuvio a bottom deck with a gradient and a thin
        // highlight line on top, and every other style a full-width gradient that fades in from
        // transparent. topPadding is used only by that last style.
        var colors = Theme.Colors;
        switch (Theme.Style)
        {
            case UiStyle.Classic:
                return new Border
                {
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = Pad(36, 28),
                    Background = Theme.Brush(colors.FromLook ? colors.PlayerBar : colors.Surface, 0.92f),
                    BorderBrush = Theme.Brush(Theme.White(0.2f)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Padding = Pad(28, 20),
                    Child = content,
                };
            case UiStyle.Nuvio:
                var deck = new Grid { VerticalAlignment = VerticalAlignment.Bottom };
                deck.Children.Add(new Border
                {
                    Background = Theme.Vertical(
                        (0, Palette.WithAlpha(colors.Bar, 0.95f)),
                        (1, Palette.WithAlpha(colors.BarDeep, 0.96f))),
                    Padding = Pad(40, 18),
                    Child = content,
                });
                deck.Children.Add(new Border
                {
                    Height = 3,
                    Background = Theme.Brush(colors.Highlight),
                    VerticalAlignment = VerticalAlignment.Top,
                });
                return deck;
            default:
                return new Border
                {
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Background = Theme.Vertical(
                        (0, Colors.Transparent),
                        (0.35, Palette.WithAlpha(colors.PlayerBar, 0.75f)),
                        (1, Palette.WithAlpha(colors.PlayerBar, 0.92f))),
                    Padding = new Thickness(48, topPadding, 48, 32),
                    Child = content,
                };
        }
    }

    /// <summary>The channel number beside the name, styled per theme; none for
    /// channels without a number.</summary>
    static FrameworkElement? ChannelNumber(int num)
    {
        // Zero and negative numbers give null instead of a badge.
        if (num <= 0)
        {
            return null;
        }
        var colors = Theme.Colors;
        return Theme.Style switch
        {
            UiStyle.Classic => Center(Text(num.ToString(), TextKind.HeadlineSmall, colors.Highlight, 1)),
            UiStyle.Nuvio => Center(Box(
                Bold(Text(num.ToString(), TextKind.HeadlineSmall, colors.BarDeep, 1)),
                colors.Highlight, radius: 3, padding: Pad(12, 2))),
            _ => Center(Text(num.ToString(), TextKind.HeadlineSmall, colors.PrimaryBright, 1)),
        };
    }

    TvSurface Button(string id, string glyph, string label, System.Action onClick, double size = 52)
    {
        // Each click restarts the control bar's hide countdown, so a user who keeps clicking keeps
        // the bar up.
        var button = Buttons.IconButton(glyph, label, () =>
        {
            onClick();
            if (_overlay == Overlay.Controls)
            {
                RestartHide();
            }
        }, size);
        // The AutomationId lets RenderOverlay restore focus to the same button after a rebuild,
        // and lets FocusFirst choose a starting button.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(button, id);
        button.FocusOnPointer = false;
        return button;
    }

    IEnumerable<UIElement> WindowButtons()
    {
        // Icons and labels show the mute and full-screen state at build time; both states are in
        // the overlay key, and SetMuted and ToggleFullScreen also clear the key, so a change
        // rebuilds these buttons.
        var muted = _host.Engine.Muted;
        yield return Button("mute", muted ? "\uE74F" : "\uE767", S(muted ? "win_unmute" : "win_mute"),
            () => SetMuted(!_host.Engine.Muted));
        var fullScreen = App.Window?.IsFullScreen is true;
        yield return Button("fullscreen", fullScreen ? "\uE73F" : "\uE740", S(fullScreen ? "win_exit_fullscreen" : "win_fullscreen"),
            ToggleFullScreen);
    }

    FrameworkElement? LiveBar(PlayerUiState s, bool controls)
    {
        if (s.DisplayChannel is not { } channel)
        {
            return null;
        }
        var colors = Theme.Colors;
        var style = Theme.Style;
        var now = Clock.Now;
        // The current programme is the first guide entry live now. The next is the first entry
        // starting at or after its end, or at or after now when nothing is live. For example, with
        // 20:00–21:00 live, the next is the first entry starting at 21:00 or later, as ordered in
        // Epg.
        var current = s.Epg.FirstOrDefault(p => p.IsLive(now));
        var next = s.Epg.FirstOrDefault(p => p.Start >= (current?.End ?? now));

        // The number badge and the live badge can be null, for an unnumbered channel or a style
        // without the badge.
        var titleRow = HStack(12,
            ChannelNumber(channel.Num),
            Center(Text(channel.Name, TextKind.HeadlineSmall, Colors.White, 1)),
            style == UiStyle.Streamvix ? Buttons.LiveBadge() : null);
        var info = VStack(4, titleRow);
        if (current is not null)
        {
            info.Children.Add(Margin(Text($"{Format.Time(current.Start)} – {Format.Time(current.End)}   {current.Title}", TextKind.TitleMedium, Colors.White, 1), 0, 2, 0, 0));
            // Progress of the current programme at the same now used to pick it, drawn at a fixed
            // 640 width.
            var bar = Media.ProgressLine(current.Progress(now), height: 4);
            bar.MaxWidth = 640;
            bar.HorizontalAlignment = HorizontalAlignment.Left;
            bar.Width = 640;
            info.Children.Add(Margin(bar, 0, 6, 0, 6));
        }
        else
        {
            info.Children.Add(Text(S("live_no_epg"), TextKind.BodyMedium, Theme.White(0.7f), 1));
        }
        if (next is not null)
        {
            info.Children.Add(Text($"{S("live_next")}: {Format.Time(next.Start)}  {next.Title}",
                TextKind.BodyMedium, Theme.White(0.75f), 1));
        }

        var time = SectionScaffold.ClockText(style == UiStyle.Nuvio,
            style == UiStyle.Streamvix ? Colors.White : colors.Highlight);
        time.VerticalAlignment = VerticalAlignment.Top;
        var grid = Grid("Auto,*,Auto");
        grid.ColumnSpacing = 20;
        Add(grid,
            At(Align(
                Media.ChannelLogo(channel.Logo, channel.Name, style == UiStyle.Nuvio ? 72 : 84),
                HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 0, 1, 1),
            At(Align(info, HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 1, 1, 1),
            At(time, 0, 2, 1, 1));
        var center = VStack(14, grid);

        if (controls)
        {
            var bar = HStack(14,
                Button("channels", "\uE8FD", S("player_channel_list"), OpenChannelList),
                Button("prev", "\uE892", S("player_prev_channel"), () => _vm.Zap(-1)),
                Button("next", "\uE893", S("player_next_channel"), () => _vm.Zap(1)),
                new Border { Width = 18 },
                Button("audio", "\uE8D6", S("player_audio"), () => Show(Overlay.Tracks)),
                Button("subtitles", "\uE7F0", S("player_subtitles"), () => Show(Overlay.Tracks)),
                Button("aspect", "\uE799", S("player_aspect"), _vm.CycleResizeMode),
                Button("favorite", s.IsFavorite ? "\uEB51" : "\uEB52", S(s.IsFavorite ? "action_favorite_remove" : "action_favorite_add"), _vm.ToggleFavorite));
            bar.Children.Add(new Border { Width = 18 });
            foreach (var window in WindowButtons())
            {
                bar.Children.Add(window);
            }
            center.Children.Add(bar);
            // Only key users get focus on the first button, the channel list; for mouse and touch
            // focus stays where it is.
            if (!_touch && !_mouse)
            {
                FocusFirst(bar);
            }
        }

        return BarFrame(center, 64);
    }

    FrameworkElement VodBar(PlayerUiState s, bool interactive)
    {
        var colors = Theme.Colors;
        var item = s.Item;
        // Episodes show the series name with the episode code, and catchup shows the channel with
        // the programme start; other items show no subtitle.
        var subtitle = item switch
        {
            PlaybackItem.SeriesEpisode ep => $"{ep.Series.Name} · {Core.Common.TextUtil.EpisodeCode(ep.Episode.Season, ep.Episode.EpisodeNum)}",
            PlaybackItem.Catchup c => $"{c.Channel.Name} · {Format.Time(c.Program.Start)}",
            _ => null,
        };
        var seekMark = colors.FromLook ? colors.Progress
            : Theme.Style == UiStyle.Streamvix ? colors.Primary : colors.Highlight;
        var info = VStack(0, Text(item?.Title, TextKind.HeadlineSmall, Colors.White, 1));
        if (subtitle is not null)
        {
            info.Children.Add(Text(subtitle, TextKind.BodyMedium, Theme.White(0.75f), 1));
        }
        var elapsed = Text("", TextKind.LabelMedium, Theme.White(0.85f), 1);
        var remaining = Text("", TextKind.LabelMedium, Theme.White(0.85f), 1);
        var times = Grid("Auto,*,Auto");
        Add(times,
            At(elapsed, 0, 0, 1, 1),
            At(remaining, 0, 2, 1, 1));
        times.Margin = Pad(0, 6, 0, 0);
        var engine = _host.Engine;
        var seek = new SeekBar(seekMark, interactive) { Margin = Pad(0, 12, 0, 0) };
        // Holds the dragged position while scrubbing, so the 500 ms tick does not pull the thumb
        // back to the playing position.
        long? scrubMs = null;
        // An unknown duration (0 or less) leaves the bar empty and the remaining time blank.
        // Example: duration 600000 and position 150000 give fraction 0.25, elapsed from 150000 and
        // remaining from 450000 after a minus sign; Max keeps remaining from going below zero.
        void ApplyPosition()
        {
            var duration = engine.Duration;
            var ms = scrubMs ?? engine.Position;
            var known = duration > 0;
            seek.Fraction = known ? (double)ms / duration : 0;
            elapsed.Text = Format.Clock(ms);
            remaining.Text = known ? "-" + Format.Clock(System.Math.Max(0, duration - ms)) : "";
        }
        // Dragging only moves the display; nothing is sought until Seek fires.
        seek.Scrub += fraction =>
        {
            if (engine.Duration > 0)
            {
                scrubMs = (long)(fraction * engine.Duration);
            }
            ApplyPosition();
            RestartHide();
        };
        // A seek is sent only when the duration is known, but the scrub always ends, so the
        // display goes back to the engine position.
        seek.Seek += fraction =>
        {
            if (engine.Duration > 0)
            {
                _vm.SeekTo((long)(fraction * engine.Duration));
            }
            scrubMs = null;
            ApplyPosition();
            RestartHide();
        };
        ApplyPosition();
        _positionUpdate = ApplyPosition;
        info.Children.Add(seek);
        info.Children.Add(times);

        if (interactive)
        {
            // An ended item counts as not playing, so the button offers play again.
            var playing = engine.PlayWhenReady && s.Status is not PlayerStatus.Ended;
            var bar = HStack(14,
                Button("rewind", "\uEB9E", S("win_rewind"), () => _vm.SeekBy(-10000)),
                Button("play", playing ? "\uE769" : "\uE768", S(playing ? "win_pause" : "action_play"), _vm.TogglePlayPause, 60),
                Button("forward", "\uEB9D", S("win_forward"), () => _vm.SeekBy(10000)),
                new Border { Width = 18 },
                Button("audio", "\uE8D6", S("player_audio"), () => Show(Overlay.Tracks)),
                Button("subtitles", "\uE7F0", S("player_subtitles"), () => Show(Overlay.Tracks)),
                Button("aspect", "\uE799", S("player_aspect"), _vm.CycleResizeMode));
            bar.VerticalAlignment = VerticalAlignment.Center;
            // Only plain VOD items get a favourite button here; episodes and catchup do not.
            if (item is PlaybackItem.Vod)
            {
                bar.Children.Add(Button("favorite", s.IsFavorite ? "\uEB51" : "\uEB52", S(s.IsFavorite ? "action_favorite_remove" : "action_favorite_add"), _vm.ToggleFavorite));
            }
            if (s.NextEpisode is not null)
            {
                var next = Buttons.Button(S("player_next_episode"), _vm.PlayNextEpisode, "\uE893", TvButtonStyle.Secondary);
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(next, "nextEpisode");
                next.VerticalAlignment = VerticalAlignment.Center;
                bar.Children.Add(next);
            }
            bar.Children.Add(new Border { Width = 18 });
            foreach (var window in WindowButtons())
            {
                bar.Children.Add(window);
            }
            info.Children.Add(Margin(bar, 0, 14, 0, 0));
            if (!_touch && !_mouse)
            {
                // Key users start on the play button, found by its AutomationId.
                FocusFirst(bar, "play");
            }
        }

        return BarFrame(info, 56);
    }

    static void FocusFirst(Panel buttons, string? id = null)
    {
        // Waits for Loaded, when the children can take focus. With an id it picks the matching
        // control, and otherwise, or when none matches, the first control.
        buttons.Loaded += (_, _) =>
        {
            var first = buttons.Children.OfType<Control>().FirstOrDefault(c => id is null
                    || Microsoft.UI.Xaml.Automation.AutomationProperties.GetAutomationId(c) == id)
                ?? buttons.Children.OfType<Control>().FirstOrDefault();
            first?.Focus(FocusState.Programmatic);
        };
    }

    FrameworkElement ChannelPanel(PlayerUiState s)
    {
        var palette = Theme.Colors;
        var currentId = s.DisplayChannel?.StreamId;
        var classic = Theme.Style == UiStyle.Classic;
        // Row factory for the list. The current channel, matched by StreamId, is marked with
        // ClassicRowText in Classic style, or with the selected state and selection text colour in
        // the others.
        var list = new FocusList<Channel>(ListKind.Vertical, (_, channel) =>
        {
            var current = channel.StreamId == currentId;
            var num = Center(Size(Text(channel.Num > 0 ? channel.Num.ToString() : "",
                TextKind.LabelLarge, palette.Muted, 1), 36));
            var name = Text(channel.Name, TextKind.TitleSmall,
                classic ? Buttons.ClassicRowText(current) : palette.Foreground, 1);
            var content = Grid("Auto,Auto,*");
            content.ColumnSpacing = 12;
            Add(content,
                At(num, 0, 0, 1, 1),
                At(Center(Media.ChannelLogo(channel.Logo, channel.Name, 38)), 0, 1, 1, 1),
                At(Align(name, HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 2, 1, 1));
            content.Margin = Pad(10, 0);
            TvSurface row;
            if (classic)
            {
                row = Buttons.ClassicRow(() => PickChannel(channel), content);
            }
            else
            {
                row = new TvSurface
                {
                    Click = () => PickChannel(channel),
                    FocusedScale = 1.02f,
                    Radius = Theme.Dimens.RadiusSmall,
                    Content = content,
                };
                row.SetSelected(current);
                if (current)
                {
                    name.Foreground = Theme.Brush(palette.SelectionText);
                }
            }
            row.Height = 56;
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(row, channel.Name);
            return row;
        });
        list.Items = s.Channels;
        // Position of the current channel, or 0 when it is not in the list or the list is empty.
        var index = 0;
        for (var i = 0; i < s.Channels.Count; i++)
        {
            if (s.Channels[i].StreamId == currentId)
            {
                index = i;
                break;
            }
        }
        list.Remember(index);
        // Focus lands on the current channel; a channel only plays once it is picked.
        list.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() => list.FocusIndex(index, FocusState.Programmatic));

        var panel = new Border
        {
            Width = 420,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Theme.Brush(palette.Surface, 0.96f),
            Padding = Pad(0, 20),
            Child = list,
        };
        panel.Tapped += (_, e) => e.Handled = true;
        return panel;
    }

    void PickChannel(Channel channel)
    {
        // Plays the channel and closes the panel with SetOverlay, not Show, so no hide countdown
        // starts for a timed overlay.
        _vm.PlayChannel(channel);
        SetOverlay(Overlay.None);
    }

    FrameworkElement TracksPanel(PlayerUiState s)
    {
        var palette = Theme.Colors;
        var content = VStack(8);
        // The first row built in the panel; it takes focus when the panel loads.
        TvSurface? first = null;
        // A selectable row with a check mark on the current choice; the first row
        // is the one that takes focus.
        TvSurface Choice(string label, bool selected, System.Action onClick)
        {
            var text = Text(label, TextKind.LabelLarge, lines: 1);
            var row = Grid("*,Auto");
            Add(row, At(Align(text, HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 0, 1, 1));
            if (selected)
            {
                Add(row, At(Center(Icon("\uE73E", 20, palette.Primary)), 0, 1, 1, 1));
            }
            var tile = new TvSurface
            {
                Click = onClick,
                Height = 48,
                FocusedScale = 1.02f,
                Glow = false,
                Radius = Theme.Dimens.RadiusSmall,
                Content = Margin(row, 14, 0),
            };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(tile, label);
            first ??= tile;
            return tile;
        }
        content.Children.Add(Text(S("player_audio"), TextKind.TitleMedium));
        // With no audio tracks, one checked default row is shown and choosing it does nothing.
        if (s.AudioTracks.Count == 0)
        {
            content.Children.Add(Choice(S("player_track_default"), true, () => { }));
        }
        foreach (var track in s.AudioTracks)
        {
            content.Children.Add(Choice(track.Label, track.Selected, () => _vm.SelectAudio(track)));
        }
        content.Children.Add(Margin(Text(S("player_subtitles"), TextKind.TitleMedium), 0, 10, 0, 0));
        content.Children.Add(Choice(S("player_subtitles_off"),
            s.SubtitlesOff || s.TextTracks.All(t => !t.Selected), () => _vm.SelectSubtitle(null)));
        foreach (var track in s.TextTracks)
        {
            content.Children.Add(Choice(track.Label, track.Selected && !s.SubtitlesOff, () => _vm.SelectSubtitle(track)));
        }

        var modes = new[]
        {
            (ResizeMode.Fit, "player_aspect_fit"),
            (ResizeMode.Fill, "player_aspect_fill"),
            (ResizeMode.Zoom, "player_aspect_zoom"),
        };
        content.Children.Add(Margin(Text(S("player_aspect"), TextKind.TitleMedium), 0, 10, 0, 0));
        foreach (var (mode, label) in modes)
        {
            content.Children.Add(Choice(S(label), s.ResizeMode == mode, () => _vm.SetResizeMode(mode)));
        }

        // The favourite row appears for live channels and plain VOD, matching the bars that offer
        // the same toggle.
        if (s.IsLive || s.Item is PlaybackItem.Vod)
        {
            // Sections: keep the favourite control away from the track and aspect rows.
            content.Children.Add(new Border { Height = 10 });
            content.Children.Add(Choice(S(s.IsFavorite ? "action_favorite_remove" : "action_favorite_add"), s.IsFavorite, _vm.ToggleFavorite));
        }

        // The scroll viewer stays out of tab order, so Tab moves between the rows.
        var scroll = new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            IsTabStop = false,
            Padding = Pad(24),
        };
        var panel = new Border
        {
            Width = 380,
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = Theme.Brush(palette.Surface, 0.97f),
            Child = scroll,
        };
        panel.Tapped += (_, e) => e.Handled = true;
        var focus = first;
        if (focus is not null)
        {
            // The panel is built fresh and first is set while it is built, so focus goes to the
            // top audio row when the panel loads.
            panel.Loaded += (_, _) => focus.Focus(FocusState.Programmatic);
        }
        return panel;
    }

    void OpenChannelList()
    {
        // A preview closes on the channel list — it has nothing left to offer here.
        if (Theme.Style == UiStyle.Nuvio && _vm.Route.Preview)
        {
            Exit();
            return;
        }
        Show(Overlay.Channels);
    }

    /// Hands the playback surface back, once.
    void Exit()
    {
        if (_exiting)
        {
            return;
        }
        _exiting = true;
        _host.Close();
    }

    /// <summary>Back closes the panels and bars first, then full screen if asked, then the player.</summary>
    public bool HandleBack(bool exitFullScreenFirst = false)
    {
        // Panels always close first. A Seek or Controls bar closes on Back only without a mouse;
        // with a mouse, Back goes on to the next step.
        if (_overlay is Overlay.Channels or Overlay.Tracks
            || (_overlay is Overlay.Seek or Overlay.Controls && !_mouse))
        {
            SetOverlay(Overlay.None);
            // Focus returns to the view itself after the panel or bar is gone.
            _ = Focus(FocusState.Programmatic);
            return true;
        }
        if (exitFullScreenFirst && App.Window?.IsFullScreen is true)
        {
            ToggleFullScreen();
            return true;
        }
        Exit();
        // Back is always reported as handled, whichever step acted.
        return true;
    }

    // ----- Input -----

    /// <summary>Every remote key arrives here, through the host's key monitor.</summary>
    public bool HandlePreviewKey(Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Back-type keys are not handled here and return false.
        if (e.Key is VirtualKey.Back or VirtualKey.Escape or VirtualKey.GoBack or VirtualKey.GamepadB)
        {
            return false;
        }
        // Any other key marks remote use: both pointer flags are cleared and the cursor is hidden.
        _touch = false;
        _mouse = false;
        SetCursorHidden(true);
        // WasKeyDown marks auto-repeat, so a repeat of the same key adds to _repeat and any other
        // key starts over. Holding Right: events 1–9 seek 10 s, 10–21 seek 30 s, and later ones 60
        // s.
        if (e.Key == _repeatKey && e.KeyStatus.WasKeyDown)
        {
            _repeat++;
        }
        else
        {
            _repeat = 0;
            _repeatKey = e.Key;
        }

        // The control bar, channel list and tracks keep the navigation keys while open.
        if (_overlay is Overlay.Controls or Overlay.Channels or Overlay.Tracks)
        {
            if (_overlay == Overlay.Controls)
            {
                RestartHide();
            }
            // Only media keys, and Space when no overlay control has focus, act here; other keys
            // return false and stay with the focused control.
            return HandleMediaKeys(e.Key);
        }
        if (DigitOf(e.Key) is { } digit)
        {
            // Digits feed the controller's number entry, which comes back through
            // state.NumberInput into the badge.
            _vm.TypeDigit(digit);
            return true;
        }
        if (HandleMediaKeys(e.Key))
        {
            return true;
        }

        // Live: Up zaps back, Down zaps forward, Left opens the channel list and Right shows info.
        // VOD: Up and Down open the controls, while Left and Right seek by the repeat-scaled step
        // and show the seek bar.
        var live = _state.IsLive;
        switch (e.Key)
        {
            case VirtualKey.PageUp:
                _vm.Zap(1);
                return true;
            case VirtualKey.PageDown:
                _vm.Zap(-1);
                return true;
            case VirtualKey.Up or VirtualKey.GamepadDPadUp:
                if (live)
                {
                    _vm.Zap(-1);
                }
                else
                {
                    Show(Overlay.Controls);
                }
                return true;
            case VirtualKey.Down or VirtualKey.GamepadDPadDown:
                if (live)
                {
                    _vm.Zap(1);
                }
                else
                {
                    Show(Overlay.Controls);
                }
                return true;
            case VirtualKey.Left or VirtualKey.GamepadDPadLeft:
                if (live)
                {
                    Show(Overlay.Channels);
                }
                else
                {
                    _vm.SeekBy(-SeekStep());
                    Show(Overlay.Seek);
                }
                return true;
            case VirtualKey.Right or VirtualKey.GamepadDPadRight:
                if (live)
                {
                    Show(Overlay.Info);
                }
                else
                {
                    _vm.SeekBy(SeekStep());
                    Show(Overlay.Seek);
                }
                return true;
            case VirtualKey.Enter or VirtualKey.GamepadA:
                // A held key does not repeat the action.
                if (e.KeyStatus.WasKeyDown)
                {
                    return true;
                }
                // On a failure, Enter retries whether the item is live or VOD.
                if (_state.Status is PlayerStatus.Failed)
                {
                    _vm.Retry();
                }
                else if (live)
                {
                    OpenChannelList();
                }
                else
                {
                    Show(Overlay.Controls);
                }
                return true;
            // Several keys map to the same overlays, so keyboard, remote and gamepad all reach
            // them.
            case VirtualKey.T or VirtualKey.Application or VirtualKey.GamepadMenu:
                Show(Overlay.Tracks);
                return true;
            case VirtualKey.I or VirtualKey.G or VirtualKey.GamepadView:
                Show(Overlay.Info);
                return true;
            case VirtualKey.F:
                ToggleFullScreen();
                return true;
            case VirtualKey.M:
                SetMuted(!_host.Engine.Muted);
                return true;
            case VirtualKey.Add or OemPlus:
                ChangeVolume(5);
                return true;
            case VirtualKey.Subtract or OemMinus:
                ChangeVolume(-5);
                return true;
            case VirtualKey.A:
                _vm.CycleResizeMode();
                return true;
            default:
                return false;
        }
    }

    bool HandleMediaKeys(VirtualKey key)
    {
        switch (key)
        {
            case VirtualKey.Space when !FocusInside(_overlayLayer):
                // Space pauses only while no control in the player holds focus;
                // otherwise it is left to the focused control.
                _vm.TogglePlayPause();
                if (!_state.IsLive)
                {
                    Show(Overlay.Seek);
                }
                return true;
            case MediaPlayPause:
                _vm.TogglePlayPause();
                return true;
            // Next track zaps forward on live and plays the next episode otherwise; previous zaps
            // back on live and returns to the start of a VOD item.
            case MediaNextTrack:
                if (_state.IsLive)
                {
                    _vm.Zap(1);
                }
                else
                {
                    _vm.PlayNextEpisode();
                }
                return true;
            case MediaPreviousTrack:
                if (_state.IsLive)
                {
                    _vm.Zap(-1);
                }
                else
                {
                    _vm.SeekTo(0);
                }
                return true;
            case MediaStop:
                // Stop leaves the player through the same once-only Exit.
                Exit();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Seek length grows with how long the key has been held: 10 s, then 30 s after 9 repeats, then
    /// 60 s after 21.
    /// </summary>
    long SeekStep() => _repeat switch { > 20 => 60000, > 8 => 30000, _ => 10000 };

    /// <summary>
    /// Top-row and keypad digits both map to '0'–'9' by offset within each contiguous range;
    /// NumberPad7 gives '7'.
    /// </summary>
    static char? DigitOf(VirtualKey key) => key switch
    {
        >= VirtualKey.Number0 and <= VirtualKey.Number9
            => (char)('0' + ((int)key - (int)VirtualKey.Number0)),
        >= VirtualKey.NumberPad0 and <= VirtualKey.NumberPad9
            => (char)('0' + ((int)key - (int)VirtualKey.NumberPad0)),
        _ => null,
    };

    // ----- Mouse and touch -----

    void OnPointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Only mouse moves count; touch and pen moves do not reveal the bar.
        if (e.Pointer.PointerDeviceType != PointerDeviceType.Mouse)
        {
            return;
        }
        var point = e.GetCurrentPoint(_root).Position;
        // Jitter smaller than a pixel can arrive with no real movement; only real
        // movement reveals the bars.
        if (_lastPointer is { } last && System.Math.Abs(last.X - point.X) < 1 && System.Math.Abs(last.Y - point.Y) < 1)
        {
            return;
        }
        _lastPointer = point;
        _mouse = true;
        _touch = false;
        SetCursorHidden(false);
        // A real move shows the control bar in place of Info or Seek, or extends the bar's time if
        // it is already up; open panels are left alone.
        if (_overlay is Overlay.None or Overlay.Info or Overlay.Seek)
        {
            Show(Overlay.Controls);
        }
        else if (_overlay == Overlay.Controls)
        {
            RestartHide();
        }
    }

    void OnTapped(object sender, TappedRoutedEventArgs e)
    {
        e.Handled = true;
        // Mouse taps are deferred: the click timer restarts, and OnMouseClick runs 260 ms later
        // unless a double click stops it.
        if (e.PointerDeviceType == PointerDeviceType.Mouse)
        {
            _mouse = true;
            _clickTimer.Stop();
            _clickTimer.Start();
            return;
        }
        // A touch tap on a failure leaves the screen to the error card. Otherwise it toggles: an
        // open bar or panel closes, and with nothing open the bar appears.
        _touch = true;
        _mouse = false;
        if (_state.Status is PlayerStatus.Failed)
        {
            return;
        }
        Show(_overlay is Overlay.Controls or Overlay.Channels or Overlay.Tracks ? Overlay.None : Overlay.Controls);
    }

    void OnMouseClick()
    {
        // The error card keeps the screen, so a click does nothing on a failure.
        if (_state.Status is PlayerStatus.Failed)
        {
            return;
        }
        if (_overlay is Overlay.Channels or Overlay.Tracks)
        {
            SetOverlay(Overlay.None);
            return;
        }
        // On live a click toggles the bar; on VOD it toggles play and shows the bar.
        if (_state.IsLive)
        {
            Show(_overlay == Overlay.Controls ? Overlay.None : Overlay.Controls);
            return;
        }
        _vm.TogglePlayPause();
        Show(Overlay.Controls);
    }

    void OnDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        e.Handled = true;
        if (e.PointerDeviceType == PointerDeviceType.Mouse)
        {
            // Double click toggles full screen; the pending single click must not
            // also open the controls afterwards.
            _clickTimer.Stop();
            ToggleFullScreen();
            return;
        }
        // Live TV has no timeline to scrub.
        if (_state.IsLive)
        {
            return;
        }
        _touch = true;
        // The surface is split into thirds. Width 1200 gives a band of 400: x 300 seeks back 10 s,
        // x 900 (past 800) seeks forward 10 s, and x 600 toggles play.
        var x = e.GetPosition(_surface).X;
        var band = _surface.ActualWidth / 3;
        if (x < band)
        {
            _vm.SeekBy(-10000);
        }
        else if (x > _surface.ActualWidth - band)
        {
            _vm.SeekBy(10000);
        }
        else
        {
            _vm.TogglePlayPause();
        }
        // With the bar already up, only its countdown restarts; otherwise the seek bar shows the
        // new position.
        if (_overlay == Overlay.Controls)
        {
            RestartHide();
        }
        else
        {
            Show(Overlay.Seek);
        }
    }

    void ToggleFullScreen()
    {
        // Invalidate the overlay so the full-screen button shows the new state.
        App.Window?.ToggleFullScreen();
        _overlayKey = null;
        Render();
    }

    void ChangeVolume(int delta)
    {
        var engine = _host.Engine;
        // Muted counts as 0, so raising from mute starts at the step: muted at 70, +5 gives 5. The
        // result is clamped to 0–100, 0 mutes, and anything above unmutes.
        var volume = System.Math.Clamp((engine.Muted ? 0 : engine.Volume) + delta, 0, 100);
        engine.SetVolume(volume);
        engine.SetMuted(volume == 0);
        ShowVolume();
        // Restarting the save timer keeps a burst of wheel or key changes to one saved value.
        _volumeSave.Stop();
        _volumeSave.Start();
    }

    void SetMuted(bool muted)
    {
        var engine = _host.Engine;
        // Unmuting at volume 0 first sets 50, so unmuting is audible.
        if (!muted && engine.Volume == 0)
        {
            engine.SetVolume(50);
        }
        engine.SetMuted(muted);
        ShowVolume();
        // The bar's mute button shows a different icon depending on this state.
        _overlayKey = null;
        Render();
    }

    void ShowVolume()
    {
        var engine = _host.Engine;
        // The pill shows the muted text or the volume, and each call restarts its 1.5 s hide.
        _volumeText.Text = engine.Muted ? S("win_muted") : S("win_volume", engine.Volume);
        _volumeBox.Visibility = Visibility.Visible;
        _volumeTimer.Stop();
        _volumeTimer.Start();
    }

    /// <summary>
    /// One overlay is up at a time: Info, Seek and Controls are timed through RestartHide, and
    /// Channels and Tracks stay until closed.
    /// </summary>
    enum Overlay
    {
        None,
        Info,
        Seek,
        Controls,
        Channels,
        Tracks,
    }
}
