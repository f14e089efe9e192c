using System.Text.Json.Serialization;

namespace PelnoFen.Core.Portal;

// Data transfer objects exchanged with the provisioning service.

public sealed record DeviceInfoDto
{
    [JsonPropertyName("Manufacturer")] public string? Manufacturer { get; init; }
    [JsonPropertyName("Model")] public string? Model { get; init; }
    [JsonPropertyName("Brand")] public string? Brand { get; init; }
    [JsonPropertyName("AndroidVersion")] public string? AndroidVersion { get; init; }
    [JsonPropertyName("SdkInt")] public int? SdkInt { get; init; }
    [JsonPropertyName("AppVersionName")] public string? AppVersionName { get; init; }
    [JsonPropertyName("AppVersionCode")] public int? AppVersionCode { get; init; }
    [JsonPropertyName("Screen")] public string? Screen { get; init; }
    [JsonPropertyName("IsTv")] public bool? IsTv { get; init; }
    [JsonPropertyName("Locale")] public string? Locale { get; init; }
    [JsonPropertyName("DeviceKey")] public string? DeviceKey { get; init; }
    [JsonPropertyName("Installer")] public string? Installer { get; init; }
    [JsonPropertyName("Platform")] public string? Platform { get; init; }
}

public sealed record RegisterRequest(
    [property: JsonPropertyName("InstallId")] string InstallId,
    [property: JsonPropertyName("Device")] DeviceInfoDto Device);
