using System.Net;
using System.Reactive.Linq;
using System.Text.Json;
using PelnoFen.Core.Common;
using PelnoFen.Core.Data;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Portal;
using PelnoFen.Core.Storage;

namespace PelnoFen.Core.Sync;

/// <summary>Why a sync request failed; <see cref="Network"/> when the portal could not be reached.</summary>
public enum SyncError { InvalidCode, CodeNotFound, WrongCode, RateLimited, Unavailable, Network }

/// <summary>A value, or the reason there is none.</summary>
public sealed record SyncResult<T>(T? Value, SyncError? Error = null) where T : class
{
    public bool IsOk => Error is null;
}

/// <summary>
/// Links this device into a sync group on the portal and keeps the watch history in step with the
/// group: local edits are queued and pushed sealed with the group key, entries from the other
/// devices are pulled after a cursor and merged by their time of change.
/// </summary>
public sealed class SyncManager
{
    const string Tag = "Sync";
    const string Api = "player-v2/sync/";

    /// <summary>One history row as it travels inside a sealed blob.</summary>
    sealed record Payload(string Acc, string Type, long ItemId, long UpdatedAt, bool Deleted, WatchEntry? Entry);

    readonly PortalApi _api;
    readonly SessionStore _session;
    readonly SyncStore _store;
    readonly WatchHistory _history;
    readonly PortalConfigRepository _portal;
    readonly MutableState<bool> _linked = new(false);
    readonly SemaphoreSlim _round = new(1, 1);
    readonly Lock _queueGate = new();
    /// <summary>The last queued write; a push waits for it so an edit made just before is sent.</summary>
    Task _queued = Task.CompletedTask;
    bool _started;

    public SyncManager(PortalApi api, SessionStore session, SyncStore store, WatchHistory history,
        PortalConfigRepository portal)
    {
        _api = api;
        _session = session;
        _store = store;
        _history = history;
        _portal = portal;
        _linked.Value = store.GetGroup().GetAwaiter().GetResult() is not null;
        history.Changes.Subscribe(change =>
        {
            using (_queueGate.EnterScope()) _queued = Queue(_queued, change);
        });
    }

    async Task Queue(Task before, HistoryChange change)
    {
        await before.ConfigureAwait(false);
        if (_linked.Value) await _store.Enqueue([change]).ConfigureAwait(false);
    }

    public IState<bool> Linked => _linked;

    /// <summary>Whether the portal offers sync to this device.</summary>
    public IObservable<bool> Enabled => _portal.Config.Select(c => c?.Features.Sync == true).DistinctUntilChanged();

    bool Allowed => _portal.Config.Value?.Features.Sync == true;

    /// <summary>Syncs every <c>PollSeconds</c> the portal asks for while this device is linked.</summary>
    public void Start()
    {
        if (_started) return;
        _started = true;
        AppScope.Launch(async ct =>
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(5, _portal.Config.Value?.Sync.PollSeconds ?? 15)), ct)
                    .ConfigureAwait(false);
                if (_linked.Value && Allowed) await SyncNow().ConfigureAwait(false);
            }
        }, Tag);
    }

    /// <summary>The group and its devices; a device in no group gets a status without a group id.</summary>
    public async Task<SyncResult<SyncStatus>> Status()
    {
        if (await _store.GetGroup().ConfigureAwait(false) is not { } group)
            return new SyncResult<SyncStatus>(new SyncStatus { GroupId = null });
        var (status, error) = await Call<SyncStatus>(HttpMethod.Get, "groups/" + group.Id, null).ConfigureAwait(false);
        return new SyncResult<SyncStatus>(status, error);
    }

    /// <summary>
    /// Offers the group key (creating the group on first use) under a fresh code, sealed with a key
    /// derived from that code.
    /// </summary>
    public async Task<SyncResult<ShownCode>> CreateCode()
    {
        var group = await _store.GetGroup().ConfigureAwait(false);
        if (group is null)
        {
            var created = new SyncStore.Group(Convert.ToHexStringLower(SyncCrypto.NewGroupKey()[..16]), SyncCrypto.NewGroupKey());
            var (_, joinError) = await Call<SyncJoinResponse>(HttpMethod.Post, "join",
                new SyncJoinRequest("", created.Id)).ConfigureAwait(false);
            if (joinError is not null) return new SyncResult<ShownCode>(null, joinError);
            await Link(created).ConfigureAwait(false);
            group = created;
        }

        var code = SyncCrypto.NewCode();
        var envelope = SyncCrypto.Seal(SyncCrypto.CodeKey(code),
            JsonSerializer.Serialize(new Envelope(group.Id, Convert.ToBase64String(group.Key))));
        var (offer, error) = await Call<SyncPairingResponse>(HttpMethod.Post, "pairing",
            new { lookup = SyncCrypto.Lookup(code), envelope }).ConfigureAwait(false);
        return error is null ? new SyncResult<ShownCode>(new ShownCode(code, offer!.ExpiresAt))
            : new SyncResult<ShownCode>(null, error);
    }

    /// <summary>Joins the group another device offers under the typed code; null on success.</summary>
    public async Task<SyncError?> Join(string input)
    {
        if (SyncCrypto.ParseCode(input) is not { } code) return SyncError.InvalidCode;
        var lookup = SyncCrypto.Lookup(code);
        var (offer, error) = await Call<SyncPairingLookup>(HttpMethod.Get, "pairing/" + lookup, null).ConfigureAwait(false);
        if (error is not null) return error;
        Envelope? envelope;
        try
        {
            envelope = SyncCrypto.Open(SyncCrypto.CodeKey(code), offer!.Envelope) is { } json
                ? JsonSerializer.Deserialize<Envelope>(json) : null;
        }
        catch (JsonException)
        {
            envelope = null;
        }
        if (envelope is null) return SyncError.WrongCode;

        var (_, joinError) = await Call<SyncJoinResponse>(HttpMethod.Post, "join",
            new SyncJoinRequest(lookup, envelope.GroupId)).ConfigureAwait(false);
        if (joinError is not null) return joinError;
        await Link(new SyncStore.Group(envelope.GroupId, Convert.FromBase64String(envelope.Key))).ConfigureAwait(false);
        await SyncNow().ConfigureAwait(false);
        return null;
    }

    /// <summary>A new group starts empty: everything this device has is queued for it.</summary>
    async Task Link(SyncStore.Group group)
    {
        await _store.SetGroup(group).ConfigureAwait(false);
        _linked.Value = true;
        await _store.Enqueue(await _history.AllChanges().ConfigureAwait(false)).ConfigureAwait(false);
    }

    /// <summary>Leaves the group on the portal when reachable, and forgets its key, cursor and queue.</summary>
    public async Task Leave()
    {
        if (await _store.GetGroup().ConfigureAwait(false) is not { } group) return;
        await Call<string>(HttpMethod.Delete, $"groups/{group.Id}/devices/self", null).ConfigureAwait(false);
        await _store.SetGroup(null).ConfigureAwait(false);
        _linked.Value = false;
    }

    /// <summary>Pushes the queue, then pulls what the other devices sent.</summary>
    public async Task SyncNow()
    {
        if (await _store.GetGroup().ConfigureAwait(false) is not { } group) return;
        await _round.WaitAsync().ConfigureAwait(false);
        try
        {
            if (await Push(group).ConfigureAwait(false)) await Pull(group).ConfigureAwait(false);
        }
        catch (Exception e) when (e is JsonException or FormatException)
        {
            AppLog.W(Tag, e.Message, e);
        }
        finally
        {
            _round.Release();
        }
    }

    /// <summary>Sends the queue now, in the background (after a position was saved).</summary>
    public void FlushNow() => AppScope.Launch(async _ =>
    {
        if (await _store.GetGroup().ConfigureAwait(false) is { } group)
        {
            await _round.WaitAsync().ConfigureAwait(false);
            try { await Push(group).ConfigureAwait(false); }
            finally { _round.Release(); }
        }
    }, Tag);

    /// <summary>Before a movie or episode starts, takes in the position another device saved.</summary>
    public Task PullBeforePlay() => _linked.Value && Allowed ? SyncNow() : Task.CompletedTask;

    async Task<bool> Push(SyncStore.Group group)
    {
        Task queued;
        using (_queueGate.EnterScope()) queued = _queued;
        await queued.ConfigureAwait(false);
        var items = await _store.Outbox().ConfigureAwait(false);
        if (items.Count == 0) return true;
        var entries = new List<SyncPutEntry>();
        foreach (var item in items)
        {
            var row = item.DeletedAt is null ? await _history.Row(item.Acc, item.Type, item.ItemId).ConfigureAwait(false) : null;
            var payload = new Payload(item.Acc, item.Type, item.ItemId, row?.UpdatedAt ?? item.DeletedAt ?? Clock.Now,
                row is null, row);
            entries.Add(new SyncPutEntry(SyncCrypto.EntryId(group.Key, item.Key),
                SyncCrypto.Seal(group.Key, JsonSerializer.Serialize(payload))));
        }
        var (_, error) = await Call<SyncPutResponse>(HttpMethod.Put, $"groups/{group.Id}/entries",
            new SyncEntriesPut(entries)).ConfigureAwait(false);
        if (error is not null) return false;
        await _store.RemoveSent(items).ConfigureAwait(false);
        return true;
    }

    async Task Pull(SyncStore.Group group)
    {
        while (true)
        {
            var cursor = await _store.Cursor().ConfigureAwait(false);
            var (page, error) = await Call<SyncEntriesPage>(HttpMethod.Get,
                $"groups/{group.Id}/entries?since={cursor}", null).ConfigureAwait(false);
            if (error is not null || page is null) return;
            foreach (var wire in page.Entries)
            {
                if (SyncCrypto.Open(group.Key, wire.Blob) is not { } json
                    || JsonSerializer.Deserialize<Payload>(json) is not { } remote) continue;
                var local = await _history.Row(remote.Acc, remote.Type, remote.ItemId).ConfigureAwait(false);
                switch (SyncMerge.Action(local?.UpdatedAt, new SyncEntry(remote.UpdatedAt, remote.Deleted)))
                {
                    case MergeAction.Upsert when remote.Entry is not null:
                        await _history.ApplyRemote(remote.Acc, remote.Type, remote.ItemId, remote.Entry).ConfigureAwait(false);
                        break;
                    case MergeAction.Delete:
                        await _history.ApplyRemote(remote.Acc, remote.Type, remote.ItemId, null).ConfigureAwait(false);
                        break;
                }
            }
            if (page.Entries.Count > 0) await _store.SetCursor(page.Entries.Max(e => e.ServerTime)).ConfigureAwait(false);
            if (!page.More || page.Entries.Count == 0) return;
        }
    }

    async Task<(T? Body, SyncError? Error)> Call<T>(HttpMethod method, string path, object? body) where T : class
    {
        try
        {
            if (await _session.DeviceToken().ConfigureAwait(false) is not { } token) return (null, SyncError.Unavailable);
            var response = await _api.Send<T>(method, Api + path, "Bearer " + token, body, null).ConfigureAwait(false);
            return response.Code switch
            {
                _ when response.IsSuccessful => (response.Body, null),
                (int)HttpStatusCode.NotFound => (null, SyncError.CodeNotFound),
                (int)HttpStatusCode.TooManyRequests => (null, SyncError.RateLimited),
                _ => (null, SyncError.Unavailable),
            };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            AppLog.W(Tag, e.Message, e);
            return (null, SyncError.Network);
        }
    }
}
