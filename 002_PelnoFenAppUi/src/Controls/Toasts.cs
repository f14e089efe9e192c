/*
 * Shows one short message banner at a time inside a host Grid that Attach must set first. Each
 * Show swaps out any current banner, adds a new one that fades in from zero opacity, and restarts
 * one shared one-shot timer that removes it after durationMs (2200 ms by default).
 */
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PelnoFen.App.Ui.Controls;

/// <summary>
/// Minimal toast banner — e.g. "Added to library" after an Add.
/// Auto-dismisses; the host Grid owns placement.
/// </summary>
public static class Toasts
{
    private static Grid? _host;
    private static Border? _current;
    private static DispatcherQueueTimer? _timer;

    public static void Attach(Grid host) => _host = host;

    public static void Show(string message, int durationMs = 2200)
    {
        // Show before Attach does nothing.
        if (_host is null) { return; }

        if (_current is not null)
        {
            // A new message replaces the visible toast at once rather than stacking.
            _host.Children.Remove(_current);
        }

        var c = Theme.Colors;
        var toast = Dsl.AsPill(new Border
        {
            Background = Theme.Brush(c.SurfaceVariant, 0.96f),
            BorderBrush = Theme.Brush(c.BorderStrong),
            BorderThickness = new Thickness(1),
            Padding = Dsl.Pad(20, 10),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 48),
            Child = Dsl.Text(message, TextKind.LabelLarge, null, 2),
            Opacity = 0,
            OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(150) },
        });

        _current = toast;
        _host.Children.Add(toast);
        // Queued at low priority so the banner first renders at opacity 0 and the 150 ms
        // transition animates the fade-in.
        _host.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => toast.Opacity = 1);

        _timer?.Stop();
        _timer = _host.DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(durationMs);
        _timer.IsRepeating = false;
        _timer.Tick += (_, _) =>
        {
            // A tick only removes the toast it was scheduled for, never a newer replacement.
            if (_current != toast)
            {
                return;
            }

            _host?.Children.Remove(toast);
            _current = null;
        };
        _timer.Start();
    }
}
