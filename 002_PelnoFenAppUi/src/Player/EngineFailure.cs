/*
 * Wraps an engine failure's HTTP status and messages, derives its kind through PlaybackErrorPolicy
 * on each read, and supplies a shared Stalled value built from a single timeout message.
 */
using PelnoFen.Core.Playback;
using PelnoFen.Core.Settings;

namespace PelnoFen.App.Ui.Player;

/// Razlog prelaska na sljedeći izvor.
public sealed record EngineFailure(int? HttpStatus, IReadOnlyList<string> Messages)
{
    public PlaybackErrorKind Kind => PlaybackErrorPolicy.Classify(HttpStatus, Messages);

    public static readonly EngineFailure Stalled = new(null, ["timeout"]);

    public override string ToString() =>
        $"EngineFailure(http={HttpStatus?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"}, kind={Kind})";
}
