using System.Text.Json;

namespace PelnoFen.Core.Portal;

/// <summary>The portal protocol's JSON shape (camelCase, tolerant of case on read) and its ETag rules.</summary>
public static class PortalJson
{
    /// <summary>The version of the cached config's shape; an ETag stored under another one is not used.</summary>
    public const string ConfigSchema = "1";

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Encode<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T? Decode<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);

    /// <summary>The stored ETag when it was stored under the current schema, else null.</summary>
    public static string? UsableEtag(string? etag, string? schema) =>
        schema == ConfigSchema && !string.IsNullOrEmpty(etag) ? etag : null;

    /// <summary>Compares two ETags, ignoring the weak prefix and the quotes.</summary>
    public static bool SameEtag(string? a, string? b) =>
        a is not null && b is not null && Bare(a) == Bare(b);

    private static string Bare(string etag)
    {
        var e = etag.Trim();
        if (e.StartsWith("W/", StringComparison.Ordinal)) e = e[2..];
        return e.Trim('"');
    }
}
