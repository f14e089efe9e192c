/*
 * Errors that the core reports to the UI. MessageKey names the string the UI shows for it.
 */
namespace PelnoFen.Core.Common
{
    public abstract record AppError(string MessageKey)
    {
        public sealed record NoInternet() : AppError("error_no_internet");
        public sealed record Timeout() : AppError("error_timeout");
        public sealed record ServerUnavailable() : AppError("error_server_unavailable");
        public sealed record PortalUnavailable() : AppError("error_portal_unavailable");
        public sealed record PortalBlocked() : AppError("error_portal_blocked");
        public sealed record WrongCredentials() : AppError("error_wrong_credentials");
        public sealed record AccountExpired() : AppError("error_account_expired");
        public sealed record AccountDisabled() : AppError("error_account_disabled");
        public sealed record MalformedResponse() : AppError("error_malformed");
        public sealed record StreamUnavailable() : AppError("error_stream_unavailable");
        public sealed record StreamForbidden() : AppError("error_stream_forbidden");
        public sealed record DecoderUnsupported() : AppError("error_decoder_unsupported");
        public sealed record PlayerUnavailable() : AppError("error_player_unavailable");
        public sealed record Http(int Code) : AppError("error_http");

        public bool IsNetwork => this is NoInternet or Timeout or ServerUnavailable or PortalUnavailable;

        public static readonly AppError NoInternetError = new NoInternet();
        public static readonly AppError TimeoutError = new Timeout();
        public static readonly AppError ServerUnavailableError = new ServerUnavailable();
        public static readonly AppError PortalUnavailableError = new PortalUnavailable();
        public static readonly AppError PortalBlockedError = new PortalBlocked();
        public static readonly AppError WrongCredentialsError = new WrongCredentials();
        public static readonly AppError Malformed = new MalformedResponse();
        public static readonly AppError StreamUnavailableError = new StreamUnavailable();
        public static readonly AppError StreamForbiddenError = new StreamForbidden();
        public static readonly AppError DecoderUnsupportedError = new DecoderUnsupported();
    }
}
