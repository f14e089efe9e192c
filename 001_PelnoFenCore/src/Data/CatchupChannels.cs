/*
 * Of builds the record once: it counts channels per category over the full archive, drops channels
 * of not-shown categories, and keeps only visible categories with a count, copied with that count
 * and a lock flag; In and IsEmpty then read the stored lists.
 */
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;

namespace PelnoFen.Core.Data;

/// <summary>
/// Catchup archive data prepared for UI binding: archive channels together
/// with their category records carrying item counts, category-locked
/// content filtered out, and hidden categories removed.
/// </summary>
public sealed record CatchupChannels(IReadOnlyList<Channel> Channels, IReadOnlyList<Category> Categories)
{

    /// <param name="notShown">Categories configured as "not shown": their
    ///   catchup content is filtered out even from the default view.</param>
    /// <param name="hidden">Categories hidden as a whole.</param>
    public static CatchupChannels Of(
        IReadOnlyList<Channel> archive,
        IReadOnlyList<Category> categories,
        ValueSet<string> notShown, ValueSet<string> hidden)
    {
        var counts = new Dictionary<string, int>();
        foreach (var c in archive)
        {
            if (c.CategoryId is { } id)
            {
                // Counting runs before the not-shown filter, so a locked category keeps its real
                // count and stays listed; channels with no category are counted nowhere.
                counts[id] = counts.GetValueOrDefault(id) + 1;
            }
        }
        IReadOnlyList<Channel> shownArchive = notShown.IsEmpty
            ? archive
            : archive.Where(c => c.CategoryId is not { } id || !notShown.Contains(id)).ToList();
        // A category without channels has no count key and is dropped, e.g. counts {a:2} keep a
        // and drop b.
        var cats = categories
            .Where(c => !hidden.Contains(c.Id) && counts.ContainsKey(c.Id))
            .Select(c => c with { ItemCount = counts[c.Id], Locked = notShown.Contains(c.Id) })
            .ToList();
        return new CatchupChannels(shownArchive, cats);
    }

    public bool IsEmpty => Channels.Count == 0 && Categories.Count == 0;

    /// <summary>
    /// Archive channels of one category; the synthetic "All" category
    /// selects everything.
    /// </summary>
    public IReadOnlyList<Channel> In(string categoryId) =>
        categoryId is "__all" ? Channels : Channels.Where(c => c.CategoryId == categoryId).ToList();
}
