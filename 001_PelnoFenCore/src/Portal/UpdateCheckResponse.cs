using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelnoFen.Core.Portal;

/// <summary>
/// Contract model for the PelnoFen portal update check endpoint.
/// </summary>
public sealed record UpdateCheckResponse
{
    /// <summary>
    /// Available update payload. Null means the server reported no update for this client.
    /// </summary>
    public UpdateInfo? Update { get; init; }

    /// <summary>
    /// Server-side status string.
    /// </summary>
    public string? Status { get; init; }

    /// <summary>
    /// Server timestamp; zero when the server does not send one.
    /// </summary>
    public long ServerTime { get; init; }
}
