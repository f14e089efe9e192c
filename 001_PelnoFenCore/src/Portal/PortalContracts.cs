/*
 * Declares the records that carry the portal protocol's JSON bodies. Registration and
 * configuration replies both wrap a PortalConfig. A heartbeat request sends the app state with
 * optional playback, account and device data. Its reply returns an etag, a status and the pending
 * commands.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelnoFen.Core.Portal;

// ---------------------------------------------------------------------
// Wire DTOs for the PelnoFen Portal HTTP protocol.
//
// Any optional field that the server might omit is nullable here.
// ---------------------------------------------------------------------

/// <summary>
/// Response to the device registration request.
/// </summary>
public sealed record RegisterResponse
{
    public string? Token { get; init; }
    /// <summary>
    /// An omitted config leaves this empty instance in place, while an explicit null replaces it.
    /// </summary>
    public PortalConfig? Config { get; init; } = new();
}

/// <summary>
/// Response to the configuration request.
/// </summary>
public sealed record ConfigResponse
{
    /// <summary>
    /// Same default as in RegisterResponse: an absent config stays empty, an explicit null gives
    /// null.
    /// </summary>
    public PortalConfig? Config { get; init; } = new();
}

/// <summary>
/// Connection data the client reports alongside heartbeat.
/// All fields are optional.
/// </summary>
public sealed record ReportedAccountDto
{
    public string? Status { get; init; }
    public long? ExpDate { get; init; }
    public bool? IsTrial { get; init; }
    public int? MaxConnections { get; init; }
    public int? ActiveConnections { get; init; }
}

/// <summary>
/// Body for the heartbeat request.
/// </summary>
public sealed record HeartbeatRequest(
    string AppState,
    string? NowPlaying = null,
    ReportedAccountDto? Account = null,
    DeviceInfoDto? Device = null);

/// <summary>
/// Response to the heartbeat: the snapshot state plus any pending
/// portal commands.
/// </summary>
public sealed record HeartbeatResponse
{
    public string? Etag { get; init; }
    public string? Status { get; init; }
    /// <summary>
    /// Starts empty, so a reply without commands can be iterated with no null check.
    /// </summary>
    public List<PortalCommand> Commands { get; init; } = new();
}

/// <summary>
/// Generic acknowledgement envelope.
/// </summary>
public sealed record AckResponse
{
    /// <summary>
    /// A body missing this field reads as false.
    /// </summary>
    public bool Ok { get; init; }
}

/// <summary>
/// Optional body shape for HTTP error responses.
/// </summary>
public sealed record PortalErrorBody
{
    public string? Error { get; init; }
    public string? Message { get; init; }
}
