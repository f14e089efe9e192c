using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;

namespace PelnoFen.Core.Storage;

/// <summary>
/// App session values backed by a JSON file: plain keys (install id, config ETag, playlist stamp) in
/// clear, secrets (Xtream account, device token) sealed through <see cref="SecureStore"/>.
/// </summary>
public sealed class SessionStore
{
    public SessionStore(string path, SecureStore secure)
    {
        _path = path;
        _secure = secure;
        _values = Load(path);
    }

    private static Dictionary<string, string> Load(string path)
    {
        var store = new Dictionary<string, string>(StringComparer.Ordinal);
        if (path == null || !File.Exists(path)) return store;
        try
        {
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject obj) return store;
            foreach (var (name, node) in obj)
                if (node is JsonValue value && value.TryGetValue<string>(out var v)) store[name] = v;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            AppLog.W(Tag, "", e);
        }
        return store;
    }

    private async Task<T> Locked<T>(Func<T> work)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { return work(); } finally { _gate.Release(); }
    }

    private Task Edit(Action<Dictionary<string, string>> change) => Locked(() =>
    {
        change(_values);
        Save();
        return 0;
    });

    private void Save()
    {
        if (_path == null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var obj = new JsonObject();
            foreach (var (name, value) in _values) obj[name] = value;
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, obj.ToJsonString());
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.W(Tag, "", e);
        }
    }

    // --- install identity ---------------------------------------------------

    private const string Tag = "Session";
    private const string KeyInstallId = "install_id";
    private const string KeyToken = "device_token";
    private const string KeyEtag = "config_etag";
    private const string KeyEtagSchema = "config_etag_schema";
    private const string KeyAccount = "xtream_account";
    private const string KeyManualAccounts = "manual_accounts";
    private const string KeyPlaylistStamp = "playlist_stamp";

    private readonly string _path;
    private readonly SecureStore _secure;
    private readonly Dictionary<string, string> _values;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private Task<string?> Get(string key) => Locked(() => _values.GetValueOrDefault(key));

    public async Task<string> InstallId()
    {
        string? created = null;
        await Edit(v =>
        {
            if (v.ContainsKey(KeyInstallId)) return;
            created = Guid.NewGuid().ToString();
            v[KeyInstallId] = created;
        }).ConfigureAwait(false);
        return created ?? await Get(KeyInstallId).ConfigureAwait(false);
    }

    /// <summary>New install id and wipe everything tied to the old one (token, config ETag).</summary>
    public async Task<string> RotateInstallId()
    {
        var id = Guid.NewGuid().ToString();
        await Edit(v =>
        {
            v[KeyInstallId] = id;
            v.Remove(KeyToken);
            v.Remove(KeyEtag);
            v.Remove(KeyEtagSchema);
        }).ConfigureAwait(false);
        return id;
    }

    // --- device token (encrypted) -------------------------------------------

    public async Task<string?> DeviceToken() => _secure.Decrypt(await Get(KeyToken).ConfigureAwait(false));

    public Task SetDeviceToken(string? token) => Edit(v =>
    {
        if (token == null) v.Remove(KeyToken);
        else if (_secure.Encrypt(token) is { } sealedText) v[KeyToken] = sealedText;
    });

    // --- control-config ETag ------------------------------------------------

    public Task<string?> ConfigEtag() => Get(KeyEtag);
    public Task<string?> ConfigSchema() => Get(KeyEtagSchema);

    public Task SetConfigEtag(string? etag, string? schema = null) => Edit(v =>
    {
        if (etag == null) v.Remove(KeyEtag); else v[KeyEtag] = etag;
        if (etag != null && schema != null) v[KeyEtagSchema] = schema;
        else v.Remove(KeyEtagSchema);
    });

    // --- Xtream account (encrypted JSON) -------------------------------------

    private sealed record StoredAccount(
        string ServerUrl, string Username, string Password, string Source,
        string? ProfileName = null, string Kind = "XTREAM", string? EpgUrl = null);

    public async Task<XtreamAccount?> Account()
    {
        var raw = _secure.Decrypt(await Get(KeyAccount).ConfigureAwait(false));
        if (raw == null) return null;
        try
        {
            return JsonSerializer.Deserialize<StoredAccount>(raw) is { } a ? ToAccount(a) : null;
        }
        catch (JsonException) { return null; }
    }

    public Task SetAccount(XtreamAccount? account) => Edit(v =>
    {
        if (account == null) v.Remove(KeyAccount);
        else if (_secure.Encrypt(JsonSerializer.Serialize(ToStored(account))) is { } s) v[KeyAccount] = s;
    });

    // --- Manual-provider history (encrypted JSON list) -------------------------

    public async Task<IReadOnlyList<XtreamAccount>> ManualAccounts()
    {
        var raw = _secure.Decrypt(await Get(KeyManualAccounts).ConfigureAwait(false));
        if (raw == null) return [];
        try
        {
            var list = JsonSerializer.Deserialize<List<StoredAccount>>(raw) ?? [];
            return list.Select(ToAccount)
                .Select(a => a with { Source = AccountSource.Manual }).ToList();
        }
        catch (JsonException)
        {
            AppLog.W(Tag, "", null);
            return [];
        }
    }

    public Task SetManualAccounts(IReadOnlyList<XtreamAccount> accounts) => Edit(v =>
    {
        if (accounts.Count == 0) { v.Remove(KeyManualAccounts); return; }
        if (_secure.Encrypt(JsonSerializer.Serialize(accounts.Select(ToStored).ToList())) is { } s)
            v[KeyManualAccounts] = s;
    });

    public Task<string?> PlaylistStamp() => Get(KeyPlaylistStamp);

    public Task SetPlaylistStamp(string? stamp) => Edit(v =>
    {
        if (stamp == null) v.Remove(KeyPlaylistStamp);
        else v[KeyPlaylistStamp] = stamp;
    });

    private static XtreamAccount ToAccount(StoredAccount a) => new(
        a.ServerUrl, a.Username, a.Password,
        a.Source == "MANUAL" ? AccountSource.Manual : AccountSource.Portal, a.ProfileName,
        a.Kind == "M3U" ? PlaylistKind.M3u : PlaylistKind.Xtream, a.EpgUrl);

    private static StoredAccount ToStored(XtreamAccount account) => new(
        account.ServerUrl, account.Username, account.Password,
        account.Source == AccountSource.Manual ? "MANUAL" : "PORTAL",
        account.ProfileName, account.IsM3u ? "M3U" : "XTREAM", account.EpgUrl);
}
