using PelnoFen.Core.Common;
using PelnoFen.Core.Portal;
using PelnoFen.Core.Storage;

namespace PelnoFen.Core.Sync;

/// <summary>Links this device into a sync group on the portal and keeps its history in step with the group.</summary>
public sealed class SyncManager
{
    const string Tag = "Sync";

    readonly PortalApi _api;
    readonly SessionStore _session;
    readonly SyncStore _store;
    readonly MutableState<bool> _linked = new(false);

    public SyncManager(PortalApi api, SessionStore session, SyncStore store)
    {
        _api = api;
        _session = session;
        _store = store;
        AppScope.Launch(async _ => _linked.Value = await store.GetGroup().ConfigureAwait(false) is not null, Tag);
    }

    public IState<bool> Linked => _linked;

    /// <summary>Leaves the group on the portal when reachable, and forgets its key, cursor and queue.</summary>
    public async Task Leave()
    {
        if (await _store.GetGroup().ConfigureAwait(false) is null) return;
        try
        {
            if (await _session.DeviceToken().ConfigureAwait(false) is { } token)
                await _api.Send<string>(HttpMethod.Post, "player-v2/sync/leave", "Bearer " + token, null, null)
                    .ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            AppLog.W(Tag, e.Message, e);
        }
        await _store.SetGroup(null).ConfigureAwait(false);
        _linked.Value = false;
    }
}
