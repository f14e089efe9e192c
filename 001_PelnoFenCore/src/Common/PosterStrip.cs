/*
 * Computes pixel geometry for a horizontally sliding strip of poster cards. Layout picks the edge
 * padding, the number of fully shown cards and the card width from the screen width, and returns a
 * StripLayout that places slots and bounds the rendered range. Ease shapes a slide's progress,
 * SnapSteps turns a released drag into whole-slot moves, and KeepStart finds a shown card again in
 * a reloaded list. The static methods share no state.
 */
using System;
using System.Collections.Generic;

namespace PelnoFen.Core.Common;

/// <summary>Geometry of the sliding poster strip on the home screen.
/// Pure pixels, no toolkit reference, so it stays testable.</summary>
public static class PosterStrip
{
    public const int MaxMovies = 15;

    // How many cards show in full while the strip slides round them.
    public const int MinFull = 3, MaxFull = 6;

    // Narrowest a card may be made, and how far it may grow past the poster
    // width to fill a screen the fit could not use evenly.
    public const double MinCard = 104, MaxCardScale = 1.25;

    // Below this the strip packs tighter to keep MinFull cards fitting.
    public const double NarrowWidth = 560, EdgePadding = 30, NarrowEdgePadding = 16;

    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan SlideDuration = TimeSpan.FromMilliseconds(600);

    // Slots rendered before the first full card.
    public const int HiddenSlots = 2;

    // A fling may run the wheel at most this far off its centred slot.
    public const double MaxOffset = 1.75, MomentumMs = 200;

    /// <summary>The strip for a width, shrinking the cards rather than the
    /// count so the poster never grows too big to read beside its text.</summary>
    public static StripLayout Layout(double width, double gap, double posterWidth)
    {
        var padding = width < NarrowWidth ? NarrowEdgePadding : EdgePadding;
        var span = width - 2 * padding;
        // Example: width 800 and gap 10 give padding 30 and span 740, so floor(750 / 114) = 6
        // cards, which is within 3..6.
        var full = Math.Clamp((int)Math.Floor((span + gap) / (MinCard + gap)), MinFull, MaxFull);
        // Continuing the example, (740 - 50) / 6 = 115, capped by posterWidth × 1.25. The Max
        // keeps the width positive when the span is tiny or negative.
        var card = Math.Max(1, Math.Min((span - (full - 1) * gap) / full, posterWidth * MaxCardScale));

        // The last slot the strip reaches: one short of the cards that span
        // the width past the leading padding, and never fewer than the full ones.
        var lastVisible = Math.Max(full, (int)Math.Ceiling((width - padding) / (card + gap)) - 1);
        return new StripLayout(padding, full, card, gap, lastVisible);
    }

    /// <summary>
    /// A plain % keeps the sign of a negative index, so count is added back: Wrap(-1, 5) = (-1 + 5)
    /// % 5 = 4. An empty count gives 0.
    /// </summary>
    public static int Wrap(int index, int count) =>
        count > 0 ? ((index % count) + count) % count : 0;

    // A bezier ease, cubic-bezier(0.4, 0, 0.2, 1), solved the way CSS does -
    // by bisecting for the curve's x (control points (0.4, 0) and (0.2, 1)).
    public static double Ease(double t)
    {
        if (t <= 0) return 0;
        if (t >= 1) return 1;
        double lo = 0, hi = 1;
        // Fifty halvings leave the parameter range near 2^-50 wide. Bisection works because the
        // curve's x rises steadily with its parameter.
        for (var i = 0; i < 50; i++)
        {
            var mid = (lo + hi) / 2;
            if (Axis(mid, 0.4, 0.2) < t) lo = mid; else hi = mid;
        }
        // The eased value is the curve's y, with control coordinates 0 and 1, at the parameter
        // found.
        return Axis((lo + hi) / 2, 0, 1);
    }

    // One coordinate of a one-dimensional bezier with control coordinates 0,
    // p1, p2 and 1.
    static double Axis(double u, double p1, double p2) =>
        ((1 - 3 * p2 + 3 * p1) * u + 3 * p2 - 6 * p1) * u * u + 3 * p1 * u;

    /// <summary>The whole slots a release at this offset and velocity moves,
    /// carried on by its momentum.</summary>
    public static int SnapSteps(double offset, double velocity, double pitch)
    {
        if (pitch <= 0) return 0;

        // Kept so the wheel ends no more than MaxOffset slots off centre.
        var steps = -(int)Math.Round((offset + (velocity * MomentumMs)) / pitch, MidpointRounding.AwayFromZero);
        // For the same example, lo = ceil(-2.01) = -2 and hi = floor(1.49) = 1, so -1 stands.
        var lo = (int)Math.Ceiling((-MaxOffset * pitch - offset) / pitch);
        var hi = (int)Math.Floor((MaxOffset * pitch - offset) / pitch);
        return lo <= hi ? Math.Clamp(steps, lo, hi) : 0;
    }

    /// <summary>The card a list starts at once its ids change, so one already on
    /// screen holds its slot while the rest reload; 0 where it is not there.
    /// The movies themselves still reload either way.</summary>
    public static int KeepStart(IReadOnlyList<long> previous, int start, IReadOnlyList<long> next)
    {
        // An empty list on either side restarts at card 0.
        if (previous.Count == 0 || next.Count == 0) return 0;

        // Wrapping lets a negative or overrun start still name a card.
        var id = previous[Wrap(start, previous.Count)];
        for (var i = 0; i < next.Count; i++)
        {
            // If an id repeats, the first match wins.
            if (next[i] == id) return i;
        }
        return 0;
    }
}

/// <summary>The strip's slot arithmetic. Slots count from the left.</summary>
public sealed record StripLayout(
    double Padding,
    int Full,
    double CardWidth,
    double Gap,
    int LastVisible)
{
    public double Pitch => CardWidth + Gap;

    /// <summary>Where a slot's card begins, before the wheel's offset is
    /// applied.</summary>
    public double SlotX(int slot) => Padding + (slot * Pitch);

    /// <summary>
    /// Full slots run from 0 to Full - 1.
    /// </summary>
    public bool IsFull(int slot) => slot >= 0 && slot < Full;

    /// <summary>Whether the count is large enough to slide rather than fit.</summary>
    public bool Moves(int movies) => movies > Full;

    /// <summary>The first slot rendered and how many slots are rendered.</summary>
    public (int From, int Count) Slots(int movies)
    {
        // A strip that fits renders one slot a movie from slot 0. A negative count renders none.
        if (!Moves(movies)) return (0, Math.Max(0, movies));

        // Starts HiddenSlots before slot 0 and renders LastVisible + 5 slots.
        return (-PosterStrip.HiddenSlots, LastVisible + 1 + 4);
    }
}
