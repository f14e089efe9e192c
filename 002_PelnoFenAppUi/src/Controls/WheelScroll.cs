using Microsoft.UI.Xaml.Controls;
using System;
using System.Runtime.CompilerServices;

namespace PelnoFen.App.Ui.Controls;

/// <summary>
/// Panels and pickers scroll with the wheel by view fractions, not fixed pixels: one notch
/// covers the same share of any viewport size.
/// Fast wheel bursts accumulate on a pending target instead of each notch reading the
/// mid-animation offset, so notches add up.
/// </summary>
internal static class WheelScroll
{
    const double Notch = 120;        // wheel delta of one notch
    const double ViewportPerNotch = 0.15;
    const long ChainMs = 300;

    sealed class Target { public double Offset; public long At; }

    static readonly ConditionalWeakTable<ScrollViewer, Target> Targets = new();

    public static void Vertical(ScrollViewer scroll, int wheelDelta)
    {
        var target = Targets.GetOrCreateValue(scroll);
        var now = Environment.TickCount64;
        var from = now - target.At < ChainMs ? target.Offset : scroll.VerticalOffset;
        target.Offset = Math.Clamp(from - scroll.ViewportHeight * ViewportPerNotch * wheelDelta / Notch, 0, scroll.ScrollableHeight);
        target.At = now;
        scroll.ChangeView(null, target.Offset, null, disableAnimation: false);
    }
}
