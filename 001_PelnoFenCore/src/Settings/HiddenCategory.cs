/*
 * Builds section-prefixed keys for hidden categories and filters such keys back into per-section
 * id sets; both directions go through SectionOf, so Radio shares the Live section.
 */
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;

// Helpers do conjunto de categorias ocultas.
//
// Chaves usam o mesmo formato do baseline: `live:<id>`, `movie:<id>`, `series:<id>`.

namespace PelnoFen.Core.Settings;

public static class HiddenCategory
{
    /// <summary>Constrói a chave `<section>:<id>`.</summary>
    public static string Key(ContentType type, string categoryId) =>
        $"{ContentTypes.Key(SectionOf(type))}:{categoryId}";

    /// <summary>Devolve os ids de uma seção, descartando prefixos de outras.</summary>
    public static ValueSet<string> IdsOf(IEnumerable<string> keys, ContentType type)
    {
        // Including the colon keeps one section's prefix from matching a longer section key.
        string prefix = $"{ContentTypes.Key(SectionOf(type))}:";
        return ValueSet<string>.Of(keys
            .Where(k => k.StartsWith(prefix, StringComparison.Ordinal))
            .Select(k => k[prefix.Length..]));
    }

    /// <summary>
    /// Any type besides Live, Radio and Movie falls through to Series.
    /// </summary>
    private static ContentType SectionOf(ContentType type) => type switch
    {
        ContentType.Live or ContentType.Radio => ContentType.Live,
        ContentType.Movie => ContentType.Movie,
        _ => ContentType.Series,
    };
}
