/*
 * Records define the JSON shapes exchanged for device-group sync. Each property is bound to a
 * camelCase wire name through JsonPropertyName, so System.Text.Json maps them directly. The entry
 * records that carry payloads override ToString so that logging them shows only a masked
 * placeholder.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelnoFen.Core.Sync;

/// <summary>
/// Envelope defaults to an empty string, so a response without that property deserializes to ""
/// rather than null.
/// </summary>
public sealed record SyncPairingLookup
{
    [JsonPropertyName("envelope")]
    public string Envelope { get; init; } = "";

    [JsonPropertyName("expiresAt")]
    public long ExpiresAt { get; init; }
}

public sealed record SyncJoinRequest(
    [property: JsonPropertyName("lookup")] string Lookup,
    [property: JsonPropertyName("groupId")] string GroupId);

public sealed record SyncJoinResponse
{
    [JsonPropertyName("groupId")]
    public string GroupId { get; init; }
}

public sealed record SyncDevice
{
    [JsonPropertyName("id")]
    public JsonElement? Id { get; init; }

    [JsonPropertyName("model")]
    public string Model { get; init; }

    [JsonPropertyName("platform")]
    public string Platform { get; init; }

    [JsonPropertyName("lastSeen")]
    public long? LastSeen { get; init; }

    [JsonPropertyName("self")]
    public bool Self { get; init; }
}

public sealed record SyncStatus
{
    [JsonPropertyName("groupId")]
    public string GroupId { get; init; } = "";

    [JsonPropertyName("devices")]
    public List<SyncDevice> Devices { get; init; } = new();
}

public sealed record SyncPutEntry(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("blob")] string Blob)
{
    /// <summary>
    /// The record's generated ToString would print Id and Blob; this override keeps both out of log
    /// output.
    /// </summary>
    public override string ToString() => "SyncPutEntry(***)";
}

public sealed record SyncWireEntry
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("blob")]
    public string Blob { get; init; } = "";

    [JsonPropertyName("serverTime")]
    public long ServerTime { get; init; }

    public override string ToString() => "SyncWireEntry(***)";
}

public sealed record SyncEntriesPut(
    [property: JsonPropertyName("entries")] List<SyncPutEntry> Entries);

public sealed record SyncPutResponse
{
    [JsonPropertyName("serverTime")]
    public long ServerTime { get; init; }
}

public sealed record SyncEntriesPage
{
    [JsonPropertyName("entries")]
    public List<SyncWireEntry> Entries { get; init; } = new();

    [JsonPropertyName("serverTime")]
    public long ServerTime { get; init; }

    [JsonPropertyName("more")]
    public bool More { get; init; }
}
