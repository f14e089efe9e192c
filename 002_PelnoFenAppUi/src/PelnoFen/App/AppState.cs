/*
 * What the window and its screens show besides content: the style and brand in use, the top-bar
 * chrome, the partner and support contacts, the device line, announcements and the device note,
 * derived from the portal configuration, the active playlist and the preferences.
 */
using System.Reactive.Linq;
using PelnoFen.Core.Common;
using PelnoFen.Core.Portal;
using PelnoFen.Core.Settings;

namespace PelnoFen.App;

/// <summary>The reseller behind the active playlist.</summary>
public sealed record PartnerInfo(string Name, string SupportText);

public sealed class AppState
{
    readonly AppServices _services;

    public AppState(AppServices services)
    {
        _services = services;
        var config = services.Portal.Config;
        var playlists = services.Session.Playlists;

        Style = services.Prefs.Flow.Select(p => p.UiStyle ?? UiStyle.Modern).DistinctUntilChanged()
            .ToState(services.Prefs.Current.UiStyle ?? UiStyle.Modern);

        // The active playlist's own branding wins over the portal's; the last look shown is the start value.
        Brand = config.CombineLatest(playlists, (c, p) => c is null ? null
                : BrandLook.From(p.Active?.Branding ?? c.Branding))
            .Where(look => look is not null).Select(look => look!).DistinctUntilChanged()
            .ToState(services.BrandLooks.Load());

        Chrome = config.CombineLatest(services.Portal.Status, services.Current.Auth, Brand, (c, status, auth, brand) =>
                new AppChrome
                {
                    AppName = brand.AppName ?? "PelnoFen",
                    Features = c?.Features ?? new Features(),
                    Offline = status is PortalStatus.Offline,
                    Subscription = auth?.Account.ExpiresAt is { } expires
                        ? new SubscriptionBadge(expires, (int)Math.Floor((expires - services.Portal.ServerNow) / 86_400_000d))
                        : null,
                })
            .DistinctUntilChanged()
            .ToState(new AppChrome());

        Announcements = config.CombineLatest(services.Prefs.Flow, (c, p) => (IReadOnlyList<Announcement>)(c?.Announcements ?? [])
                .Where(a => !p.DismissedAnnouncements.Contains(a.Id)
                            && (a.StartsAt is not { } start || start <= services.Portal.ServerNow)
                            && (a.EndsAt is not { } end || end > services.Portal.ServerNow))
                .ToList());

        DeviceMessage = config.Select(c => TextUtil.NullIfBlank(c?.Device.Message)).DistinctUntilChanged();
    }

    public IState<UiStyle> Style { get; }

    public IState<BrandLook> Brand { get; }

    public IState<AppChrome> Chrome { get; }

    public IObservable<IReadOnlyList<Announcement>> Announcements { get; }

    public IObservable<string?> DeviceMessage { get; }

    public IState<PlaylistSet> Playlists => _services.Session.Playlists;

    /// <summary>The partner of the active playlist, with the support text its branding gives.</summary>
    public PartnerInfo? Partner => Playlists.Value.Active is { PartnerName: { } name } active
        ? new PartnerInfo(name, active.Branding?.SupportText ?? "")
        : null;

    /// <summary>The operator's support contact from the portal's branding.</summary>
    public string? SupportText => TextUtil.NullIfBlank(_services.Portal.Config.Value?.Branding?.SupportText);

    /// <summary>This device as the operator sees it: its name and, once registered, its portal id.</summary>
    public string DeviceLine => _services.Portal.Config.Value?.Device is { Id: > 0 } device
        ? $"{_services.DeviceInfo.DisplayName} · #{device.Id}"
        : _services.DeviceInfo.DisplayName;

    public void DismissAnnouncement(long id)
    {
        var active = (_services.Portal.Config.Value?.Announcements ?? []).Select(a => a.Id).ToHashSet();
        AppScope.Launch(_ => _services.Prefs.DismissAnnouncement(id, active), "State");
    }

    public void RetryAccount() => _services.Session.RefreshAuth();

    public void RetryPortal() => AppScope.Launch(_ => _services.Session.SyncNow(), "State");
}
