/*
 * Keeps one PlaybackEngine whose VideoView stays permanently in the video layer, and moves that
 * view between three placements: hidden, drawn over a preview slot, or filling the whole layer.
 * Opening a request builds a PlayerController and PlayerView, hides the content and switches to
 * the full placement. Closing disposes both and either hands the stream back to an active
 * LivePreviewController or stops the engine, then restores focus. While in preview, each
 * LayoutUpdated of the content re-measures the slot in video-layer coordinates, then sizes,
 * offsets and clips the view to it, and an overlay grid follows the same rect. The static entry
 * points act only after Initialize has set Current.
 */
using System.Runtime.InteropServices;
using LibVLCSharp.Platforms.Windows;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Playback;
using PelnoFen.Core.Settings;
using Windows.Foundation;

namespace PelnoFen.App.Ui.Player;

/// <summary>
/// Drži jednu VLC reprodukciju (PlaybackEngine) i određuje gde se ona prikazuje: u
/// uživo predogledu na mestu slota ili preko celog prozora. Kontroler jedne sesije je
/// <see cref="PlayerController"/>, a njen prikaz <see cref="PlayerView"/>.
///
/// VideoView se NE SME ukloniti iz visual tree-a — to seče surface i prozor
/// postaje crn (poznata VLC-WinUI zamka). Zato je trajno u video sloju; oblik se
/// menja kompozicionom clip-geometrijom i marginom/poravnanjem. A pre nego što njen
/// sadržaj postane vidljiv, veličina se postavlja na stvarnu površinu slota.
/// </summary>
public sealed class PlayerHost
{
    /// <summary>
    /// Hidden keeps the view transparent, Preview sizes it to the slot, Full stretches it over the
    /// video layer with a black backdrop.
    /// </summary>
    private enum Placement { Hidden, Preview, Full }

    public static PlayerHost? Current { get; private set; }
    public PlaybackEngine Engine { get; }
    public bool IsOpen => _controller is not null;

    public PlayerController? Controller => _controller;

    private readonly Grid _videoLayer;
    private readonly Grid _playerLayer;
    private readonly Grid _content;
    private Placement _placement = Placement.Hidden;
    private FrameworkElement? _slot;
    /// <summary>
    /// Last measured slot rect in video-layer coordinates; Rect.Empty means unknown or unusable.
    /// Resetting it to Empty forces the next TrackSlot to reapply geometry, since TrackSlot returns
    /// early when the rect is unchanged.
    /// </summary>
    private Rect _slotRect;
    private double _slotRadius;
    private LivePreviewController? _preview;
    private PlayerController? _controller;
    private PlayerView? _view;
    /// <summary>
    /// Focused control and fullscreen state captured when a session opens, and used on close to
    /// restore focus and to decide whether to leave fullscreen.
    /// </summary>
    private Control? _focusBefore;
    private bool _fullScreenBefore;

    /// <summary>
    /// Flags for SetThreadExecutionState; passing EsContinuous alone clears the display and system
    /// requirements set earlier.
    /// </summary>
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsDisplayRequired = 0x00000002;

    [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <summary>
    /// Added to the video layer before the VideoView, so it lies behind it; it is shown only in the
    /// full placement.
    /// </summary>
    private readonly Border _blackout = new()
    {
        Background = Theme.Brush(Colors.Black),
        Visibility = Visibility.Collapsed,
    };

    /// <summary>
    /// Sits in the player layer over the slot; it is not hit-testable, so input reaches the
    /// elements beneath it.
    /// </summary>
    private readonly Grid _previewOverlay = new()
    {
        IsHitTestVisible = false,
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top,
        Visibility = Visibility.Collapsed,
    };

    private PlayerHost(Grid videoLayer, Grid playerLayer, Grid content, AppPreferences prefs)
    {
        _videoLayer = videoLayer;
        _playerLayer = playerLayer;
        _content = content;
        Engine = new PlaybackEngine(videoLayer.DispatcherQueue, prefs.SubtitleStyle, prefs.Volume);
        // The view starts transparent and only becomes visible through Place or
        // UpdatePreviewVisibility.
        Engine.View.Opacity = 0;
        _videoLayer.IsHitTestVisible = false;
        _videoLayer.Children.Add(_blackout);
        _videoLayer.Children.Add(Engine.View);
        _playerLayer.Children.Add(_previewOverlay);
        // SizeChanged keeps the full-size resize in step with the window; LayoutUpdated drives
        // TrackSlot, which returns at once outside the preview placement.
        _videoLayer.SizeChanged += (_, _) => ApplyResize();
        _content.LayoutUpdated += (_, _) => TrackSlot();
    }

    /// <param name="videoLayer">Sloj u kom trajno stoji VideoView.</param>
    /// <param name="playerLayer">Sloj u koji se umeću PlayerView i predogledni sloj.</param>
    /// <param name="content">Celokupni sadržaj (skriva se dok je plejer otvoren).</param>
    public static void Initialize(Grid videoLayer, Grid playerLayer, Grid content)
    {
        Current = new PlayerHost(videoLayer, playerLayer, content, App.Services.Prefs.Current);
        // Later preference changes keep updating the engine's subtitle style.
        App.Services.Prefs.Flow.Subscribe(p => Current.Engine.SetSubtitleStyle(p.SubtitleStyle));
    }

    /// <summary>
    /// Direktan puni pregled (EPG/VOD sa liste).
    /// </summary>
    public static void Open(PlayerRequest request) => Current?.OpenPlayer(request, null);

    /// <summary>
    /// Puni pregled iz aktivnog <see cref="LivePreviewController"/>-a:
    /// preuzima predogled preko <see cref="LiveHandoff"/>-a.
    /// </summary>
    public static void OpenFromPreview(PlayerRequest request, LiveHandoff? handoff)
        => Current?.OpenPlayer(request with { Preview = true }, handoff);

    private void OpenPlayer(PlayerRequest request, LiveHandoff? handoff)
    {
        var services = App.Services;
        if (services is null) return;
        // A session that is already open is closed first without returning to the preview, so any
        // handoff it returns stops the engine.
        if (_controller is not null) CloseInternal(false);
        // Only a focused Control is remembered; any other focused element, or a missing XamlRoot,
        // leaves null.
        _focusBefore = _content.XamlRoot is null ? null
            : FocusManager.GetFocusedElement(_content.XamlRoot) as Control;
        _fullScreenBefore = App.Window?.IsFullScreen == true;

        var controller = new PlayerController(services, Engine, request, handoff);
        _controller = controller;
        // The handler captures this controller, so OnExternalLaunch can ignore events from a
        // controller that has since been replaced.
        controller.ExternalLaunchRequested += launch => OnExternalLaunch(controller, launch);
        var view = new PlayerView(controller, this);
        _view = view;
        _playerLayer.Children.Add(view);
        // Hiding the content also makes TrackSlot measure an empty rect until it is visible again.
        _content.Visibility = Visibility.Collapsed;
        _previewOverlay.Visibility = Visibility.Collapsed;
        Place(Placement.Full);
        KeepDisplayOn(true);
    }

    public void Close()
    {
        if (_controller is null) return;
        _controller.PrepareExitToList();
        CloseInternal(exitToPreview: true);
    }

    private void CloseInternal(bool exitToPreview)
    {
        // The fields are cleared before controller.Close, so a nested call sees no open session
        // and returns at the null check.
        var controller = _controller;
        var view = _view;
        if (controller is null) return;
        _controller = null;
        _view = null;
        var handoff = controller.Close();
        if (view is not null)
        {
            view.Dispose();
            _playerLayer.Children.Remove(view);
        }
        KeepDisplayOn(false);
        // Leaves fullscreen only when the window was not fullscreen before opening but is now.
        if (!_fullScreenBefore && App.Window?.IsFullScreen == true) App.Window.SetFullScreen(false);
        _content.Visibility = Visibility.Visible;
        // The stream returns to the preview only on a regular Close, when the controller returned
        // a handoff and the preview is still active; Place then re-measures the slot.
        if (exitToPreview && handoff is not null && _preview is { IsActive: true } p)
        {
            p.Adopt(handoff);
            Place(Placement.Preview);
        }
        else
        {
            // A handoff that is not adopted means the engine still holds this session's media, so
            // it is stopped. The preview placement is kept only if the active preview has a
            // channel.
            if (handoff is not null) Engine.Stop();
            Place(_preview is { IsActive: true, State.Value.Channel: not null } ? Placement.Preview : Placement.Hidden);
        }
        var focus = _focusBefore;
        _focusBefore = null;
        // If the top page handles the player closing itself, focus restoration is skipped.
        if (App.Navigator?.Top?.OnPlayerClosed() == true) return;
        // Queued so it runs after the content becomes visible again. The previous control gets
        // focus only if it is still in the tree, loaded, and accepts focus; otherwise the page's
        // initial focus is used.
        _content.DispatcherQueue.TryEnqueue(() =>
        {
            if (focus is not null && focus.XamlRoot is not null && focus.IsLoaded
                && focus.Focus(FocusState.Programmatic)) return;
            App.Navigator?.Top?.FocusInitial();
        });
    }

    /// <summary>Pokreće eksterni plejer; ako uspe, zatvara ugrađeni prikaz.</summary>
    private void OnExternalLaunch(PlayerController controller, ExternalLaunch launch)
    {
        if (controller != _controller) return;
        // On success the session closes without returning to the preview; on failure the
        // controller is told and stays open.
        if (ExternalPlayers.Launch(launch.Program, launch.Url, launch.Title, launch.StartPositionMs))
            CloseInternal(exitToPreview: false);
        else controller.ExternalLaunchFailed();
    }


    public void StopAll()
    {
        // The session closes first, then the preview stops, and the engine is stopped regardless
        // of who owned the media.
        CloseInternal(exitToPreview: false);
        _preview?.Stop();
        Engine.Stop();
        Place(Placement.Hidden);
    }

    /// <summary>Radio svira kroz zaseban plejer; pri prelasku na Radio zaustavlja se predogled.</summary>
    public void StopPreviewForRadio()
    {
        _preview?.Stop();
        // The engine is stopped here only when no full session owns it.
        if (_controller is null && Engine.HasMedia) Engine.Stop();
    }

    /// <summary>Tasteri kontrola punog pregleda (video sloj nema fokus, pa ih preuzima PlayerView).</summary>
    public bool HandlePreviewKey(KeyRoutedEventArgs e) => _view?.HandlePreviewKey(e) == true;

    /// <summary>
    /// Escape counts as escape only if the window was not already fullscreen before the player
    /// opened.
    /// </summary>
    public bool HandleBack(bool escape = false) => _view?.HandleBack(escape && !_fullScreenBefore) == true;

    public void OnBackground()
    {
        _controller?.OnBackground();
        // With an open session the controller handles going to the background; otherwise only the
        // preview is stopped.
        if (_controller is null) _preview?.Stop();
    }

    public void OnForeground() => _controller?.OnForeground();


    public void AttachPreview(LivePreviewController preview, FrameworkElement slot, double radius)
    {
        _preview = preview;
        _slot = slot;
        _slotRadius = radius;
        _slotRect = Rect.Empty;
        preview.StateChanged += OnPreviewState;
        // While a full session is open the placement stays Full; the preview's state is applied
        // when that session closes.
        if (_controller is null)
            Place(preview.State.Value.Channel is not null ? Placement.Preview : Placement.Hidden);
    }

    public void DetachPreview(LivePreviewController preview)
    {
        // Only the currently attached preview can detach, so a late detach from a replaced preview
        // is ignored.
        if (!ReferenceEquals(_preview, preview)) return;
        preview.StateChanged -= OnPreviewState;
        _preview = null;
        _slot = null;
        _previewOverlay.Children.Clear();
        _previewOverlay.Visibility = Visibility.Collapsed;
        if (_controller is null) Place(Placement.Hidden);
    }

    public void SetPreviewOverlay(UIElement? content)
    {
        _previewOverlay.Children.Clear();
        if (content is not null) _previewOverlay.Children.Add(content);
        UpdatePreviewOverlay();
    }

    private void OnPreviewState()
    {
        // Preview state changes are ignored while a full session owns the view.
        if (_controller is not null) return;
        Place(_preview?.State.Value.Channel is not null ? Placement.Preview : Placement.Hidden);
    }

    private void Place(Placement placement)
    {
        _placement = placement;
        var view = Engine.View;
        switch (placement)
        {
            case Placement.Preview:
                _blackout.Visibility = Visibility.Collapsed;
                view.Opacity = 0;
                // Clearing the rect makes TrackSlot reapply the geometry even if the slot has not
                // moved.
                _slotRect = Rect.Empty;
                TrackSlot();
                break;
            case Placement.Full:
                _blackout.Visibility = Visibility.Visible;
                view.HorizontalAlignment = HorizontalAlignment.Stretch;
                view.VerticalAlignment = VerticalAlignment.Stretch;
                view.Margin = new Thickness(0);
                // NaN size lets the stretch alignment fill the layer, and removing the clip drops
                // the rounded corners.
                view.Width = double.NaN;
                view.Height = double.NaN;
                view.Opacity = 1;
                SetClip(null, 0);
                break;
            default:
                _blackout.Visibility = Visibility.Collapsed;
                view.Opacity = 0;
                _previewOverlay.Visibility = Visibility.Collapsed;
                break;
        }
        // In the hidden placement ApplyResize does nothing.
        ApplyResize();
    }

    private void TrackSlot()
    {
        if (_placement != Placement.Preview || _slot is not { } slot) return;
        Rect r;
        try
        {
            // Slot bounds are transformed into video-layer coordinates; e.g. a 320×180 slot at
            // (40,100) gives Rect(40,100,320,180). The rect is Empty if the slot is not in the
            // tree, has no width, is not loaded, or the content is hidden.
            r = slot.XamlRoot is null || slot.ActualWidth <= 0 || !slot.IsLoaded || _content.Visibility != Visibility.Visible
                ? Rect.Empty
                : slot.TransformToVisual(_videoLayer).TransformBounds(new Rect(0, 0, slot.ActualWidth, slot.ActualHeight));
        }
        catch (ArgumentException)
        {
            // Vizuelno stablo se možda upravo menja; sledeće LayoutUpdated
            // ponovo izračunava geometriju.
            r = Rect.Empty;
        }
        // LayoutUpdated fires often, so an unchanged rect skips all further work.
        if (r == _slotRect) return;
        _slotRect = r;
        var view = Engine.View;
        // A rect narrower than 2 is treated as unusable: the view and the overlay are hidden.
        if (r.IsEmpty || r.Width < 2)
        {
            view.Opacity = 0;
            _previewOverlay.Visibility = Visibility.Collapsed;
            return;
        }
        view.HorizontalAlignment = HorizontalAlignment.Left;
        view.VerticalAlignment = VerticalAlignment.Top;
        view.Margin = new Thickness(r.X, r.Y, 0, 0);
        view.Width = r.Width;
        view.Height = r.Height;
        // The clip size matches the view size; a radius of 0 or less removes the clip in SetClip.
        SetClip(new System.Numerics.Vector2((float)r.Width, (float)r.Height), _slotRadius);
        UpdatePreviewVisibility();
        ApplyResize();
    }

    /// <summary>Video predogleda je vidljiv samo dok se prikazuje bez greške i slot ima poznatu površinu.</summary>
    public void UpdatePreviewVisibility()
    {
        if (_placement != Placement.Preview) return;
        var state = _preview?.State.Value;
        // Visible only when the preview is showing, has not failed, and the slot rect is known.
        bool visible = state is not null && state.Showing && !state.Failed && !_slotRect.IsEmpty;
        Engine.View.Opacity = visible ? 1 : 0;
        UpdatePreviewOverlay();
    }

    private void UpdatePreviewOverlay()
    {
        // The overlay also needs content and no open full session.
        bool visible = _placement == Placement.Preview && !_slotRect.IsEmpty && _previewOverlay.Children.Count > 0 && _controller is null;
        _previewOverlay.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) return;
        _previewOverlay.Margin = new Thickness(_slotRect.X, _slotRect.Y, 0, 0);
        _previewOverlay.Width = _slotRect.Width;
        _previewOverlay.Height = _slotRect.Height;
    }

    private void SetClip(System.Numerics.Vector2? size, double radius)
    {
        var visual = ElementCompositionPreview.GetElementVisual(Engine.View);
        if (size is null || radius <= 0) { visual.Clip = null; return; }
        var compositor = visual.Compositor;
        var geometry = compositor.CreateRoundedRectangleGeometry();
        geometry.Size = size.Value;
        // The same radius is used on both axes.
        geometry.CornerRadius = new System.Numerics.Vector2((float)radius);
        visual.Clip = compositor.CreateGeometricClip(geometry);
    }

    /// <summary>Prilagođava veličinu VLC slike površini slota ili celog video sloja.</summary>
    public void ApplyResize()
    {
        var view = Engine.View;
        switch (_placement)
        {
            case Placement.Preview when !_slotRect.IsEmpty:
                // Uses the view's explicit Width and Height, which TrackSlot copied from the slot
                // rect; nothing is resized while that rect is empty.
                Engine.SetResize(ResizeMode.Fit, view.Width, view.Height);
                break;
            case Placement.Full:
                // Uses the session's resize mode, or Fit when there is no controller, over the
                // video layer's actual size.
                Engine.SetResize(_controller?.State.Value.ResizeMode ?? ResizeMode.Fit,
                    _videoLayer.ActualWidth, _videoLayer.ActualHeight);
                break;
        }
    }


    /// <summary>Sprečava gašenje ekrana tokom reprodukcije.</summary>
    private static void KeepDisplayOn(bool on)
    {
        // On sets continuous, display and system requirements; off sends continuous alone to clear
        // them. A failure is logged and not rethrown.
        try { SetThreadExecutionState(on ? EsContinuous | EsDisplayRequired | EsSystemRequired : EsContinuous); }
        catch (Exception ex) { AppLog.W("Player", "Stanje napajanja nije postavljeno", ex); }
    }
}
