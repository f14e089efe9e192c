namespace PelnoFen.Core.Epg;

/// <summary>Lays a channel's programmes out as guide cells that never overlap.</summary>
public static class Guide
{
    /// <summary>
    /// The programmes by start time, each with where its cell ends: its own end, or the next
    /// programme's start when that comes first. Of programmes starting at the same time only the
    /// first is kept, and one left with no length is dropped.
    /// </summary>
    public static IEnumerable<(EpgProgram Program, long End)> Cells(IEnumerable<EpgProgram> programs)
    {
        var list = programs.DistinctBy(p => p.Start).OrderBy(p => p.Start).ToList();
        for (var i = 0; i < list.Count; i++)
        {
            var end = i + 1 < list.Count ? Math.Min(list[i].End, list[i + 1].Start) : list[i].End;
            if (end > list[i].Start) yield return (list[i], end);
        }
    }
}
