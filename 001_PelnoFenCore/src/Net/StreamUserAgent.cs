using PelnoFen.Core.Common;

namespace PelnoFen.Core.Net;

/// <summary>The User-Agent sent with stream and provider requests; the portal may override it.</summary>
public static class StreamUserAgent
{
    private static volatile string? _override;

    public static string? Override
    {
        get => _override;
        set => _override = value.NullIfBlank();
    }

    public static string Value => _override ?? "PelnoFen/" + AppConfig.VersionName;
}
