/*
 * Turns the portal configuration and hand-added accounts into the set of accesses the player can
 * use. FromConfig reads server and partner entries, and Build appends manual accounts after them
 * and picks the active one. PlaylistSet equality lets callers tell whether anything visible
 * changed, while Stamp and ChangedSince pair a key with its server update time to detect edits
 * made on the server.
 */
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;

namespace PelnoFen.Core.Portal;

/// Jedna pristupna stavka. Kljuc je trajan: "s:<id>" za stavke sa servera, "m:<racun>" za rucno
/// dodate.
public sealed record Playlist(
    string Key,
    XtreamAccount Account,
    PlaylistOrigin Origin,
    string? PartnerName = null,
    Branding? Branding = null,
    long? UpdatedAt = null)
{
    public bool IsManual => Origin == PlaylistOrigin.Manual;
}

public sealed record PlaylistSet(IReadOnlyList<Playlist> All, Playlist? Active)
{
    public static readonly PlaylistSet Empty = new([], null);

    /// <summary>
    /// Two sets are equal when the active key matches and every entry matches in the same order, so
    /// a mere reordering still counts as a change.
    /// </summary>
    public bool Equals(PlaylistSet? other)
        => other is not null
            && Active?.Key == other.Active?.Key
            && Fingerprint().SequenceEqual(other.Fingerprint());

    private IEnumerable<(string, XtreamAccount, PlaylistOrigin, string?, long?, BrandLook)> Fingerprint()
        => All.Select(p => (p.Key, p.Account, p.Origin, p.PartnerName, p.UpdatedAt, BrandLook.From(p.Branding)));

    /// <summary>
    /// Hashes only the active key and the entry count, which equal sets always share.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Active?.Key, All.Count);
}

public static class Playlists
{
    /// Ključ jedinog naloga kada config ne šalje spisak pristupa.
    public const string LegacyKey = "s:account";

    /// Koliko pristupa korisnik sme da dodaje ručno.
    public const int MaxManual = 10;

    public static string ServerKey(long id) => "s:" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static string ManualKey(XtreamAccount account) => "m:" + account.CatalogKey;

    /// Pristupi sa servera. Vraća prazno kad pretplata nije aktivna.
    public static IReadOnlyList<Playlist> FromConfig(PortalConfig? config)
    {
        // The status check is exact and case-sensitive; any other status yields no server
        // accesses.
        if (config is null || config.Device.Status != "active") return [];
        // Only a missing list falls back to the single legacy account; an empty list gives no
        // server accesses at all.
        if (config.Playlists is null)
        {
            var account = config.Account is null ? null : AppGateResolver.ToAccount(config.Account);
            return account is null ? [] : [new Playlist(LegacyKey, account, PlaylistOrigin.Server, null, config.Branding)];
        }

        var result = new List<Playlist>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < config.Playlists.Count; i++)
        {
            var item = config.Playlists[i];
            var account = AppGateResolver.ToAccount(item);
            if (account is null) continue;
            // The positional key counts all entries, skipped ones included, so the third entry
            // without an id becomes "s:#2".
            var key = item.Id is { } id ? ServerKey(id) : $"s:#{i}";
            // A repeated key keeps only its first entry.
            if (!seen.Add(key)) continue;
            var partner = string.Equals(item.Source?.Trim(), "partner", StringComparison.OrdinalIgnoreCase);
            result.Add(new Playlist(
                key,
                account,
                partner ? PlaylistOrigin.Partner : PlaylistOrigin.Server,
                partner ? TextUtil.NullIfBlank(item.Partner?.Name ?? item.Branding?.PartnerName)?.Trim() : null,
                item.Branding,
                item.UpdatedAt));
        }
        return result;
    }

    /// Pristupi sa servera (prvo) i ručno dodati; aktivni je zapamćen ili prvi dostupni.
    public static PlaylistSet Build(
        PortalConfig? config,
        IReadOnlyList<XtreamAccount> manual,
        string? activeKey,
        bool manualAllowed = true)
    {
        var all = FromConfig(config).ToList();
        if (manualAllowed)
        {
            foreach (var account in manual)
            {
                var key = ManualKey(account);
                // A manual account whose key is already listed is dropped, so each catalog key
                // appears once.
                if (all.All(p => p.Key != key)) all.Add(new Playlist(key, account, PlaylistOrigin.Manual));
            }
        }

        // A remembered key that no longer exists falls back to the first entry, server ones first;
        // an empty list leaves no active entry.
        var active = activeKey is null ? null : all.FirstOrDefault(p => p.Key == activeKey);
        return new PlaylistSet(all, active ?? all.FirstOrDefault());
    }

    /// Da li je pristup promenjen na serveru od poslednjeg viđenog otiska istog ključa.
    public static bool ChangedSince(Playlist playlist, string? seenStamp)
    {
        var now = Stamp(playlist);
        // Example: key "s:5" with UpdatedAt 200 stamps "s:5|200"; a seen "s:5|100" reports a
        // change, while "s:50|100" or a null on either side does not, since the pipe stops one key
        // matching another's prefix.
        return now is not null && seenStamp is not null && seenStamp != now
            && seenStamp.StartsWith(playlist.Key + "|", StringComparison.Ordinal);
    }

    /// <summary>
    /// Manual entries are built without UpdatedAt, so they get no stamp.
    /// </summary>
    public static string? Stamp(Playlist playlist)
        => playlist.UpdatedAt is { } updated
            ? playlist.Key + "|" + updated.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : null;
}
