namespace PelnoFen.Core.Net;

/// <summary>Per-request options of the portal's HTTP pipeline.</summary>
public static class PortalHttp
{
    /// <summary>How long one attempt may take to connect before the fallback is tried.</summary>
    public static readonly HttpRequestOptionsKey<TimeSpan> ConnectTimeout = new("PelnoFen.ConnectTimeout");
}
