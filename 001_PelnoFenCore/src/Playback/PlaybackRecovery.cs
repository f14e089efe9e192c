using PelnoFen.Core.Common;

namespace PelnoFen.Core.Playback;

/// <summary>
/// Klasifikovani tip reprodukcione greške — bez ovog svaka greška je ista i ne zna se čime se pomoći:
/// greška dekodera se nikad neće spasiti ponovljenim pokušajem, dok je kod mrežne greške obrnuto.
/// </summary>
public enum PlaybackErrorKind
{
    Unknown,
    Network,
    HttpAuth,
    HttpNotFound,
    HttpServer,
    Decoder,
    SourceFormat,
    BehindLiveWindow,
}

/// <summary>Jedna odluka oporavka po grešci.</summary>
public sealed record RetryDecision(bool Retry, long DelayMs = 0, bool SwitchSource = false, AppError? Error = null);
