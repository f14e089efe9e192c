/*
 * Draws a focusable, clickable surface: a bordered frame holding the caller's content, with three
 * glow rings layered behind it. Focus, hover and pointer or key presses set private flags through
 * setters that call Refresh. Refresh derives one lit state and from it sets scale, z-order,
 * background, border and glow, then raises VisualFocusChanged when that state flips. Tap, double
 * tap, Enter, gamepad A and a Space release all route to Invoke, which runs Click, and the
 * automation peer exposes the same Invoke as a button. The surface follows InputMode changes only
 * while loaded, and pill corners are recomputed from the height on every size change.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;
using System.Numerics;
using Color = Windows.UI.Color;
using VirtualKey = Windows.System.VirtualKey;
using Settings = PelnoFen.Core.Settings;

namespace PelnoFen.App.Ui.Controls;

/// <summary>
/// Every interactive surface in the app (card, row, button, link) uses this one
/// focus treatment: a 2dp border, a scale change with interpolation instead of a pop,
/// and a soft focus glow in Modern only. Keyboard and controller focus, hover and press
/// light the surface. Subclasses choose and render content; they do not restyle.
/// </summary>
public class TvSurface : UserControl
{
    /// <summary>
    /// Each tuple is one glow ring: how far it reaches outside the frame, its border thickness and
    /// its opacity, widening and fading outward from 2 DIPs at 0.45 to 9 DIPs at 0.08.
    /// </summary>
    private static readonly (double Spread, double Thickness, float Alpha)[] GlowSpecs = { (2, 2, 0.45f), (5, 3, 0.2f), (9, 4, 0.08f) };

    private readonly Grid _root = new();
    private readonly Border _frame = new();
    /// <summary>
    /// The negative margin pushes each ring past the surface bounds; the alpha is boxed into Tag as
    /// a float, and SetGlow unboxes it with a float cast, so the tuple's Alpha must stay float.
    /// </summary>
    private readonly Border[] _glowRings = GlowSpecs.Select(r => new Border
    {
        Margin = new(-r.Spread),
        BorderThickness = new(r.Thickness),
        Tag = r.Alpha,
        IsHitTestVisible = false,
        Visibility = Visibility.Collapsed
    }).ToArray();
    /// <summary>
    /// _visual holds the last lit state Refresh computed, so VisualFocusChanged fires only on a
    /// change; _pill marks a radius that must follow the height.
    /// </summary>
    private bool _focused, _hovered, _pressed, _visual, _pill;

    public bool IsEnabledSurface { get; set; } = true;

    public Color Color { get; set; } = Theme.Colors.Card;
    public Color FocusedColor { get; set; } = Theme.Colors.CardFocused;
    public bool Selected { get; private set; }
    public Color SelectedColor { get; set; } = Theme.Colors.Selection;
    /// <summary>When true a focused-but-selected surface uses <see cref="FocusedColor"/> instead of the retained Selection tint.</summary>
    public bool FocusedOverSelected { get; set; }
    /// <summary>Border color applied when the surface is not lit.</summary>
    public Color IdleBorderColor { get; set; } = Theme.Colors.Border;
    /// <summary>
    /// Used for the lit border when the theme has no Focus color; when a Focus color exists, only a
    /// fully transparent value (A of 0) takes effect, and that hides the focus border.
    /// </summary>
    public Color? FocusedBorderColor { get; set; }
    public double? FocusedBorderWidth { get; set; }

    public float FocusedScale { get; set; } = 1.05f;
    public bool IdleBorder { get; set; } = true;
    /// <summary>When true, the unfocused card gradient (CardTop to Card vertical) is used.</summary>
    public bool IdleGradient { get; set; } = true;
    public bool Glow { get; set; } = true;
    /// <summary>Corner radius in DIPs; a value of 999 renders as a pill spanning the surface's height.</summary>
    public double Radius
    {
        // For a pill this returns the applied half-height, not the value that was set.
        get => _frame.CornerRadius.TopLeft;
        set
        {
            _pill = value >= Dsl.PillRadius;
            // Before layout ActualHeight is 0, so a pill first gets the raw value, and SizeChanged
            // later replaces it with half the height, e.g. 24 for a 48-high row.
            ApplyRadius(_pill && ActualHeight > 0 ? ActualHeight / 2 : value);
        }
    }

    private void ApplyRadius(double radius)
    {
        _frame.CornerRadius = new(radius);
        // Margin.Left is negative, so each ring's radius is the frame radius plus its spread; a
        // frame radius of 8 gives rings of 10, 13 and 17, keeping the curves concentric.
        foreach (var glow in _glowRings)
            glow.CornerRadius = new(radius - glow.Margin.Left);
    }
    /// <summary>Padding between the surface frame and its content.</summary>
    public Thickness InnerPadding
    {
        get => _frame.Padding;
        set => _frame.Padding = value;
    }

    /// <summary>
    /// Content goes inside the frame; the base UserControl content stays the root grid set in the
    /// constructor.
    /// </summary>
    public UIElement? Content
    {
        get => _frame.Child;
        set => _frame.Child = value;
    }

    public Action? Click { get; set; }

    /// <summary>Long-press or context menu action.</summary>
    public Action? LongClick { get; set; }

    /// <summary>Fires when the visible focus state changes.</summary>
    public event Action<bool>? VisualFocusChanged;

    public TvSurface()
    {
        IsTabStop = true;
        // System focus rectangles are off because Refresh draws the focus border and glow itself.
        UseSystemFocusVisuals = false;
        TabFocusNavigation = KeyboardNavigationMode.Local;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;

        // Glow layers sit behind the bordered frame.
        foreach (var glow in _glowRings)
            _root.Children.Add(glow);
        _root.Children.Add(_frame);
        // The base content must be the root grid; this class's Content property only reaches the
        // frame's child.
        base.Content = _root;

        // Every Scale change Refresh makes animates over 140 ms instead of jumping.
        ScaleTransition = new Vector3Transition { Duration = TimeSpan.FromMilliseconds(140) };

        GotFocus += (_, _) => SetFocused(true);
        // Pressed is cleared before the refresh because a key released after focus leaves never
        // reaches OnKeyUp, and the surface would otherwise stay lit.
        LostFocus += (_, _) => { _pressed = false; SetFocused(false); };
        // Touch contacts never count as hover; only other pointer types do.
        PointerEntered += (_, e) => { if (e.Pointer.PointerDeviceType != Microsoft.UI.Input.PointerDeviceType.Touch) SetHovered(true); };
        PointerExited += (_, _) => { SetHovered(false); SetPressed(false); };
        PointerPressed += (_, _) => SetPressed(true);
        PointerReleased += (_, _) => SetPressed(false);
        PointerCaptureLost += (_, _) => SetPressed(false);
        PointerCanceled += (_, _) => SetPressed(false);
        Tapped += (_, e) =>
        {
            if (!IsEnabledSurface) return;
            e.Handled = true;
            FocusFromPointer();
            Invoke();
        };
        // Double taps invoke too, so each tap of a quick pair runs the action.
        DoubleTapped += (_, e) =>
        {
            if (!IsEnabledSurface) return;
            e.Handled = true;
            FocusFromPointer();
            Invoke();
        };
        ContextRequested += (_, e) =>
        {
            // Without a LongClick the request stays unhandled and keeps routing to ancestors.
            if (LongClick is null || !IsEnabledSurface) return;
            e.Handled = true;
            LongClick();
        };
        KeyDown += OnKeyDown;
        KeyUp += OnKeyUp;
        SizeChanged += (_, _) =>
        {
            // Scaling pivots on the centre, so a lit surface grows evenly in every direction.
            CenterPoint = new Vector3((float)(ActualWidth / 2), (float)(ActualHeight / 2), 0);
            // Pills track the actual height without hard-coded per-row radii.
            if (_pill) ApplyRadius(ActualHeight / 2);
        };
        Loaded += (_, _) =>
        {
            // The handler is added on Loaded and removed on Unloaded, so a surface that loads
            // again holds one subscription and an unloaded one ignores mode changes.
            InputMode.Changed += OnInputModeChanged;
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            InputMode.Changed -= OnInputModeChanged;
            // Hover and press are reset without a Refresh; the next Loaded refreshes with them
            // cleared.
            _hovered = false;
            _pressed = false;
        };
    }

    /// <summary>Raised with the new value when <see cref="Selected"/> changes.</summary>
    public event Action<bool>? SelectedChanged;

    public void SetSelected(bool selected)
    {
        // Repeated calls with the same value neither refresh nor raise SelectedChanged.
        if (Selected == selected) return;
        Selected = selected;
        Refresh();
        // Raised after Refresh, so handlers see the updated background.
        SelectedChanged?.Invoke(selected);
    }

    /// <summary>Performs the surface's action; also used by the automation peer's Invoke provider.</summary>
    public void Invoke() => Click?.Invoke();

    protected override AutomationPeer OnCreateAutomationPeer() => new SurfacePeer(this);

    /// <summary>False keeps pointer interaction from taking focus.</summary>
    public bool FocusOnPointer
    {
        get => AllowFocusOnInteraction;
        set => AllowFocusOnInteraction = value;
    }

    public bool IsVisuallyFocused => _visual;

    /// <summary>
    /// Exposes the surface to UI Automation as a button supporting Invoke, which runs the same
    /// Click action as a tap.
    /// </summary>
    private sealed class SurfacePeer : FrameworkElementAutomationPeer, IInvokeProvider
    {
        private readonly TvSurface _owner;

        public SurfacePeer(TvSurface owner) : base(owner) { _owner = owner; }

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;

        protected override object? GetPatternCore(PatternInterface patternInterface)
            => patternInterface == PatternInterface.Invoke ? this : base.GetPatternCore(patternInterface);

        /// <summary>
        /// Uses AutomationProperties.Name when it is non-empty, otherwise the name the base peer
        /// computes.
        /// </summary>
        protected override string GetNameCore() => AutomationProperties.GetName(_owner) is { Length: > 0 } name ? name : base.GetNameCore();

        public void Invoke() => _owner.Invoke();
    }

    private void FocusFromPointer()
    {
        // A surface already focused in any state keeps that focus, and FocusOnPointer false leaves
        // focus where it is.
        if (!FocusOnPointer || FocusState != FocusState.Unfocused) return;
        Focus(FocusState.Pointer);
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (!IsEnabledSurface) return;
        // Enter and gamepad A act on the first key-down only; WasKeyDown filters auto-repeat, so
        // holding the key invokes once.
        if ((e.Key == VirtualKey.Enter || e.Key == VirtualKey.GamepadA) && !e.KeyStatus.WasKeyDown)
        {
            e.Handled = true;
            SetPressed(true);
            Invoke();
        }
        else if (e.Key == VirtualKey.Space)
        {
            // Space only arms the press here; the action runs on key-up.
            e.Handled = true;
            SetPressed(true);
        }
    }

    private void OnKeyUp(object sender, KeyRoutedEventArgs e)
    {
        // Release is not gated on IsEnabledSurface, so the pressed state clears even if the
        // surface was disabled meanwhile.
        if (e.Key == VirtualKey.Enter || e.Key == VirtualKey.GamepadA)
        {
            SetPressed(false);
        }
        else if (e.Key == VirtualKey.Space && _pressed)
        {
            // Space invokes only if the press survived, since focus loss or pointer exit clears
            // _pressed first; enablement is checked again at release.
            e.Handled = true;
            SetPressed(false);
            if (IsEnabledSurface) Invoke();
        }
    }

    private void OnInputModeChanged() => Refresh();

    private void SetFocused(bool focused)
    {
        _focused = focused;
        Refresh();
    }

    private void SetHovered(bool hovered)
    {
        if (_hovered == hovered) return;
        _hovered = hovered;
        Refresh();
    }

    private void SetPressed(bool pressed)
    {
        if (_pressed == pressed) return;
        _pressed = pressed;
        Refresh();
    }

    public void Refresh()
    {
        // Focus lights the surface only in keyboard/controller input mode; hover and press always do.
        var lit = _focused && InputMode.Keyboard || _hovered || _pressed;
        var style = Theme.Style;
        var colors = Theme.Colors;
        // Classic caps growth at 2%: a FocusedScale of 1.05 becomes 1.02, while 1.01 stays 1.01.
        var scale = style == Settings.UiStyle.Classic ? 1 + Math.Min(FocusedScale - 1, 0.02f) : FocusedScale;
        var target = lit ? scale : 1f;
        Scale = new(target, target, 1);
        // A lit surface is raised so its enlarged frame and glow draw over neighbouring siblings.
        Canvas.SetZIndex(this, lit ? 1 : 0);

        // Selection keeps its tint while lit unless FocusedOverSelected is set.
        if (Selected && (!lit || !FocusedOverSelected))
        {
            // A lit selection keeps 92% of the tint's own alpha, e.g. A 255 gives 0.92 and A 128
            // about 0.46.
            _frame.Background = Theme.Brush(lit ? Palette.WithAlpha(SelectedColor, 0.92f * SelectedColor.A / 255) : SelectedColor);
        }
        else if (lit)
        {
            _frame.Background = Theme.Brush(FocusedColor);
        }
        else if (Color == colors.Card && IdleGradient)
        {
            // The gradient applies only while Color equals the theme Card color; any custom Color
            // gets a flat brush.
            _frame.Background = Theme.Vertical((0, colors.CardTop), (1, colors.Card));
        }
        else
        {
            _frame.Background = Theme.Brush(Color);
        }

        // A theme Focus color beats FocusedBorderColor unless that value is fully transparent.
        // Without a Focus color the fallback depends on style: Mag uses Foreground, Classic uses
        // Highlight, and others use Foreground on a retained selection and PrimaryBright
        // otherwise.
        var border = lit
            ? (colors.Focus is { } focus && FocusedBorderColor is not { A: 0 } ? focus : FocusedBorderColor ?? (style == Settings.UiStyle.Mag ? colors.Foreground : style == Settings.UiStyle.Classic ? colors.Highlight : (Selected && !FocusedOverSelected ? colors.Foreground : colors.PrimaryBright)))
            : (IdleBorder ? IdleBorderColor : Microsoft.UI.Colors.Transparent);
        _frame.BorderBrush = Theme.Brush(border);
        // Idle borders are 1 DIP; lit ones use FocusedBorderWidth, or else 3 in Mag and 2 in other
        // styles.
        var thickness = lit ? (FocusedBorderWidth ?? (style == Settings.UiStyle.Mag ? 3 : 2)) : 1;
        _frame.BorderThickness = new(thickness);
        // Glow rings appear only in the Modern style.
        SetGlow(lit && Glow && style == Settings.UiStyle.Modern);

        // Raised after all visuals are applied, and only when the lit state flips.
        if (_visual != lit)
        {
            _visual = lit;
            VisualFocusChanged?.Invoke(lit);
        }
    }

    private void SetGlow(bool on)
    {
        foreach (var glow in _glowRings)
        {
            glow.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            // Brushes are rebuilt each time the glow turns on, so a changed theme Focus or Primary
            // color is picked up; each ring uses the alpha stored in its Tag.
            if (on)
                glow.BorderBrush = Theme.Brush(Theme.Colors.Focus ?? Theme.Colors.Primary, (float)glow.Tag);
        }
    }
}
