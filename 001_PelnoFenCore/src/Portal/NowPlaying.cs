using PelnoFen.Core.Common;

namespace PelnoFen.Core.Portal;

/// <summary>The title being played, or null; the player sets it, the heartbeat reports "playing" from it.</summary>
public sealed class NowPlaying
{
    private readonly MutableState<string?> _title = new(null);

    public IState<string?> Title => _title;

    public void Set(string? title) => _title.Value = title;
}
