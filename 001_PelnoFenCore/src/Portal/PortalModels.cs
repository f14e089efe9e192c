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

// ---- portal settings and account state ----
/*
 * Immutable records carry the portal's settings and account state in init-only properties, so they
 * are built with object initializers and changed only by copying with a with-expression. Record
 * value equality compares them member by member.
 */

/// <summary>Sync cadence the portal wants the desktop app to poll at, in
/// seconds. Defaults to 15 seconds.</summary>
public sealed record SyncSettings
{
    /// <summary>
    /// Any int passes through as given, including zero or negative numbers.
    /// </summary>
    public int PollSeconds { get; init; } = 15;
}

/// <summary>Portal localization config: a version and the available
/// languages.</summary>
public sealed record I18nConfig
{
    public int Version { get; init; }
    /// <summary>
    /// Starting as an empty list spares readers a null check. Equality compares this list by
    /// reference, so two configs holding equal languages in separate lists are unequal.
    /// </summary>
    public List<string> Languages { get; init; } = [];
}

/// <summary>Portal-side device record with its pending/active/disabled
/// status.</summary>
public sealed record DeviceState
{
    public const string StatusPending = "pending";
    public const string StatusActive = "active";
    public const string StatusDisabled = "disabled";

    public long Id { get; init; }
    /// <summary>
    /// A new record starts pending. Status is a plain string, so values other than the three
    /// constants are kept as given.
    /// </summary>
    public string Status { get; init; } = StatusPending;
    public string Name { get; init; } = "";
    public string CustomerName { get; init; } = "";
    /// <summary>A note the operator leaves for this device; null when there is none.</summary>
    public string? Message { get; init; }
}

/// <summary>The activation code plus the portal landing URL, the direct
/// activate URL, and a one-line hint.</summary>
public sealed record Activation
{
    /// <summary>
    /// With no initializers, these strings are null until a caller sets them.
    /// </summary>
    public string Code { get; init; }
    public string PortalUrl { get; init; }
    public string ActivateUrl { get; init; }
    public string Hint { get; init; }
}

/// <summary>A provider account snapshot: credentials plus the playlist/EPG
/// URLs.</summary>
public sealed record PortalAccount
{
    public string ServerUrl { get; init; } = "";
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    /// <summary>Provider display name.</summary>
    public string ProfileName { get; init; } = "";
    public string Type { get; init; } = "";
    public string? M3uUrl { get; init; }
    public string? EpgUrl { get; init; }

    /// <summary>
    /// Replacing the record's default ToString keeps Password and the other members out of printed
    /// text. Only ServerUrl appears, and the username is masked.
    /// </summary>
    public override string ToString() => $"PortalAccount(server={ServerUrl}, user=***)";
}

/// <summary>Subscription status of the account.</summary>
public sealed record Subscription
{
    public string Status { get; init; }
    public long? ExpiresAt { get; init; }
    public bool IsTrial { get; init; }
    public int? MaxConnections { get; init; }
}

/// <summary>Per-account feature gates — all enabled by default except
/// <see cref="Sync"/>.</summary>
public sealed record Features
{
    public bool Live { get; init; } = true;
    public bool Movies { get; init; } = true;
    public bool Series { get; init; } = true;
    public bool Catchup { get; init; } = true;
    public bool Radio { get; init; } = true;
    public bool Epg { get; init; } = true;
    public bool Sync { get; init; }
    /// <summary>Whether adult categories are locked behind the PIN.</summary>
    public bool Parental { get; init; } = true;
}
