using PelnoFen.Core.Common;

namespace PelnoFen.Core.Domain;

/// <summary>Odakle je račun: s portala ili ručno unesen.</summary>
public enum AccountSource { Portal, Manual }

/// <summary>Vrsta liste: Xtream Codes API ili gotova M3U playlista.</summary>
public enum PlaylistKind { Xtream, M3u }

/// <summary>
/// Pristup jednoj listi. Za M3U je <see cref="ServerUrl"/> adresa playliste, a korisnik i lozinka
/// su prazni.
/// </summary>
public sealed record XtreamAccount(
    string ServerUrl,
    string Username,
    string Password,
    AccountSource Source,
    string? ProfileName = null,
    PlaylistKind Kind = PlaylistKind.Xtream,
    string? EpgUrl = null)
{
    public bool IsM3u => Kind == PlaylistKind.M3u;

    /// <summary>
    /// Ključ sadržaja kataloga: isti server i korisnik daju isti katalog, bez obzira na izvor i ime.
    /// </summary>
    public string CatalogKey => TextUtil.Sha1Hex(IsM3u
        ? "m3u|" + ServerUrl
        : ServerUrl.ToLowerInvariant() + "|" + Username);

    public override string ToString() => $"XtreamAccount(server={ServerUrl}, kind={Kind}, user=***)";
}
