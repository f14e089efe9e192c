namespace PelnoFen.App.Ui.Player;

/// <summary>A playback request handed to an external program instead of the embedded
/// player.</summary>
public sealed record ExternalLaunch(
    string Program,
    string Url,
    string Title,
    long StartPositionMs)
{
    public override string ToString() => $"ExternalLaunch(program={Path.GetFileName(Program)})";
}
