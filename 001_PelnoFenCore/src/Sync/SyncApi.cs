using PelnoFen.Core.Portal;

namespace PelnoFen.Core.Sync;

/// <summary>The portal routes beside the device protocol: remote strings.</summary>
public static class SyncApi
{
    /// <summary>The texts of one language; a held ETag lets the portal answer 304.</summary>
    public static Task<ApiResponse<I18nResponse>> I18n(PortalApi api, string authorization, string lang, string? etag,
        CancellationToken ct = default)
        => api.Send<I18nResponse>(HttpMethod.Get, "player-v2/i18n/" + Uri.EscapeDataString(lang), authorization, null,
            etag == null ? null : [("If-None-Match", etag)], ct);
}
