/*
 * Maps transport failures and HTTP status codes to AppError, and reads response headers.
 * A challenge response is a proxy's bot check (403 or 503 marked "cf-mitigated: challenge")
 * rather than an answer of the API.
 */
using System.Net;
using System.Net.Sockets;
using PelnoFen.Core.Common;

namespace PelnoFen.Core.Net;

public static class NetErrors
{
    /// <summary>
    /// Arms are tried top to bottom, so an HttpRequestException that carries a status code goes to
    /// HttpStatusError first, and only one without a status is checked for its socket cause. A
    /// TaskCanceledException counts as a timeout whatever cancelled it.
    /// </summary>
    public static AppError ToAppError(Exception ex) => ex switch
    {
        TimeoutException or TaskCanceledException => AppError.TimeoutError,
        HttpRequestException { StatusCode: { } code } => HttpStatusError((int)code),
        HttpRequestException { InnerException: SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NetworkUnreachable or SocketError.NetworkDown } }
            => AppError.NoInternetError,
        HttpRequestException or IOException => AppError.ServerUnavailableError,
        System.Text.Json.JsonException or FormatException => AppError.Malformed,
        _ => AppError.ServerUnavailableError
    };

    /// <summary>
    /// 408 and 504 are matched before the 500 range, so 504 becomes a timeout while 503 becomes
    /// server unavailable. Any other code, such as 429 or 302, becomes AppError.Http carrying that
    /// code.
    /// </summary>
    public static AppError HttpStatusError(int code) => code switch
    {
        401 => AppError.WrongCredentialsError,
        403 => AppError.StreamForbiddenError,
        404 => AppError.StreamUnavailableError,
        408 or 504 => AppError.TimeoutError,
        >= 500 => AppError.ServerUnavailableError,
        _ => new AppError.Http(code)
    };

    /// <summary>
    /// Content headers are searched only when the response headers lack the name. Of several values
    /// the first is returned.
    /// </summary>
    public static string? Header(HttpResponseMessage response, string name)
        => response.Headers.TryGetValues(name, out var values) || response.Content.Headers.TryGetValues(name, out values)
            ? values.FirstOrDefault()
            : null;

    /// <summary>
    /// A missing header yields null, which never equals "challenge", so a plain 403 is not a
    /// challenge.
    /// </summary>
    public static bool IsChallengeResponse(int code, HttpResponseMessage response)
        => code is (int)HttpStatusCode.Forbidden or (int)HttpStatusCode.ServiceUnavailable
           && string.Equals(Header(response, "cf-mitigated"), "challenge", StringComparison.OrdinalIgnoreCase);
}
