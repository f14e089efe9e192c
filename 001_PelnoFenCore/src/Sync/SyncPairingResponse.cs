/*
 * Holds the expiry time returned to a device asking to pair.
 */
namespace PelnoFen.Core.Sync;

/// <summary>
///     Response to a pairing request: tells the client when the pairing expires.
/// </summary>
public sealed record SyncPairingResponse
{
    /// <summary>
    /// Init-only, so it is fixed once the response is created.
    /// </summary>
    public long ExpiresAt { get; init; }
}
