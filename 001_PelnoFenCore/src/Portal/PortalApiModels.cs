/*
 * Records for a portal's branding settings, read with System.Text.Json, nest from Branding through
 * BrandLooks to one LayoutLookDto per layout, each holding background, colours and style. Every
 * object-typed property below the root carries a converter attribute, so that converter reads it
 * instead of the default object handling.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelnoFen.Core.Portal;

/// <summary>
/// Every property is nullable and init-only, so a field missing from the JSON stays null and values
/// are fixed once read.
/// </summary>
public sealed record Branding
{
    public string? AppName { get; init; }
    public string? LogoUrl { get; init; }
    public string? AccentColor { get; init; }
    public string? SupportText { get; init; }

    /// <summary>Лейаут: modern | classic | mag.</summary>
    public string? Layout { get; init; }

    /// <summary>Иконка приложения.</summary>
    public string? IconUrl { get; init; }

    /// <summary>Фоновое изображение.</summary>
    public string? BackgroundUrl { get; init; }

    /// <summary>JSON бывает строкой вместо объекта — терпимая десериализация.</summary>
    [JsonConverter(typeof(TolerantObjectConverter<BrandBackground>))]
    public BrandBackground? Background { get; init; }

    /// <summary>JSON бывает числом или строкой.</summary>
    [JsonConverter(typeof(LenientLongConverter))]
    public long? PartnerId { get; init; }

    /// <summary>
    /// PartnerName and both logo variants use the lenient string converter, while AppName, LogoUrl
    /// and the other plain strings use default string handling.
    /// </summary>
    [JsonConverter(typeof(LenientStringConverter))]
    public string? PartnerName { get; init; }

    /// <summary>Look-цвета в разрезе лейаута.</summary>
    [JsonConverter(typeof(TolerantObjectConverter<BrandLooks>))]
    public BrandLooks? Looks { get; init; }

    [JsonConverter(typeof(LenientStringConverter))]
    public string? LogoDarkUrl { get; init; }

    [JsonConverter(typeof(LenientStringConverter))]
    public string? LogoLightUrl { get; init; }
}

/// <summary>
/// Holds one optional look per layout name listed on Layout, and a layout absent from the JSON
/// stays null.
/// </summary>
public sealed record BrandLooks
{
    [JsonConverter(typeof(TolerantObjectConverter<LayoutLookDto>))]
    public LayoutLookDto? Modern { get; init; }

    [JsonConverter(typeof(TolerantObjectConverter<LayoutLookDto>))]
    public LayoutLookDto? Classic { get; init; }

    [JsonConverter(typeof(TolerantObjectConverter<LayoutLookDto>))]
    public LayoutLookDto? Mag { get; init; }
}

/// <summary>
/// This Background is the per-layout counterpart of Branding.Background and uses the same
/// converter.
/// </summary>
public sealed record LayoutLookDto
{
    [JsonConverter(typeof(TolerantObjectConverter<BrandBackground>))]
    public BrandBackground? Background { get; init; }

    [JsonConverter(typeof(TolerantObjectConverter<LookColors>))]
    public LookColors? Colors { get; init; }

    [JsonConverter(typeof(TolerantObjectConverter<LookStyle>))]
    public LookStyle? Style { get; init; }
}
