using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelnoFen.Core.Portal;

/// <summary>
/// One announcement row from the portal.
///
/// <para><see cref="Level"/> is the severity tier the UI styles the announcement with,
/// defaulting to <c>"info"</c>.</para>
///
/// <para><see cref="StartsAt"/> / <see cref="EndsAt"/> are nullable; null means the
/// value was not provided.</para>
/// </summary>
public sealed record Announcement
{
    /// <summary>
    /// Server-assigned identifier.
    /// </summary>
    public long Id { get; init; }

    /// <summary>
    /// User-visible headline. Empty string by default.
    /// </summary>
    public string Title { get; init; } = "";

    /// <summary>
    /// Announcement body. Empty string by default.
    /// </summary>
    public string Body { get; init; } = "";

    /// <summary>
    /// Severity tier the UI should style this announcement with.
    /// Defaults to <c>"info"</c>.
    /// </summary>
    public string Level { get; init; } = "info";

    /// <summary>
    /// When this announcement becomes valid, if given.
    /// </summary>
    public long? StartsAt { get; init; }

    /// <summary>
    /// When this announcement expires, if given.
    /// </summary>
    public long? EndsAt { get; init; }
}
