namespace PelnoFen.Core.Sync;

/// <summary>What a merge decides for one remote entry.</summary>
public enum MergeAction { Upsert, Delete, Skip }

/// <summary>One decoded remote entry: when it last changed and whether it is a deletion.</summary>
public sealed record SyncEntry(long UpdatedAt, bool Deleted);

/// <summary>A local history change waiting to be queued for the next push.</summary>
public sealed record HistoryChange(string Acc, string Type, long ItemId, long? DeletedAt = null)
{
    public string Key => $"{Acc}|{Type}|{ItemId}";
}
