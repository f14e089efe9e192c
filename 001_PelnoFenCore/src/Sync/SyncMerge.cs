namespace PelnoFen.Core.Sync;

public static class SyncMerge
{
    /// <summary>
    /// Brisanje se primenjuje samo ako lokalni zapis postoji i nije noviji od udaljenog;
    /// upsert ako lokalnog nema ili je udaljeni noviji.
    /// </summary>
    public static MergeAction Action(long? localUpdatedAt, SyncEntry remote)
    {
        if (remote.Deleted)
            return localUpdatedAt is not null && localUpdatedAt.Value <= remote.UpdatedAt
                ? MergeAction.Delete
                : MergeAction.Skip;
        return localUpdatedAt is null || remote.UpdatedAt > localUpdatedAt.Value
            ? MergeAction.Upsert
            : MergeAction.Skip;
    }
}
