/*
 * Maps each catalog section to the string keys used for it, and records per-section cache state
 * for the header.
 */
using PelnoFen.Core.Domain;

namespace PelnoFen.Core.Data;

/// <summary>A part of the catalog that loads on its own.</summary>
public enum CatalogSection { Live, Movies, Series }

public static class CatalogSections
{
    public static readonly CatalogSection[] All =
        [CatalogSection.Live, CatalogSection.Movies, CatalogSection.Series];

    public static string Key(this CatalogSection s) => s switch
    {
        CatalogSection.Movies => "movies",
        CatalogSection.Series => "series",
        _ => "live",
    };

    /// <summary>
    /// As in Key, any value not listed falls to "live", but movies map to the singular "movie" here
    /// versus "movies" in Key.
    /// </summary>
    public static string CategoryType(this CatalogSection s) => s switch
    {
        CatalogSection.Movies => "movie",
        CatalogSection.Series => "series",
        _ => "live",
    };
}

/// <summary>Per-section metadata used by the header: cached-data age, item count.</summary>
public sealed record SectionCacheState(bool HasData, long? UpdatedAt, int ItemCount);
