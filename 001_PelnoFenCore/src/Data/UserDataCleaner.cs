namespace PelnoFen.Core.Data;

/// <summary>Wipes the user's own data (favourites, history, progress) after a remote logout.</summary>
public sealed class UserDataCleaner(params Func<Task>[] stores)
{
    public async Task ClearAll()
    {
        foreach (var clear in stores) await clear().ConfigureAwait(false);
    }
}
