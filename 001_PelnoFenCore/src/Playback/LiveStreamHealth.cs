namespace PelnoFen.Core.Playback;

/// <summary>
/// Watches a live picture through the engine's counters, sampled about once a second. A picture
/// that stops while playback is wanted is first reconnected; when it stops again the stream moves
/// to HLS if there is one. A stream whose data still arrives and decodes while hardware decoding
/// shows nothing is moved to software decoding instead.
/// </summary>
public sealed class LiveStreamHealth
{
    public enum Action { None, SwitchToSoftware, Reconnect, SwitchToHls }

    /// <summary>How long the picture may stand still before anything is done.</summary>
    public const long StallMs = 8_000;

    long _lastProgressAt;
    int _lastRendered = -1, _lastDecoded = -1;
    long _lastInput = -1;
    bool _inputGrew, _decodedGrew;
    int _reconnects;

    /// <summary>A new channel: nothing is known yet.</summary>
    public void Reset(long now)
    {
        _reconnects = 0;
        OnSourceStarted(now, resetCounters: true);
    }

    /// <summary>
    /// A source (re)starts; its counters start from zero. <paramref name="resetCounters"/> is false when
    /// a running stream is handed over as is, so the engine's counters carry on.
    /// </summary>
    public void OnSourceStarted(long now, bool resetCounters)
    {
        _lastProgressAt = now;
        _inputGrew = _decodedGrew = false;
        if (resetCounters) (_lastRendered, _lastDecoded, _lastInput) = (-1, -1, -1);
    }

    /// <summary>One sample of the counters; the action to take now, if any.</summary>
    public Action OnSample(long now, bool expectsPlayback, bool isPlaying, int rendered, int dropped,
        bool canFallBackToHls, long inputBytes, int decoded, bool hardware)
    {
        var progressed = rendered > _lastRendered && _lastRendered >= 0;
        _inputGrew |= inputBytes > _lastInput && _lastInput >= 0;
        _decodedGrew |= decoded > _lastDecoded && _lastDecoded >= 0;
        (_lastRendered, _lastDecoded, _lastInput) = (rendered, decoded, inputBytes);

        if (!expectsPlayback || progressed)
        {
            _lastProgressAt = now;
            _inputGrew = _decodedGrew = false;
            if (progressed && isPlaying) _reconnects = 0;
            return Action.None;
        }
        if (now - _lastProgressAt < StallMs) return Action.None;

        var action = hardware && _inputGrew && _decodedGrew ? Action.SwitchToSoftware
            : _reconnects == 0 || !canFallBackToHls ? Action.Reconnect
            : Action.SwitchToHls;
        if (action == Action.Reconnect) _reconnects++;
        OnSourceStarted(now, resetCounters: true);
        return action;
    }
}
