/*
 * A progress bar whose track is split into two star-sized columns, colored for the done part and
 * grey for the rest, in proportion to a fraction between 0 and 1, with a round thumb placed by its
 * left margin. When interactive, a press captures the pointer, and each press or move raises
 * `Scrub` with the fraction under the pointer, while release raises `Seek`. During a drag, writes
 * to `Fraction` from outside are ignored so they cannot pull the bar away from the pointer. A
 * non-interactive bar hides the thumb and registers no pointer or resize handlers.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace PelnoFen.App.Ui.Player;

/// <summary>
/// Traka za premotavanje. Obojeni deo pokazuje dokle je stiglo, a sivi ostatak šta je još preostalo.
/// `interactive: false` služi samo za prikaz stanja: bez kružića, bez povlačenja i sa nižom visinom.
/// </summary>
public sealed class SeekBar : Microsoft.UI.Xaml.Controls.Grid
{
    private readonly Microsoft.UI.Xaml.Controls.Grid _track;
    private readonly ColumnDefinition _done;
    private readonly ColumnDefinition _left;
    private readonly Microsoft.UI.Xaml.Controls.Border _thumb;
    private readonly bool _interactive;
    /// <summary>
    /// Kept within 0 to 1; it changes only through `Apply`.
    /// </summary>
    private double _fraction;
    private bool _dragging;

    public SeekBar(Windows.UI.Color color, bool interactive)
    {
        _done = new ColumnDefinition();
        _left = new ColumnDefinition();
        _interactive = interactive;
        Height = interactive ? 36 : 12;
        Background = Theme.Brush(Colors.Transparent); // da pogodi prostor oko trake
        _track = new Microsoft.UI.Xaml.Controls.Grid
        {
            Height = 5,
            CornerRadius = new CornerRadius(2.5),
            Background = Theme.Brush(Theme.White(0.18f)),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _track.ColumnDefinitions.Add(_done);
        _track.ColumnDefinitions.Add(_left);
        _track.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Background = Theme.Brush(color),
            CornerRadius = new CornerRadius(2.5),
        });
        Children.Add(_track);

        _thumb = new Microsoft.UI.Xaml.Controls.Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            Background = Theme.Brush(color),
            BorderBrush = Theme.Brush(Colors.White),
            BorderThickness = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = interactive ? Visibility.Visible : Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        Children.Add(_thumb);
        Fraction = 0;
        if (!interactive) return;
        PointerPressed += (_, e) =>
        {
            // If capture fails, no drag starts, so later moves and the release are ignored.
            if (!CapturePointer(e.Pointer)) return;
            _dragging = true; e.Handled = true; Scrub?.Invoke(Set(e));
        };
        PointerMoved += (_, e) =>
        {
            if (!_dragging) return;
            e.Handled = true; Scrub?.Invoke(Set(e));
        };
        PointerReleased += (_, e) =>
        {
            if (!_dragging) return;
            _dragging = false; e.Handled = true; ReleasePointerCapture(e.Pointer); Seek?.Invoke(Set(e));
        };
        // Losing capture ends the drag without raising `Seek`.
        PointerCaptureLost += (_, _) => _dragging = false;
        // The thumb margin depends on `ActualWidth`, so a resize reapplies the stored fraction.
        SizeChanged += (_, _) => Fraction = _fraction;
    }

    public event Action<double>? Scrub;
    public event Action<double>? Seek;

    public double Fraction
    {
        get => _fraction;
        set
        {
            if (_dragging && _interactive) return; // ne daj da spoljašnji tajmer otme povlačenje
            Apply(value);
        }
    }

    private void Apply(double value)
    {
        // NaN or infinity becomes 0, and for example 1.4 becomes 1.
        _fraction = Math.Clamp(double.IsFinite(value) ? value : 0, 0, 1);
        // For fraction 0.25 the columns get 0.25* and 0.75*, so a quarter of the track is colored.
        _done.Width = new GridLength(_fraction, GridUnitType.Star);
        _left.Width = new GridLength(1 - _fraction, GridUnitType.Star);
        // With width 200 and fraction 0.5 the margin is (200 - 18) * 0.5 = 91, so the thumb stays
        // inside the bar at both ends.
        _thumb.Margin = new Thickness(Math.Max(0, (ActualWidth - _thumb.Width) * _fraction), 0, 0, 0);
    }

    private double Set(PointerRoutedEventArgs e)
    {
        var x = e.GetCurrentPoint(this).Position.X;
        // Zero width before layout gives 0 instead of dividing by zero; a captured pointer past
        // either edge is clamped.
        var fraction = ActualWidth > 0 ? Math.Clamp(x / ActualWidth, 0, 1) : 0;
        Apply(fraction);
        return fraction;
    }
}
