namespace PelnoFen.Core.Playback;

/// <summary>
/// Odabrani vanjski reproduktor.
/// </summary>
public sealed record ExternalPlayer(string Path, string Label);
