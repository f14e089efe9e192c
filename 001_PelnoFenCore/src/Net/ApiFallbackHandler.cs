/*
 * Routes requests aimed at the primary host to a backup host when the proxy in front of the
 * primary cannot reach the server. Each call buffers the body once and builds one copy of the
 * request per host. It sends the preferred copy with a short connect timeout, and sends the other
 * copy only after a transport error or a proxy error response. A shared deadline decides which
 * host goes first: a retry that the backup answers sets it, and any other retry clears it.
 * Requests outside both roots pass through unchanged.
 */
using System.Net.Http;
using PelnoFen.Core.Common;

namespace PelnoFen.Core.Net;

/// <summary>
/// Reserve za API host: ako skinuti proxy (Cloudflare) ne može stići do origina,
/// poziv se ponavlja istom apsolutnom putanjom na “goli” origin i logira se
/// (svako pogađanje mora ostati vidljivo u logovima). Kratko pamti koji host
/// radi, pa se tek iduće tek posle jednog uzaludnog pokušaja promeni.
/// </summary>
public sealed class ApiFallbackHandler : DelegatingHandler
{
    private const string Tag = "ApiFallback";
    private const string MediaPath = "/media/";

    // Dok je proxy mrtav, svaki tok bi inače probe po celo vreme trajanja
    // jer se proxy dohvatanje završava otkazivanjem, ne odbijanjem.
    private static readonly TimeSpan FirstConnectTimeout = TimeSpan.FromSeconds(6);
    /// <summary>
    /// Ten minutes in milliseconds, on the same scale as the clock from _now.
    /// </summary>
    private const long StickyMs = 10 * 60 * 1000;

    private readonly Uri _primary, _fallback, _primaryMedia, _fallbackMedia;
    private readonly Func<long> _now;
    /// <summary>
    /// Clock value until which the backup goes first; 0 means no preference. Interlocked reads and
    /// writes keep this 64-bit value from being torn.
    /// </summary>
    private long _preferFallbackUntil;

    public ApiFallbackHandler(string primaryBase, string fallbackBase, HttpMessageHandler inner,
        Func<long>? now = null) : base(inner)
    {
        _primary = new Uri(primaryBase);
        _fallback = new Uri(fallbackBase);
        // An absolute path replaces the base path, so a base path of /v1/ still gives a media root
        // of /media/ at the host root, not /v1/media/.
        _primaryMedia = new Uri(_primary, MediaPath);
        _fallbackMedia = new Uri(_fallback, MediaPath);
        // TickCount64 is in milliseconds and only moves forward, so wall-clock changes cannot
        // stretch or shorten the window.
        _now = now ?? (() => Environment.TickCount64);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var uri = request.RequestUri;
        if (uri is null)
            return await base.SendAsync(request, ct).ConfigureAwait(false);

        // Host menja, putanja ostaje: MakeRelativeUri ne valja kad se vodeća "/"
        // ponovi (pa se ubaci "//" i uđe u host umesto u putanju), a dodela
        // BaseAddress bi pomerila i skupljene HTTP/2 veze.
        var root = IsUnder(uri, _primary) ? _primary : IsUnder(uri, _primaryMedia) ? _primaryMedia : null;
        if (root is null)
            return await base.SendAsync(request, ct).ConfigureAwait(false);
        var other = root == _primary ? _fallback : _fallbackMedia;

        // Telo se skida na prvom pokušaju, da drugi može poslati istu poruku
        // bez kloniranja strimova; izvorni zahtev se ne dira.
        var body = request.Content == null ? null : await request.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);

        // Inside the window the backup copy goes first, and its retry to the primary passes
        // toFallback false, which clears the window. Only the two copies are sent, never the
        // original request.
        return _now() < Interlocked.Read(ref _preferFallbackUntil)
            ? await Attempt(Copy(request, MoveTo(uri, root, other), body), Copy(request, uri, body),
                toFallback: false, ct).ConfigureAwait(false)
            : await Attempt(Copy(request, uri, body), Copy(request, MoveTo(uri, root, other), body),
                toFallback: true, ct).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> Attempt(HttpRequestMessage first, HttpRequestMessage second,
        bool toFallback, CancellationToken ct)
    {
        // Only the first try gets the short connect timeout option.
        first.Options.Set(PortalHttp.ConnectTimeout, FirstConnectTimeout);
        HttpResponseMessage response;
        // Only transport errors, and only while the caller has not cancelled, lead to the retry.
        // Other exceptions, and any error from the retry itself, reach the caller.
        try
        {
            response = await base.SendAsync(first, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is HttpRequestException or IOException or System.Net.Sockets.SocketException)
                                   && !ct.IsCancellationRequested)
        {
            AppLog.W(Tag, $"API ne odgovara ({first.RequestUri?.Host}) — pokušavam {second.RequestUri?.Host}: {ex.GetType().Name}");
            return await Retry(second, toFallback, ct).ConfigureAwait(false);
        }
        // Any other response, error statuses included, is returned as is.
        if (!UnreachableBehindProxy(response))
            return response;
        AppLog.W(Tag, $"API preko {first.RequestUri?.Host} vratio {(int)response.StatusCode} — pokušavam {second.RequestUri?.Host}");
        response.Dispose();
        return await Retry(second, toFallback, ct).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> Retry(HttpRequestMessage request, bool toFallback, CancellationToken ct)
    {
        var response = await base.SendAsync(request, ct).ConfigureAwait(false);
        // Example: the backup answers at clock 1000 ms, so it goes first until 601000. A proxy
        // error from the backup, or any retry to the primary, resets the field to 0. If the retry
        // throws, the field keeps its old value.
        Interlocked.Exchange(ref _preferFallbackUntil, toFallback && !UnreachableBehindProxy(response)
            ? _now() + StickyMs : 0);
        return response;
    }

    /// <summary>
    /// Scheme, port and host (ignoring case) must match, and the path must begin with the base
    /// path, compared ordinally.
    /// </summary>
    private static bool IsUnder(Uri url, Uri baseUri) => url.Scheme == baseUri.Scheme
        && string.Equals(url.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase)
        && url.Port == baseUri.Port
        && url.AbsolutePath.StartsWith(baseUri.AbsolutePath, StringComparison.Ordinal);

    private static Uri MoveTo(Uri url, Uri from, Uri to)
    {
        var rest = url.AbsolutePath[from.AbsolutePath.Length..];
        // Example: with from /v1/ and to /api/, the URL /v1/songs/7?x=1 gives rest songs/7 and
        // becomes /api/songs/7?x=1 on the backup's scheme, host and port. The leading ? is trimmed
        // because the Query setter adds one.
        return new UriBuilder(to) { Path = to.AbsolutePath + rest, Query = url.Query.TrimStart('?') }.Uri;
    }

    private static HttpRequestMessage Copy(HttpRequestMessage source, Uri uri, byte[]? body)
    {
        var copy = new HttpRequestMessage(source.Method, uri) { Version = source.Version, VersionPolicy = source.VersionPolicy };
        foreach (var header in source.Headers)
            copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
        if (body != null && source.Content != null)
        {
            // Each copy gets its own content over the shared buffer, so both tries can send the
            // body. Request options are not copied.
            copy.Content = new ByteArrayContent(body);
            foreach (var header in source.Content.Headers)
                copy.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
        return copy;
    }

    private static bool UnreachableBehindProxy(HttpResponseMessage response)
    {
        var code = (int)response.StatusCode;
        // 520–530 isključivo proizvodi Cloudflare kad origin nije dostupan.
        if (code is >= 520 and <= 530)
            return true;
        // 502–504 sa HTML telom dolazi od proxyja, ne od API-ja.
        return response.Content.Headers.ContentType?.MediaType?.Contains("text/html", StringComparison.OrdinalIgnoreCase) == true
            && code is >= 502 and <= 504
               || NetErrors.IsChallengeResponse(code, response);
    }
}
