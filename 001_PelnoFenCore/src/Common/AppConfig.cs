namespace PelnoFen.Core.Common;

/// <summary>
/// Build facts (version, debug flag, OS) set once at launch, and the service addresses. The
/// portal address is a setting: <c>--api</c>/<c>--base</c> on the command line point it elsewhere
/// (a local stub server in tests).
/// </summary>
public static class AppConfig
{
    /// <summary>The portal's site; the app's API lives under <c>/api/</c>.</summary>
    public const string DefaultPortalBaseUrl = "https://portal.pelnofen.app";

    public static int VersionCode { get; private set; } = 1;
    public static string VersionName { get; private set; } = "1.0.0";
    public static bool IsDebug { get; private set; }
    public static string OsDescription { get; private set; } = System.Runtime.InteropServices.RuntimeInformation.OSDescription;

    public static string PortalBaseUrl { get; private set; } = DefaultPortalBaseUrl;
    public static string PortalApiUrl { get; private set; } = DefaultPortalBaseUrl + "/api/";

    public static string PrivacyPolicyUrl => PortalBaseUrl.TrimEnd('/') + "/privacy";

    /// <summary>The device token only travels over HTTPS, or to this machine.</summary>
    public static bool PortalUrlIsSecureEnough =>
        Uri.TryCreate(PortalApiUrl, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.IsLoopback);

    public static void Initialize(int versionCode, string versionName, bool isDebug, string? osDescription)
    {
        VersionCode = versionCode;
        VersionName = versionName;
        IsDebug = isDebug;
        if (!string.IsNullOrWhiteSpace(osDescription)) OsDescription = osDescription;
    }

    /// <summary>Points the app at another portal: <paramref name="api"/> is the API root, <paramref name="site"/>
    /// the site (defaults to the API's origin).</summary>
    public static void OverrideServiceForTesting(string api, string? site = null)
    {
        PortalApiUrl = api.EndsWith('/') ? api : api + "/";
        PortalBaseUrl = (site ?? new Uri(PortalApiUrl).GetLeftPart(UriPartial.Authority)).TrimEnd('/');
    }
}
