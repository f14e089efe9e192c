using PelnoFen.Core.Common;
using PelnoFen.Core.Portal;

namespace PelnoFen.Core.Data;

/// <summary>Where the first load of one catalog section stands.</summary>
public enum WarmupStep { Pending, Loading, Done, Failed }

/// <summary>Loads the catalog sections the portal enables, one after another, reporting each step.</summary>
public static class CatalogWarmup
{
    /// <summary>Live also serves catch-up, radio and the guide.</summary>
    public static IReadOnlyList<CatalogSection> SectionsOf(Features features)
    {
        var sections = new List<CatalogSection>();
        if (features.Live || features.Catchup || features.Radio || features.Epg) sections.Add(CatalogSection.Live);
        if (features.Movies) sections.Add(CatalogSection.Movies);
        if (features.Series) sections.Add(CatalogSection.Series);
        return sections;
    }

    /// <summary>Runs every section even after one fails; the result is the first error, or null.</summary>
    public static async Task<AppError?> Run(IReadOnlyList<CatalogSection> sections,
        Func<CatalogSection, Task<Outcome<bool>>> ensure, Action<CatalogSection, WarmupStep> report)
    {
        AppError? first = null;
        foreach (var section in sections)
        {
            report(section, WarmupStep.Loading);
            var error = (await ensure(section).ConfigureAwait(false)).ErrorOrNull;
            report(section, error is null ? WarmupStep.Done : WarmupStep.Failed);
            first ??= error;
        }
        return first;
    }
}
