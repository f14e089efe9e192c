namespace PelnoFen.Core.Catalog
{
    /// A row of cached detail payload: `Key`, `Json` the detail as stored,
    /// `UpdatedAt` when it was written.
    public sealed record DetailsCacheEntity(string Key, string Json, long UpdatedAt);

    /// A row which tracks completed catalog syncs: `Key`, `CatalogKey` the catalog it stands for,
    /// `UpdatedAt` and `ItemCount` of the sync.
    public sealed record SyncStateEntity(string Key, string CatalogKey, long UpdatedAt, int ItemCount);

    /// The number of items in a category.
    public sealed record CategoryCount(string Id, int Count);
}
