using PelnoFen.Core.Domain;

namespace PelnoFen.App.Ui.Player;

/// <summary>
/// Skips a history write that would store what the last one stored: the same item, the same
/// duration and a position less than a second away.
/// </summary>
public sealed class ProgressSaves
{
    private (ContentType Type, long Id, long Position, long Duration)? _last;

    public bool ShouldSave(ContentType type, long id, long position, long duration)
    {
        if (_last is { } last && last.Type == type && last.Id == id && last.Duration == duration
            && Math.Abs(last.Position - position) < 1000) return false;
        _last = (type, id, position, duration);
        return true;
    }
}
