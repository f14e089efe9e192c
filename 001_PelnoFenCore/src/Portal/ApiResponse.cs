/*
 * Carries one portal HTTP reply: status code, decoded body, entity tag, a challenge flag and raw
 * error text; any 2xx code counts as success.
 */
namespace PelnoFen.Core.Portal;

public sealed class ApiResponse<T>
{
    public ApiResponse(int code, T? body, string? etag, bool challenge, string? errorBody)
    {
        Code = code;
        Body = body;
        ETag = etag;
        IsChallenge = challenge;
        ErrorBody = errorBody;
    }

    public int Code { get; }
    public T? Body { get; }
    public string? ETag { get; }
    public bool IsChallenge { get; }
    public string? ErrorBody { get; }
    public bool IsSuccessful => Code is >= 200 and < 300;
}
