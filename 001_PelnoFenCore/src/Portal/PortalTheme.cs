/*
 * Defines immutable records that System.Text.Json fills from the portal's appearance payload.
 * Their init-only setters let values be set only during deserialization or in object initializers,
 * so changing a value afterwards means making a copy with a with-expression. Most properties are
 * parsed by the custom converter types named in their attributes, not by the serializer's
 * defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelnoFen.Core.Portal;

/// <summary>
/// Portal admin look block.
/// </summary>
public sealed record LookColors
{
    /// <summary>
    /// None of these properties has an initializer, so a key missing from the payload leaves its
    /// value null, and callers must check each one before use.
    /// </summary>
    [JsonConverter(typeof(LenientStringConverter))] public string Accent           { get; init; }
    [JsonConverter(typeof(LenientStringConverter))] public string Focus            { get; init; }
    [JsonConverter(typeof(LenientStringConverter))] public string Text             { get; init; }
    [JsonConverter(typeof(LenientStringConverter))] public string TextMuted        { get; init; }
    [JsonConverter(typeof(LenientStringConverter))] public string Surface          { get; init; }
    [JsonConverter(typeof(LenientStringConverter))] public string SurfaceText      { get; init; }
    [JsonConverter(typeof(LenientStringConverter))] public string Selection        { get; init; }
    [JsonConverter(typeof(LenientStringConverter))] public string SelectionText    { get; init; }
    [JsonConverter(typeof(LenientStringConverter))] public string TopBar           { get; init; }
    [JsonConverter(typeof(LenientStringConverter))] public string Menu             { get; init; }
    [JsonConverter(typeof(LenientStringConverter))] public string MenuText         { get; init; }
    [JsonConverter(typeof(LenientStringConverter))] public string MenuActive       { get; init; }
    [JsonConverter(typeof(LenientStringConverter))] public string MenuActiveText   { get; init; }
    [JsonConverter(typeof(LenientStringConverter))] public string Button           { get; init; }
    [JsonConverter(typeof(LenientStringConverter))] public string ButtonText       { get; init; }
    [JsonConverter(typeof(LenientStringConverter))] public string Live             { get; init; }
    [JsonConverter(typeof(LenientStringConverter))] public string Progress         { get; init; }
    [JsonConverter(typeof(LenientStringConverter))] public string EpgNow           { get; init; }
    [JsonConverter(typeof(LenientStringConverter))] public string PlayerBar        { get; init; }
}

public sealed record LookStyle
{
    /// <summary>
    /// Nullable, so an absent key stays null and can be told apart from an explicit 0.
    /// </summary>
    [JsonConverter(typeof(LenientDoubleConverter))] public double? SurfaceOpacity { get; init; }
    [JsonConverter(typeof(LenientDoubleConverter))] public double? Radius         { get; init; }
    [JsonConverter(typeof(LenientDoubleConverter))] public double? Scrim          { get; init; }
}

public sealed record BrandBackground
{
    /// <summary>
    /// The empty-string and empty-list defaults mean a key missing from the payload leaves an empty
    /// value here rather than null.
    /// </summary>
    public string Type { get; init; } = "";
    public string Color { get; init; } = "";
    public List<string> Colors { get; init; } = [];
    /// <summary>
    /// Nullable, so a missing angle stays null instead of reading as 0.
    /// </summary>
    [JsonConverter(typeof(LenientDoubleConverter))]
    public double? Angle { get; init; }
    public string ImageUrl { get; init; } = "";
}

public sealed record Maintenance
{
    /// <summary>
    /// A missing key leaves this false, so maintenance stays off unless the payload sets it.
    /// Message has no default and stays null when it is missing.
    /// </summary>
    public bool Enabled { get; init; }
    public string Message { get; init; }
}
