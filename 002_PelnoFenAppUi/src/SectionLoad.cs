/*
 * Models a section's load status as a closed set of records and runs the load that publishes it.
 * SectionLoader starts a non-forced load from its constructor and exposes the same Load for Retry
 * with force true. Each run reads the cache, publishes Ready or Loading, then syncs or ensures
 * freshness, and publishes the final state through one MutableState.
 */
using System;
using PelnoFen.Core.Common;

namespace PelnoFen.App.Ui;

/// <summary>
/// Per-section load state for the screen shell's Loading / Stale / Failed
/// treatment. One sum type drives both the scaffold
/// margin slot (Stale notice) and the screen's body slot (Loading/Failed),
/// so there is one source of truth and the screen can't disagree with the
/// slot about what's happening.
/// </summary>
public abstract record SectionLoad
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so a switch over these
    /// four cases covers every state.
    /// </summary>
    private SectionLoad() { }

    public sealed record Loading : SectionLoad;
    public sealed record Ready : SectionLoad;
    /// <summary>Revalidation failed but we have data to show (offline
    /// Favorites/Recents). `Error` is the typed failure to surface.</summary>
    public sealed record Stale(AppError Error) : SectionLoad;
    /// <summary>Failed with no data to show: sign-in walls, empty
    /// Saved/List results, Search blocked/empty/offline. Same component
    /// because the surface is identical.</summary>
    public sealed record Failed(AppError Error) : SectionLoad;
}

/// <summary>
/// Catalog screens' shared load lifecycle: ensure-fresh once on entry,
/// publish <see cref="SectionLoad"/> to drive the scaffold's load surface,
/// and expose <see cref="Load"/> so the screen's own Retry button can
/// re-run it.
/// </summary>
public sealed class SectionLoader
{
    private readonly Core.Data.CatalogRepository _catalog;
    private readonly Core.Data.CatalogSection _section;
    /// <summary>
    /// Starts as Loading so observers have a value before the first run publishes anything.
    /// </summary>
    private readonly MutableState<SectionLoad> _state = new(new SectionLoad.Loading());
    private readonly UiJob _job = new("Catalog");

    public SectionLoader(Core.Data.CatalogRepository catalog, Core.Data.CatalogSection section)
    {
        _catalog = catalog;
        _section = section;
        // The entry load runs here, so a screen never needs to call Load itself before showing
        // State.
        Load(force: false);
    }

    public IState<SectionLoad> State => _state;

    public void Load(bool force) => _job.Launch(async ct =>
    {
        var cache = await _catalog.CacheState(_section);
        ct.ThrowIfCancellationRequested();
        // Optimistically decide the body's initial shape from what's
        // cached (Ready vs Loading) before the network settles, so a
        // warm launch never flashes the loading panel and a cold launch
        // never flashes stale/failed copy while still loading.
        _state.Value = cache.HasData ? new SectionLoad.Ready() : new SectionLoad.Loading();

        // Sync's result is mapped to true so both branches give the same outcome type that the
        // switch below reads.
        var outcome = force
            ? (await _catalog.Sync(_section, ct)).Map(_ => true)
            : await _catalog.EnsureFresh(_section, 43200000L);
        // Checked after each await so a cancelled run stops before it writes state.
        ct.ThrowIfCancellationRequested();
        switch (outcome.ErrorOrNull)
        {
            case { } e:
                // The cache is read again because the failed attempt may still have changed it;
                // data present gives Stale, none gives Failed.
                var updated = await _catalog.CacheState(_section);
                ct.ThrowIfCancellationRequested();
                _state.Value = updated.HasData ? new SectionLoad.Stale(e) : new SectionLoad.Failed(e);
                break;
            default:
                _state.Value = new SectionLoad.Ready();
                break;
        }
    });
}
