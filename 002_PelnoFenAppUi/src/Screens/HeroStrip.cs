/*
 * Shows a row of movie posters that rotates one card at a time, driven by a one-shot timer and by
 * arrow buttons, keys, the wheel and touch drags. Each step goes through Step, which moves or
 * parks focus, then after a short delay rotates the panel's children (Rotate) and animates a
 * TranslateTransform from the jumped offset back to zero, so the instant reorder looks like a
 * slide. Drags move the same transform directly and rotate whenever the offset passes half a
 * pitch. Shared state (_advance, _pending, _slide, _dragging, _hovered, _moving) decides whether
 * the rotation timer may run, and RestartTimer arms it only when none of these hold it. StripPanel
 * places children by slot from the current StripLayout, with an invisible probe card that sets a
 * minimum row height.
 */
using System.Diagnostics;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System;
using Windows.UI.Core;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;

namespace PelnoFen.App.Ui.Screens;

// Home's hero card: recently added movies in a strip of posters with ‹ ›
// arrows. Rotation rules:
//   - One step per PosterStrip.Interval. Mouse hover pauses it and shows the
//     arrows; any key, click or focus arriving from outside restarts the wait.
//   - An open player, a dialog or a hidden window skips the step.
//   - Keyboard focus on a card moves along with it.
// The whole strip is a StripPanel that slides one pitch along a
// rendertransform; dragging, the wheel and the arrows step it too.
internal sealed class HeroStrip
{
    /// <summary>
    /// Pause between Step choosing a direction (and moving focus) and _advanceTimer applying the
    /// rotation; further steps in that window wait in _pending.
    /// </summary>
    private static readonly TimeSpan AdvanceDelay = TimeSpan.FromMilliseconds(50);

    private readonly Grid _card;
    private readonly Border _eyebrow;
    private readonly TvSurface _previous;
    private readonly TvSurface _next;
    private readonly DispatcherQueueTimer _timer;
    private readonly DispatcherQueueTimer _advanceTimer;
    /// <summary>
    /// Focus callbacks: _parkFocus gets the card before cards are replaced or focus must leave a
    /// card, _restoreFocus puts focus on a given card, and _releaseAnchor runs when parked focus
    /// can't be brought back.
    /// </summary>
    private readonly Action<FrameworkElement> _parkFocus;
    private readonly Action<Control> _restoreFocus;
    private readonly Action _releaseAnchor;
    // Set when parked focus ended up outside the strip; checked again once
    // keyboard input resumes.
    private object? _parkedOn;

    /// <summary>
    /// Hosts the panel with the two arrow buttons added after it, so they draw over the cards; its
    /// size changes set the clip and drive Relayout.
    /// </summary>
    private readonly Grid _row = new()
    {
        Background = Theme.Brush(Colors.Transparent),
    };
    private readonly StripPanel _panel = new();
    /// <summary>
    /// _shift.X is the strip's visual offset: 0 at rest, the live offset while dragging, the
    /// animated value during a slide.
    /// </summary>
    private readonly TranslateTransform _shift = new();
    private const double TopPadding = 22, EyebrowGap = 6, BottomPadding = 14;
    private IReadOnlyList<Movie> _movies = [];
    private bool _subtitles;
    private StripLayout? _layout;
    /// <summary>
    /// True when layout.Moves says the list needs rotating; when false, steps, the timer, the
    /// arrows, keys, the wheel and drags all do nothing.
    /// </summary>
    private bool _moving;
    /// <summary>
    /// Movie index shown in slot 0; Card maps slot s to the movie at _start + s.
    /// </summary>
    private int _start;
    private Storyboard? _slide;
    private double _slideFrom;
    private long _slideStarted;
    /// <summary>
    /// Queued direction, 0 for none; a later step overwrites an earlier one, so at most one step
    /// waits.
    /// </summary>
    private int _pending;
    /// <summary>
    /// Direction waiting on _advanceTimer, 0 for none; while nonzero, further steps queue and the
    /// rotation timer stays off.
    /// </summary>
    private int _advance;
    private bool _hovered;
    private bool _dragging;
    private double _dragOffset;
    /// <summary>
    /// Wheel delta not yet turned into steps; each full 120 becomes one step.
    /// </summary>
    private int _wheel;

    public HeroStrip(Action<FrameworkElement> parkFocus, Action<Control> restoreFocus, Action releaseAnchor)
    {
        _parkFocus = parkFocus;
        _restoreFocus = restoreFocus;
        _releaseAnchor = releaseAnchor;

        _card = HomeScreen.HeroCard(out var sections);
        // NaN is Auto height, so the card grows with the row.
        _card.Height = double.NaN;
        _eyebrow = PelnoFen.App.Ui.Controls.Buttons.Eyebrow(Dsl.S("hero_recently_added"));
        _eyebrow.Margin = new Thickness(30, TopPadding, 30, 0);

        _panel.RenderTransform = _shift;
        _row.Margin = new Thickness(0, EyebrowGap, 0, BottomPadding);
        _previous = Arrow("\uE76B", -1, HorizontalAlignment.Left);
        _next = Arrow("\uE76C", 1, HorizontalAlignment.Right);
        _row.Children.Add(_panel);
        _row.Children.Add(_previous);
        _row.Children.Add(_next);
        Dsl.Add(sections, Dsl.VStack(0, _eyebrow, _row).At(0, 0, 1, 2));

        var queue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        // One-shot: RestartTimer arms it again once a step has settled.
        _timer = queue.CreateTimer();
        _timer.IsRepeating = false;
        _timer.Interval = PosterStrip.Interval;
        _timer.Tick += (_, _) => OnTick();
        // Second one-shot timer; it applies a step's rotation AdvanceDelay after Step.
        _advanceTimer = queue.CreateTimer();
        _advanceTimer.IsRepeating = false;
        _advanceTimer.Interval = AdvanceDelay;
        _advanceTimer.Tick += (_, _) => Advance();

        _card.Loaded += (_, _) =>
        {
            // Removing before adding keeps a single subscription when the card is loaded again
            // after an unload.
            InputMode.Changed -= OnInputModeChanged;
            InputMode.Changed += OnInputModeChanged;
            RestartTimer();
        };
        _card.Unloaded += (_, _) =>
        {
            InputMode.Changed -= OnInputModeChanged;
            OnUnloaded();
        };
        // handledEventsToo is true, so keys and presses that children already handled still
        // restart the wait.
        _card.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, _) => RestartTimer()), true);
        _card.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => RestartTimer()), true);
        _row.GettingFocus += (_, e) =>
        {
            // Moving between cards inside the row doesn't count; only focus arriving from outside,
            // or with no previous element, restarts the wait.
            if (e.OldFocusedElement is not DependencyObject old || !Dsl.IsDescendantOf(old, _row))
                RestartTimer();
        };
        _row.KeyDown += OnKey;
        _row.PointerEntered += (_, e) =>
        {
            // Only a mouse counts as hovering; touch and pen contacts neither pause the timer nor
            // show the arrows.
            if (e.Pointer.PointerDeviceType != PointerDeviceType.Mouse) return;
            _hovered = true;
            _timer.Stop();
            UpdateArrows();
        };
        _row.PointerExited += (_, _) =>
        {
            // Exits that never set _hovered, such as touch, return here without restarting the
            // timer.
            if (!_hovered) return;
            _hovered = false;
            UpdateArrows();
            RestartTimer();
        };
        _row.AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler(OnWheel), false);

        // TranslateX lets horizontal drags reach the handlers below; OnDragStarted ends mouse
        // manipulations at once, so only touch and pen drag.
        _row.ManipulationMode = ManipulationModes.TranslateX | ManipulationModes.System;
        _row.ManipulationStarted += OnDragStarted;
        _row.ManipulationDelta += (_, e) =>
        {
            // Delta.Translation is the change since the last event, so it is added to the offset
            // DragTo left behind.
            if (_dragging) DragTo(_dragOffset + e.Delta.Translation.X);
        };
        _row.ManipulationCompleted += (_, e) =>
        {
            if (_dragging) EndDrag(e.Velocities.Linear.X);
        };

        _row.SizeChanged += (_, e) =>
        {
            // Clipping to the row's bounds hides cards slid outside it and the probe placed far to
            // the left.
            _row.Clip = new RectangleGeometry { Rect = new Rect(0, 0, e.NewSize.Width, e.NewSize.Height) };
            // Sub-pixel width changes are ignored; height-only changes just update the clip.
            if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) >= 0.5) Relayout(e.NewSize.Width);
        };
    }

    public FrameworkElement View => _card;

    // Unchanged list -> leave the strip as it is.
    public void SetMovies(IReadOnlyList<Movie> movies)
    {
        if (movies.SequenceEqual(_movies)) return;
        // Computed from the old stream-id list and old _start before _movies is replaced, then
        // applied to the new list.
        _start = PosterStrip.KeepStart(_movies.Select(m => m.StreamId).ToList(), _start,
            movies.Select(m => m.StreamId).ToList());
        _movies = movies;
        // When any movie has a year subtitle the probe gets one too, so the row is at least as
        // tall as a card with a subtitle line, whichever movies are in view.
        _subtitles = movies.Any(m => Format.YearSubtitle(m.Name, m.Year) is not null);
        Rebuild();
    }

    /// <summary>
    /// False when there is no card at slot 0 or Focus refuses it.
    /// </summary>
    public bool FocusFirst() => CardAt(0) is { } c && c.Focus(FocusState.Programmatic);

    // An open player, a dialog or a hidden window are checked by OnTick;
    // everything else that holds the rotation is checked here.
    public void RestartTimer()
    {
        // Stopping first makes each call restart the full interval instead of leaving an older
        // countdown running.
        _timer.Stop();
        if (_moving && !_hovered && !_dragging && _slide is null && _advance == 0 && _card.IsLoaded)
            _timer.Start();
    }

    private void OnTick()
    {
        if (Player.PlayerHost.Current?.IsOpen == true || Dialogs.AnyOpen ||
            _card.XamlRoot?.IsHostVisible == false)
        {
            // A held step isn't queued; it is retried one full interval later.
            RestartTimer();
            return;
        }
        Step(1);
    }

    private void OnUnloaded()
    {
        _timer.Stop();
        _pending = 0;
        _dragging = false;
        _hovered = false;
        _wheel = 0;
        // A waiting advance is applied without animation and the slide is cut, so the strip is at
        // rest with _shift.X at 0 when loaded again.
        FinishAdvance();
        StopSlide();
        UpdateArrows();
    }

    private TvSurface Arrow(string glyph, int direction, HorizontalAlignment align)
    {
        var button = Buttons.IconButton(glyph, null, () => Step(direction));
        // Not a tab stop: keyboard users step with Right on the last full card instead (OnKey).
        button.IsTabStop = false;
        button.HorizontalAlignment = align;
        button.VerticalAlignment = VerticalAlignment.Center;
        button.Margin = Dsl.Pad(4, 0);
        button.Visibility = Visibility.Collapsed; // until hovered while the strip moves
        return button;
    }

    private void UpdateArrows()
    {
        var visible = (_hovered && _moving).ToVisibility();
        _previous.Visibility = visible;
        _next.Visibility = visible;
    }

    private void Relayout(double width)
    {
        // Widths under one pixel are skipped and the old layout kept.
        if (width < 1) return;
        var layout = PosterStrip.Layout(width, Theme.Dimens.RowSpacing, Theme.Dimens.PosterWidth);
        // An equal layout (by StripLayout's ==) needs no work even though the width changed.
        if (layout == _layout) return;
        var old = _layout;
        // Pending work is settled against the old layout, which is still in _layout here.
        FinishAdvance();
        _pending = 0;
        _dragging = false;
        StopSlide();
        _layout = layout;
        _eyebrow.Margin = new Thickness(layout.Padding, TopPadding, layout.Padding, 0);

        // A first layout, a switch between moving and static, or an empty panel needs new cards;
        // otherwise the existing cards are resized and kept, so a focused card stays in place.
        if (old is null || layout.Moves(_movies.Count) != _moving || _panel.Children.Count == 0)
        {
            Rebuild();
            return;
        }
        var focused = FocusedSlot();
        // The loop also resizes the probe, a TvSurface at child 0.
        foreach (UIElement item in _panel.Children)
            if (item is TvSurface card) Media.ResizePosterCard(card, layout.CardWidth);
        if (_moving)
        {
            // Children.Count - 1 is the card count; cards are added or removed at the end until it
            // matches the new count, and a card added as child i is built for slot firstSlot + i -
            // 1.
            var (firstSlot, count) = layout.Slots(_movies.Count);
            while (_panel.Children.Count - 1 < count)
                _panel.Children.Add(Card(firstSlot + _panel.Children.Count - 1));
            while (_panel.Children.Count - 1 > count)
                _panel.Children.RemoveAt(_panel.Children.Count - 1);
        }
        _panel.Layout = layout;
        // Example: focus on slot 4 and the new layout has Full 3; if slot 4 is no longer full,
        // focus moves to slot 2, the last full one.
        if (focused is { } n && !layout.IsFull(n)) FollowFocus(Math.Clamp(n, 0, layout.Full - 1));
        UpdateTabStops();
        _panel.InvalidateMeasure();
        RestartTimer();
    }

    private void Rebuild()
    {
        var layout = _layout;
        if (layout is null) return;
        var focused = FocusedSlot();
        // Park focus while the cards are replaced; it is restored below.
        if (focused is not null) _parkFocus(_card);
        _timer.Stop();
        _advanceTimer.Stop();
        _advance = 0;
        _pending = 0;
        _dragging = false;
        StopSlide();
        // Moves decides from the movie count whether this layout rotates; a static strip starts at
        // movie 0.
        _moving = layout.Moves(_movies.Count);
        if (!_moving) _start = 0;

        var (firstSlot, count) = layout.Slots(_movies.Count);
        _panel.Children.Clear();
        // The probe is child 0, so CardAt, FocusedSlot and UpdateTabStops count cards from child
        // 1.
        _panel.Probe = Probe(layout);
        _panel.Children.Add(_panel.Probe);
        _panel.FirstSlot = firstSlot;
        _panel.Layout = layout;
        for (var slot = firstSlot; slot < firstSlot + count; slot++) _panel.Children.Add(Card(slot));
        UpdateTabStops();
        UpdateArrows();
        _panel.InvalidateMeasure();
        if (focused is { } n && count > 0)
        {
            // Example: focus was on slot 5, Full is 4 and 6 cards exist, so focus returns to slot
            // 3; with 2 cards it returns to slot 1.
            var slot = Math.Clamp(n, 0, Math.Min(layout.Full, count) - 1);
            if (CardAt(slot) is { } card) _restoreFocus(card);
        }
        RestartTimer();
    }

    private TvSurface Probe(StripLayout layout)
    {
        // Sample text and, when _subtitles is set, a sample subtitle give an invisible card that
        // the panel measures along with the real ones.
        var card = Media.PosterCard("Ag", null, () => { }, layout.CardWidth,
            _subtitles ? "2000" : null);
        // Hidden from taps, the tab order and the automation tree, so only its size has any
        // effect.
        card.IsTabStop = false;
        card.IsHitTestVisible = false;
        card.Opacity = 0;
        AutomationProperties.SetAccessibilityView(card, AccessibilityView.Raw);
        return card;
    }

    private TvSurface Card(int slot)
    {
        // _start + slot is wrapped into the list by PosterStrip.Wrap; _layout must be set before
        // any card is built.
        var movie = _movies[PosterStrip.Wrap(_start + slot, _movies.Count)];
        var card = Media.PosterCard(movie.Name, movie.Poster, () => Go.Movie(movie.StreamId, false), _layout!.CardWidth,
            Format.YearSubtitle(movie.Name, movie.Year));
        // The automation id carries the stream id, so each card can be found by its movie.
        AutomationProperties.SetAutomationId(card, $"hero-movie:{movie.StreamId}");
        return card;
    }

    // Child 0 is the probe; the cards follow it, starting at FirstSlot.
    private TvSurface? CardAt(int slot)
    {
        // Example: with FirstSlot -1, slot -1 is child 1 and slot 0 is child 2; indexes outside
        // the cards give null.
        var index = slot - _panel.FirstSlot + 1;
        return index < 1 || index >= _panel.Children.Count ? null : _panel.Children[index] as TvSurface;
    }

    private int? FocusedSlot()
    {
        if (_card.XamlRoot is not { } xamlRoot ||
            Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(xamlRoot) is not DependencyObject focused)
            return null;
        // Inverse of CardAt: focus anywhere inside a card's subtree counts, focus elsewhere gives
        // null.
        for (var i = 1; i < _panel.Children.Count; i++)
            if (Dsl.IsDescendantOf(focused, _panel.Children[i])) return i - 1 + _panel.FirstSlot;
        return null;
    }

    private void UpdateTabStops()
    {
        var layout = _layout;
        if (layout is null) return;
        for (var i = 1; i < _panel.Children.Count; i++)
            if (_panel.Children[i] is TvSurface card)
                card.IsTabStop = layout.IsFull(i - 1 + _panel.FirstSlot);
    }

    private void FollowFocus(int slot)
    {
        var card = CardAt(slot);
        if (card is null) return;
        // Focus needs IsTabStop, so the flag is set first even on a clipped card; each caller runs
        // UpdateTabStops afterwards, directly or through FinishAdvance.
        card.IsTabStop = true;
        card.Focus(FocusState.Programmatic);
    }

    // Shifts the strip by one movie: the card at one end goes, the next one
    // comes in at the other.
    private void Rotate(int direction)
    {
        var total = _movies.Count;
        var (firstSlot, count) = _layout!.Slots(total);
        // Forward drops the first card (child 1) and appends the last slot; backward drops the
        // last card and inserts the first slot at child 1. Card runs after _start changes, so it
        // builds the incoming movie.
        if (direction > 0)
        {
            _start = PosterStrip.Wrap(_start + 1, total);
            _panel.Children.RemoveAt(1);
            _panel.Children.Add(Card(firstSlot + count - 1));
        }
        else
        {
            _start = PosterStrip.Wrap(_start - 1, total);
            _panel.Children.RemoveAt(_panel.Children.Count - 1);
            _panel.Children.Insert(1, Card(firstSlot));
        }
        // Cards jump one pitch at once; callers offset _shift by the same pitch to hide the jump.
        _panel.InvalidateArrange();
    }

    private void Step(int direction)
    {
        // A drag owns the offset, so steps during a drag are dropped.
        if (!_moving || _layout is null || _dragging) return;
        _timer.Stop();
        // One advance at a time; a step that would carry the strip too far
        // ahead waits in _pending until the slide settles.
        if (_advance != 0 || Math.Abs(CurrentOffset() + direction * _layout.Pitch) > 1.75 * _layout.Pitch)
        {
            // Example with pitch 200: just after a forward step the offset is near 200, so another
            // forward step would reach 400 > 350 and waits; once the slide is below 150, a new
            // step goes ahead.
            _pending = direction;
            return;
        }
        // Focus on a card moves with the strip: keyboard users follow it
        // directly, otherwise focus is parked first.
        if (FocusedSlot() is { } n)
        {
            // Focus goes one slot further in the step's direction; after Rotate that card sits in
            // the slot focus was on, so focus keeps its place on screen while the movies move.
            if (InputMode.Keyboard) FollowFocus(n + direction);
            else Park(n + direction);
        }
        _advance = direction;
        _advanceTimer.Start();
    }

    // Park focus on the card; if it stays in the strip, follow it, otherwise
    // remember where it went.
    private void Park(int fallbackSlot)
    {
        _parkFocus(_card);
        // _parkedOn records the element focus went to (null without a XamlRoot), for
        // OnInputModeChanged.
        if (FocusedSlot() is not null) FollowFocus(fallbackSlot);
        else _parkedOn = _card.XamlRoot is { } xamlRoot ? Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(xamlRoot) : null;
    }

    private void OnInputModeChanged()
    {
        // Runs only on a switch into keyboard mode with a parked element recorded; the record is
        // cleared so it is handled once.
        if (!InputMode.Keyboard || _parkedOn is not { } parked) return;
        _parkedOn = null;
        // Focus still where parking left it: bring it back to the first card.
        if (_card.XamlRoot is { } xamlRoot &&
            Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(xamlRoot) == parked &&
            CardAt(0) is { } target)
        {
            _restoreFocus(target);
            return;
        }
        // Focus moved on since parking, or there is no first card.
        _releaseAnchor();
    }

    private void Advance()
    {
        // The offset is read before rotating. Example with pitch 200: at rest, a forward step
        // slides from 200 to 0; with 60 left of a previous slide it slides from 260.
        var from = CurrentOffset();
        var residual = FinishAdvance();
        if (residual != 0) Slide(from + residual);
    }

    // Applies a pending advance at once and returns the offset it added.
    private double FinishAdvance()
    {
        _advanceTimer.Stop();
        var direction = _advance;
        _advance = 0;
        // Returns 0 when nothing waits or the strip can't rotate, so callers can add the result
        // unconditionally.
        if (direction == 0 || !_moving || _layout is not { } layout) return 0;
        Rotate(direction);
        UpdateTabStops();
        return direction * layout.Pitch;
    }

    // Animates _shift.X from `from` to 0; CurrentOffset follows it by the
    // wall clock.
    private void Slide(double from)
    {
        _slide?.Stop();
        var animation = new DoubleAnimationUsingKeyFrames();
        // The discrete frame at time zero jumps to from, then the spline eases to 0 over
        // PosterStrip.SlideDuration.
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame
            { KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero), Value = from });
        animation.KeyFrames.Add(new SplineDoubleKeyFrame
        {
            KeyTime = KeyTime.FromTimeSpan(PosterStrip.SlideDuration),
            Value = 0,
            KeySpline = new KeySpline { ControlPoint1 = new Point(0.4, 0), ControlPoint2 = new Point(0.2, 1) },
        });
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(animation, _shift);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(animation, nameof(TranslateTransform.X));
        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        // Ignore the completion of a storyboard that a newer one replaced.
        storyboard.Completed += (_, _) =>
        {
            if (ReferenceEquals(_slide, storyboard)) OnSlideDone();
        };
        _slide = storyboard;
        // Start value and timestamp feed CurrentOffset, which estimates the animated value with
        // PosterStrip.Ease over stopwatch time rather than reading it back.
        _slideFrom = from;
        _slideStarted = Stopwatch.GetTimestamp();
        // The local value is 0, the slide's end, so stopping the storyboard leaves the strip at
        // rest unless X is set again.
        _shift.X = 0;
        storyboard.Begin();
    }

    private void OnSlideDone()
    {
        // Clearing _slide is required: RestartTimer won't arm the timer while a storyboard is
        // referenced.
        StopSlide();
        // A queued step runs instead of restarting the timer.
        if (_pending != 0)
        {
            var direction = _pending;
            _pending = 0;
            Step(direction);
        }
        else RestartTimer();
    }

    private void StopSlide()
    {
        _slide?.Stop();
        _slide = null;
        _shift.X = 0;
    }

    private double CurrentOffset()
    {
        if (_dragging) return _dragOffset;
        if (_slide is null) return 0;
        var elapsed = Stopwatch.GetElapsedTime(_slideStarted);
        // Example: a slide from 200 with eased progress 0.75 reads 50; a waiting _advance isn't
        // included.
        return _slideFrom * (1 - PosterStrip.Ease(elapsed / PosterStrip.SlideDuration));
    }

    // Right from the last full card steps the strip instead of leaving it.
    private void OnKey(object sender, KeyRoutedEventArgs e)
    {
        if (!_moving || _layout is not { } layout ||
            e.Key is not (VirtualKey.Right or VirtualKey.GamepadDPadRight or VirtualKey.GamepadLeftThumbstickRight) ||
            FocusedSlot() is not { } slot || slot < layout.Full - 1) return;
        // Handled keeps the key from moving focus out of the strip; Step then moves or parks focus
        // with the rotation.
        e.Handled = true;
        Step(1);
    }

    // Tilt or shift+wheel steps the strip, one step per notch.
    private void OnWheel(object sender, PointerRoutedEventArgs e)
    {
        if (!_moving) return;
        PointerPoint point = e.GetCurrentPoint(_row);
        var tilt = point.Properties.IsHorizontalMouseWheel;
        // A vertical wheel without Shift is not handled and goes on to the parents.
        if (!tilt && !InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
                .HasFlag(CoreVirtualKeyStates.Down)) return;
        e.Handled = true;
        var delta = point.Properties.MouseWheelDelta;
        // Tilt right (positive) steps forward; the vertical delta is inverted, so Shift+wheel down
        // steps forward too.
        _wheel += tilt ? delta : -delta;
        // Example: two deltas of 60 give one step, Shift with -240 gives two forward steps, and
        // any remainder stays in _wheel.
        while (Math.Abs(_wheel) >= 120)
        {
            var direction = Math.Sign(_wheel);
            _wheel -= direction * 120;
            Step(direction);
        }
    }

    private void OnDragStarted(object sender, ManipulationStartedRoutedEventArgs e)
    {
        if (!_moving || e.PointerDeviceType is not (PointerDeviceType.Touch or PointerDeviceType.Pen))
        {
            // Mouse drags, and any drag on a static strip, are ended at once and never set
            // _dragging.
            e.Complete();
            return;
        }
        // A pending advance is applied first so the drag starts where the
        // strip is seen.
        var at = CurrentOffset() + FinishAdvance();
        // _slide is cleared so that storyboard's completion is ignored; the queued step and timer
        // are dropped, and EndDrag's slide later restarts the timer.
        _slide?.Stop();
        _slide = null;
        _pending = 0;
        _timer.Stop();
        _dragging = true;
        _dragOffset = at;
        _shift.X = at;
    }

    // Past half a pitch the strip rotates and the offset wraps back.
    private void DragTo(double offset)
    {
        var layout = _layout!;
        var pitch = layout.Pitch;
        var focused = FocusedSlot();
        var rotated = false;
        // Example with pitch 200: -250 rotates forward once and leaves -50; +420 rotates back
        // twice and leaves 20. Exactly -100 rotates to +100, which doesn't rotate back, so a
        // boundary value can't bounce.
        while (offset <= -pitch / 2)
        {
            Rotate(1);
            offset += pitch;
            rotated = true;
        }
        while (offset > pitch / 2)
        {
            Rotate(-1);
            offset -= pitch;
            rotated = true;
        }
        if (rotated)
        {
            // Focus returns to the slot it was on, which now holds a different card.
            if (focused is { } n) FollowFocus(n);
            UpdateTabStops();
        }
        _dragOffset = offset;
        _shift.X = offset;
    }

    // PosterStrip.SnapSteps turns the release offset and velocity into the
    // number of cards to move; the rest slides home.
    private void EndDrag(double velocity)
    {
        _dragging = false;
        var pitch = _layout!.Pitch;
        var steps = PosterStrip.SnapSteps(_dragOffset, velocity, pitch);
        var focused = FocusedSlot();
        // Example with pitch 200: released at -80 with steps 1, the strip rotates once and slides
        // from 120 to 0.
        for (var i = 0; i < Math.Abs(steps); i++) Rotate(Math.Sign(steps));
        if (steps != 0)
        {
            if (focused is { } n) FollowFocus(n);
            UpdateTabStops();
        }
        // With _pending cleared at drag start, OnSlideDone restarts the timer when this slide
        // settles.
        Slide(_dragOffset + steps * pitch);
    }

    /// <summary>
    /// Child order alone, starting at FirstSlot, decides each card's slot, which is why Rotate only
    /// removes and inserts at the ends.
    /// </summary>
    private sealed class StripPanel : Panel
    {
        private const double VerticalPadding = 10;

        public StripLayout? Layout { get; set; }
        public int FirstSlot { get; set; }
        public UIElement? Probe { get; set; }

        protected override Size MeasureOverride(Size availableSize)
        {
            double height = 0;
            if (Layout is { } layout)
            {
                // Width is fixed to the card width and height unbounded, so each child reports its
                // natural height; the tallest, probe included, sets the row.
                var slot = new Size(layout.CardWidth, double.PositiveInfinity);
                foreach (UIElement item in Children)
                {
                    item.Measure(slot);
                    height = Math.Max(height, item.DesiredSize.Height);
                }
            }
            // Takes the full available width (0 when unbounded) plus VerticalPadding above and
            // below.
            return new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
                height + VerticalPadding * 2);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (Layout is not { } layout) return finalSize;
            // slot advances only for cards, so the probe at child 0 takes no slot and the first
            // card gets FirstSlot.
            var slot = FirstSlot;
            foreach (UIElement item in Children)
            {
                var height = item.DesiredSize.Height;
                // The probe only counts for measuring; it is arranged off-screen.
                var x = ReferenceEquals(item, Probe)
                    ? -finalSize.Width - 4 * layout.Pitch
                    : layout.SlotX(slot++);
                // Each card gets the layout's card width and its own measured height, placed
                // VerticalPadding below the top.
                item.Arrange(new Rect(x, VerticalPadding, layout.CardWidth, height));
            }
            return finalSize;
        }
    }
}
