namespace PelnoFen.Core.Domain;

/// <summary>Sezona serije (get_series_info "seasons"); <see cref="Name"/> je prazan kad ga server ne šalje.</summary>
public sealed record Season(int Number, string? Name);

/// <summary>Serija sa sezonama i epizodama po broju sezone, redom brojeva.</summary>
public sealed record SeriesDetails(
    Series Series,
    IReadOnlyList<Season> Seasons,
    IReadOnlyDictionary<int, IReadOnlyList<Episode>> Episodes)
{
    public Episode? Episode(long id) => Episodes.Values.SelectMany(e => e).FirstOrDefault(e => e.Id == id);

    /// <summary>Epizoda iz ovog popisa s istim id-om kao zadana.</summary>
    public Episode? ListedEpisode(Episode episode) => Episode(episode.Id);

    /// <summary>Sljedeća epizoda iste sezone, inače prva epizoda sljedeće sezone koja ih ima.</summary>
    public Episode? NextAfter(Episode episode) => Neighbour(episode, 1);

    /// <summary>Prethodna epizoda, preko granice sezone kao i <see cref="NextAfter"/>.</summary>
    public Episode? PreviousBefore(Episode episode) => Neighbour(episode, -1);

    Episode? Neighbour(Episode episode, int step)
    {
        var all = Episodes.OrderBy(kv => kv.Key).SelectMany(kv => kv.Value).ToList();
        var i = all.FindIndex(e => e.Id == episode.Id);
        return i >= 0 && i + step >= 0 && i + step < all.Count ? all[i + step] : null;
    }
}
