/*
 * Holds one portal update description as an immutable record of init-only properties: version
 * thresholds in string and integer form, store and download details, and older download fields
 * kept beside their newer counterparts. It has no logic, so choosing between a newer field and its
 * older fallback is left to code that reads the record.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelnoFen.Core.Portal;

/// <summary>
/// Update information returned by the portal: version thresholds, store and
/// download details, plus the older <c>DownloadUrl</c> / <c>DownloadSha256</c> /
/// <c>DownloadSize</c> fields.
/// </summary>
public sealed record UpdateInfo
{
    public string? Platform { get; init; }

    // Version requirement in both forms:
    //   "MinVersion"/"LatestVersion"          -> version strings
    //   "MinVersionCode"/"LatestVersionCode"  -> integer version codes (default 1)
    public string? MinVersion { get; init; }
    /// <summary>
    /// Nothing here checks that the latest version is at or above the minimum, or that these
    /// strings agree with the integer codes below.
    /// </summary>
    public string? LatestVersion { get; init; }
    /// <summary>
    /// The initializer survives deserialization when the JSON omits the field, so a missing code
    /// reads as 1, not 0.
    /// </summary>
    public int MinVersionCode { get; init; } = 1;
    public int LatestVersionCode { get; init; } = 1;

    /// <summary>Display name of the latest version as sent by the server.</summary>
    public string? LatestVersionName { get; init; }

    public string? Store { get; init; }
    public string? Url { get; init; }
    public string? ApkUrl { get; init; }
    public string? Sha256 { get; init; }
    /// <summary>
    /// Nullable, so an absent size stays null instead of reading as zero.
    /// </summary>
    public long? Size { get; init; }
    public string? Notes { get; init; }

    /// <summary>Legacy field for older servers; see <see cref="ApkUrl"/>.</summary>
    public string? DownloadUrl { get; init; }
    /// <summary>Legacy field for older servers; see <see cref="Sha256"/>.</summary>
    public string? DownloadSha256 { get; init; }
    /// <summary>Legacy field for older servers; see <see cref="Size"/>.</summary>
    public long? DownloadSize { get; init; }
}
