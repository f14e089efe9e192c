using System.Text.Json;

namespace PelnoFen.Core.Sync;

public sealed record I18nResponse
{
    public string Lang { get; init; } = "";
    public int Version { get; init; }
    public Dictionary<string, JsonElement> Strings { get; init; } = new();
}
