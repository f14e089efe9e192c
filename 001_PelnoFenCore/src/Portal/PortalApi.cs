using System.Net;
using System.Net.Http.Json;
using System.Text;
using PelnoFen.Core.Common;
using PelnoFen.Core.Net;

namespace PelnoFen.Core.Portal;

public sealed class PortalApi(HttpClient http)
{
    public Task<ApiResponse<RegisterResponse>> Register(RegisterRequest body, string authorization,
        CancellationToken ct = default)
        => Send<RegisterResponse>(HttpMethod.Post, "player-v2/device/register", authorization, body, null, ct);

    public Task<ApiResponse<ConfigResponse>> Config(string authorization, string etag,
        CancellationToken ct = default)
        => Send<ConfigResponse>(HttpMethod.Get, "player-v2/device/config", authorization, null,
            etag == null ? null : [("If-None-Match", etag), ("X-Config-ETag", etag)], ct);

    public Task<ApiResponse<HeartbeatResponse>> Heartbeat(string authorization, HeartbeatRequest body,
        CancellationToken ct = default)
        => Send<HeartbeatResponse>(HttpMethod.Post, "player-v2/device/heartbeat", authorization, body, null, ct);

    public Task<ApiResponse<AckResponse>> Ack(string authorization, long id,
        CancellationToken ct = default)
        => Send<AckResponse>(HttpMethod.Post, $"player-v2/device/commands/{id}/ack", authorization, null, null, ct);

    public Task<ApiResponse<UpdateCheckResponse>> CheckUpdate(string authorization,
        string platform, string version, CancellationToken ct = default)
        => Send<UpdateCheckResponse>(HttpMethod.Get,
            "player-v2/device/update?platform=" + Uri.EscapeDataString(platform) + "&version=" + Uri.EscapeDataString(version),
            authorization, null, null, ct);

    // headers: nakon Authorization (podrška za If-None-Match pri HTTP 304)
    public async Task<ApiResponse<T>> Send<T>(HttpMethod method, string path,
        string authorization, object? body, (string Key, string Value)[]? headers,
        CancellationToken ct = default) where T : class
    {
        using var request = new HttpRequestMessage(method, path);
        if (authorization != null) request.Headers.TryAddWithoutValidation("Authorization", authorization);
        if (headers != null)
            foreach (var (key, headerValue) in headers)
                request.Headers.TryAddWithoutValidation(key, headerValue);
        if (body != null)
        {
            // ručno encoding da se poštuje ugovorni format polja.
            request.Content = new StringContent(PortalJson.Encode(body), Encoding.UTF8);
            request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json")
            {
                CharSet = "utf-8"
            };
        }
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct)
            .ConfigureAwait(false);
        var code = (int)response.StatusCode;
        var etag = NetErrors.Header(response, "ETag");
        var challenge = NetErrors.IsChallengeResponse(code, response);
        var text = response.StatusCode == HttpStatusCode.NotModified
            ? ""
            : await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return new ApiResponse<T>(code, null, etag, challenge, text);
        // 2xx bez tijela deserializira se kao null
        if (typeof(T) == typeof(string)) return new ApiResponse<T>(code, text as T, etag, challenge, null);
        var value = string.IsNullOrWhiteSpace(text) ? null : PortalJson.Decode<T>(text);
        return new ApiResponse<T>(code, value, etag, challenge, null);
    }
}
