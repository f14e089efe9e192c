/*
 * Models what is playing as a closed set of four record cases, each deriving a display title and a
 * history key from the content it wraps. The key prefixes keep streams, movies, episodes and
 * catch-up programmes apart in the watch-history store even when their ids match.
 */
using PelnoFen.Core.Epg;

namespace PelnoFen.Core.Domain;

/// <summary>
/// What's currently being played.
/// </summary>
public abstract record PlaybackItem
{
    /// <summary>
    /// The private constructor lets only the nested records derive from this type, so the set of
    /// cases stays closed.
    /// </summary>
    private PlaybackItem() { }

    /// <summary>Title for the player card / playing bar.</summary>
    public abstract string Title { get; }

    /// <summary>Key for resume-position lookups in the watch-history store.</summary>
    public abstract string HistoryKey { get; }

    public sealed record Live(Channel Channel, string? CategoryId) : PlaybackItem
    {
        public override string Title => Channel.Name;
        public override string HistoryKey => $"live:{Channel.StreamId}";
    }

    public sealed record Vod(Movie Movie) : PlaybackItem
    {
        public override string Title => Movie.Name;
        public override string HistoryKey => $"movie:{Movie.StreamId}";
    }

    public sealed record SeriesEpisode(Episode Episode, Series Series) : PlaybackItem
    {
        public override string Title => Episode.Title;
        public override string HistoryKey => $"episode:{Episode.Id}";
    }

    /// <summary>
    /// Catch-up playback of a finished EPG program, keyed by the program's
    /// start timestamp.
    /// </summary>
    public sealed record Catchup(Channel Channel, EpgProgram Program) : PlaybackItem
    {
        public override string Title => Program.Title;
        /// <summary>
        /// Adding the programme start gives each aired programme on a channel its own resume
        /// position, so two programmes on stream 5 get different keys.
        /// </summary>
        public override string HistoryKey => $"catchup:{Channel.StreamId}:{Program.Start}";
    }
}
