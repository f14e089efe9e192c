using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Xtream;

namespace PelnoFen.Core.Portal;

/// <summary>Derives the app's gate from the portal state, and turns the accounts the portal sends into the player's own.</summary>
public static class AppGateResolver
{
    /// <summary>
    /// Blocking pages come first (update, maintenance, disabled device, licence); then the active
    /// playlist, else activation.
    /// </summary>
    public static AppGate Resolve(bool initialized, PortalConfig? config, XtreamAccount? stored, PlaylistSet playlists,
        AppError? portalError, string version, string portalBaseUrl, bool manualAlways, long now)
    {
        if (!initialized) return AppGate.LoadingGate;
        // No configuration yet (not even a cached one): nothing is known about the licence.
        if (config is null)
            return portalError is null ? AppGate.LoadingGate
                : new AppGate.Activation(null, portalBaseUrl, null, null, ManualAllowed(null, manualAlways), portalError);

        if (config.Update is { } update && UpdatePolicy.KindOf(update, version) == UpdateKind.Required)
            return new AppGate.UpdateRequired(update);
        if (config.Maintenance is { Enabled: true } maintenance) return new AppGate.Maintenance(maintenance.Message);
        if (config.Device.Status == DeviceState.StatusDisabled) return new AppGate.Disabled(config.Device.Message);
        // A configuration without a licence block carries the default, expired one.
        if ((config.License ?? new License()) is var license && license.RequiredAt(now))
            return new AppGate.LicenseRequired(config.Activation?.Code, license);
        if (playlists.Active is { } active) return new AppGate.Ready(active.Account);

        var activation = config.Activation;
        return new AppGate.Activation(activation?.Code, activation?.PortalUrl ?? portalBaseUrl, activation?.ActivateUrl,
            activation?.Hint, ManualAllowed(config, manualAlways), portalError);
    }

    /// <summary>Manual lists are allowed when the build always allows them, or on an activated device.</summary>
    public static bool ManualAllowed(PortalConfig? config, bool always) =>
        always || config?.Device.Status == DeviceState.StatusActive;

    public static XtreamAccount? ToAccount(PortalAccount a) =>
        ToAccount(a.ServerUrl, a.Username, a.Password, a.ProfileName, a.Type, a.M3uUrl, a.EpgUrl);

    public static XtreamAccount? ToAccount(PortalPlaylist p) =>
        ToAccount(p.ServerUrl, p.Username, p.Password, p.ProfileName, p.Type, p.M3uUrl, p.EpgUrl);

    /// <summary>An M3U account needs its playlist address; an Xtream one server, user and password.</summary>
    private static XtreamAccount? ToAccount(string? server, string? user, string? pass, string? name, string? type,
        string? m3u, string? epg)
    {
        var profile = name.NullIfBlank();
        var epgUrl = epg.NullIfBlank();
        if (string.Equals(type?.Trim(), "m3u", StringComparison.OrdinalIgnoreCase))
            return string.IsNullOrWhiteSpace(m3u) ? null
                : new XtreamAccount(m3u.Trim(), "", "", AccountSource.Portal, profile, PlaylistKind.M3u, epgUrl);
        if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(pass))
            return null;
        return new XtreamAccount(XtreamUrls.NormalizeServer(server), user.Trim(), pass, AccountSource.Portal, profile,
            PlaylistKind.Xtream, epgUrl);
    }
}
