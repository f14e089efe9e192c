using PelnoFen.Core.Domain;
using PelnoFen.Core.Xtream;

namespace PelnoFen.Core.Portal;

/// <summary>Turns the accounts the portal sends into the player's own.</summary>
public static class AppGateResolver
{
    public static XtreamAccount? ToAccount(PortalAccount a) =>
        ToAccount(a.ServerUrl, a.Username, a.Password, a.ProfileName, a.Type, a.M3uUrl, a.EpgUrl);

    public static XtreamAccount? ToAccount(PortalPlaylist p) =>
        ToAccount(p.ServerUrl, p.Username, p.Password, p.ProfileName, p.Type, p.M3uUrl, p.EpgUrl);

    /// <summary>An M3U account needs its playlist address; an Xtream one server, user and password.</summary>
    private static XtreamAccount? ToAccount(string? server, string? user, string? pass, string? name, string? type,
        string? m3u, string? epg)
    {
        var profile = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        var epgUrl = string.IsNullOrWhiteSpace(epg) ? null : epg.Trim();
        if (string.Equals(type?.Trim(), "m3u", StringComparison.OrdinalIgnoreCase))
            return string.IsNullOrWhiteSpace(m3u) ? null
                : new XtreamAccount(m3u.Trim(), "", "", AccountSource.Portal, profile, PlaylistKind.M3u, epgUrl);
        if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(pass))
            return null;
        return new XtreamAccount(XtreamUrls.NormalizeServer(server), user.Trim(), pass, AccountSource.Portal, profile,
            PlaylistKind.Xtream, epgUrl);
    }
}
