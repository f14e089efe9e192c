/*
 * Holds nullable global subtitle settings and reduces them to one canonical string, so callers can
 * detect style changes by comparing signatures.
 */
using System.Globalization;

// Defaults globais de legendas (aparência + flag de ativação por defeito).
// Estes defaults são a base; o player pode sobrepor por-item.
//
// Convenção: nulls significam "usa default do ecossistema".

namespace PelnoFen.Core.Settings;

public sealed record SubtitleDefaults
{
    /// <summary>Default global de "legendas ativadas no arranque".</summary>
    public bool? Enabled { get; init; }

    /// <summary>Tamanho da fonte das legendas.</summary>
    public int? Size { get; init; }

    /// <summary>Cor hex (#RRGGBB) ou nome CSS-like (white|yellow|lime|cyan|red).</summary>
    public string? Color { get; init; }

    /// <summary>Fundo hex (#RRGGBB) ou nome CSS-like (black|transparent) opcionalmente com alpha embutido.</summary>
    public string? Background { get; init; }

    /// <summary>
    /// Assinatura canónica para detetar mudanças na forma de renderizar.
    /// Devolve null quando nenhum valor está definido.
    /// </summary>
    public string? Signature()
    {
        // Whitespace-only colour or background counts as unset here, so a record holding only
        // blank strings yields null.
        if (Enabled is null && Size is null
            && string.IsNullOrWhiteSpace(Color) && string.IsNullOrWhiteSpace(Background))
            return null;
        // Fields join in fixed order, with unset ones written as null and Size formatted
        // invariantly; for example Enabled true, Size 18, Color " White " and no Background gives
        // true|18|white|null.
        return string.Join('|',
            Enabled is null    ? "null" : (Enabled.Value ? "true" : "false"),
            Size is null       ? "null" : Size.Value.ToString(CultureInfo.InvariantCulture),
            string.IsNullOrWhiteSpace(Color)      ? "null" : Color.Trim().ToLowerInvariant(),
            string.IsNullOrWhiteSpace(Background) ? "null" : Background.Trim().ToLowerInvariant());
    }
}
