using PelnoFen.Core.Common;

namespace PelnoFen.App.Ui.Player;

/// <summary>What the player is doing.</summary>
public abstract record PlayerStatus
{
    private PlayerStatus() { }

    public sealed record Loading : PlayerStatus;
    /// <summary>Playback is stalled while data is buffered.</summary>
    public sealed record Buffering : PlayerStatus;
    public sealed record Playing : PlayerStatus;
    public sealed record Paused : PlayerStatus;
    /// <summary>The media ended on its own, as opposed to a stop by the user.</summary>
    public sealed record Ended : PlayerStatus;
    /// <summary>Connection dropped; the caller is retrying.</summary>
    public sealed record Reconnecting(int Attempt, int Max) : PlayerStatus;
    public sealed record Failed(AppError Error) : PlayerStatus;
}
