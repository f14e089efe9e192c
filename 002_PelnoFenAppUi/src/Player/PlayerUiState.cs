using System;
using System.Collections.Generic;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Playback;
using PelnoFen.Core.Settings;

namespace PelnoFen.App.Ui.Player;

/// <summary>Everything retune needs to re-point the shared engine at another channel.</summary>
public sealed record LiveHandoff(
    Channel Channel,
    IReadOnlyList<StreamSource> Sources,
    int SourceIndex,
    LiveStreamHealth Health,
    bool Software)
{
    public long ChannelId => Channel.StreamId;
}
/// <summary>The transport overlay's view of the engine. Records compare by value, so a state that
/// did not change compares equal to the previous one.</summary>
public sealed record PlayerUiState
{
    public PlayerUiState()
    {
        Status = new PlayerStatus.Loading();
        Epg = Array.Empty<EpgProgram>();
        NumberInput = "";
        AudioTracks = Array.Empty<EngineTrack>();
        TextTracks = Array.Empty<EngineTrack>();
        Channels = Array.Empty<Channel>();
        ChannelIndex = -1;
    }

    public PlaybackItem? Item { get; init; }
    public PlayerStatus Status { get; init; }
    public Channel? PendingChannel { get; init; }
    public IReadOnlyList<EpgProgram> Epg { get; init; }
    public string NumberInput { get; init; }
    public IReadOnlyList<EngineTrack> AudioTracks { get; init; }
    public IReadOnlyList<EngineTrack> TextTracks { get; init; }
    public bool SubtitlesOff { get; init; }
    public ResizeMode ResizeMode { get; init; }
    public Episode? NextEpisode { get; init; }
    public Episode? PreviousEpisode { get; init; }
    /// <summary>The playing episode's series with all its episodes; null for other items.</summary>
    public SeriesDetails? Series { get; init; }
    public bool IsFavorite { get; init; }
    public bool UsingFallbackFormat { get; init; }
    public IReadOnlyList<Channel> Channels { get; init; }
    public int ChannelIndex { get; init; }
    public PlayerNotice? Notice { get; init; }
    public bool IsLive => Item is PlaybackItem.Live;

    /// <summary>The channel the pending retune is walking towards, else the live item's channel,
    /// until the new source actually comes up.</summary>
    public Channel? DisplayChannel => PendingChannel ?? (Item as PlaybackItem.Live)?.Channel;
}
