using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

using PelnoFen.Core.Common;
using PelnoFen.Core.Data;
using PelnoFen.Core.Storage;

namespace PelnoFen.Core.Sync;

/// <summary>
/// Stanje sinhronizacije: grupa (tajni kljuc u SecureStore), pull kursor i red cekanja
/// (outbox). Jedan JSON dokument.
/// </summary>
public sealed class SyncStore
{
    private const string KeyGroup = "group";
    private const string KeyCursor = "cursor";
    private const string KeyOutbox = "outbox";

    /// <summary>Grupa: id i klijentski kljuc (32 bajta, base64 u sifriranom skladistu).</summary>
    public sealed class Group(string id, byte[] key)
    {
        public string Id { get; } = id;

        /// <summary>Kljuc grupe (32 bajta).</summary>
        public byte[] Key { get; } = key;

        public override string ToString() => "Group(***)";
    }

    private sealed record StoredGroup(string Id, string Key);

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
    private readonly string _path;
    private readonly SecureStore _secure;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private JsonObject _root;

    public SyncStore(string path, SecureStore secure)
    {
        _path = path;
        _secure = secure;
        _root = Load(path);
    }

    private static JsonObject Load(string path)
    {
        if (path is null || !File.Exists(path))
            return [];
        try
        {
            return JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            AppLog.W("Sync", "Stanje sinhronizacije nije pročitano", ex);
            return [];
        }
    }

    private async Task<T> Locked<T>(Func<JsonObject, T> work, bool save)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var result = work(_root);
            if (save) Save();
            return result;
        }
        finally { _gate.Release(); }
    }

    private void Save()
    {
        if (_path is null) return;
        try
        {
            Directory.CreateDirectory(
                Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, _root.ToJsonString());
            // Atomarna zamena preko privremenog fajla.
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.W("Sync", "Stanje sinhronizacije nije sačuvano", ex);
        }
    }

    public async Task<Group?> GetGroup()
    {
        // Cita se pod gateom, desifruje posle otpustanja.
        var stored = await Locked(root => root[KeyGroup]?.GetValue<string>(), save: false).ConfigureAwait(false);
        var json = _secure.Decrypt(stored);
        if (json is null) return null;
        try
        {
            if (JsonSerializer.Deserialize<StoredGroup>(json) is not { } g) return null;
            var bytes = Convert.FromBase64String(g.Key);
            return bytes.Length == 32 ? new Group(g.Id, bytes) : null;
        }
        catch (Exception ex) when (ex is JsonException or FormatException) { return null; }
    }

    /// <summary>
    /// Pridruzivanje/izlazak iz grupe resetuje kursor i red cekanja.
    /// </summary>
    public Task SetGroup(Group? group) => Locked(root =>
    {
        if (group is null)
            root.Remove(KeyGroup);
        else
        {
            var json = JsonSerializer.Serialize(new StoredGroup(group.Id, Convert.ToBase64String(group.Key)));
            if (_secure.Encrypt(json) is { } sealedValue)
                root[KeyGroup] = sealedValue;
        }
        root.Remove(KeyCursor);
        root.Remove(KeyOutbox);
        return 0;
    }, save: true);

    public Task<long> Cursor() => Locked(root =>
        root[KeyCursor] is JsonValue v && v.TryGetValue<long>(out var c) ? c : 0L, save: false);

    public Task SetCursor(long value) => Locked(root =>
    {
        root[KeyCursor] = value;
        return 0;
    }, save: true);

    public Task<List<OutboxItem>> Outbox() => Locked(Decode, save: false);

    /// <summary>Zamenjuje prethodno stanje istog reda i upisuje novo s rastucim Seq.</summary>
    public Task Enqueue(IReadOnlyCollection<HistoryChange> changes)
    {
        if (changes.Count == 0) return Task.CompletedTask;
        return Locked(root =>
        {
            var items = Decode(root).ToDictionary(i => i.Key);
            var order = Decode(root).Select(i => i.Key).ToList();
            foreach (var c in changes)
            {
                var seq = (items.TryGetValue(c.Key, out var prev) ? prev.Seq : 0) + 1;
                if (!items.ContainsKey(c.Key)) order.Add(c.Key);
                items[c.Key] = new OutboxItem(c.Acc, c.Type, c.ItemId, c.DeletedAt, seq);
            }
            Encode(root, order.Select(k => items[k]));
            return 0;
        }, save: true);
    }

    /// <summary>
    /// Uklanja red samo ako mu se Seq poklapa sa poslatim: item koji je posle
    /// push-a promenjen mora ostati za sledeci obilazak.
    /// </summary>
    public Task RemoveSent(IReadOnlyCollection<OutboxItem> sent) => Locked(root =>
    {
        var bySeq = sent.ToDictionary(s => s.Key, s => s.Seq);
        Encode(root, Decode(root).Where(
            i => !bySeq.TryGetValue(i.Key, out var seq) || seq != i.Seq));
        return 0;
    }, save: true);

    private static List<OutboxItem> Decode(JsonObject r)
    {
        try
        {
            return r[KeyOutbox] is { } node
                ? JsonSerializer.Deserialize<List<OutboxItem>>(node, Options) ?? []
                : [];
        }
        catch (JsonException) { return []; }
    }

    private static void Encode(JsonObject r, IEnumerable<OutboxItem> items)
        => r[KeyOutbox] = JsonSerializer.SerializeToNode(items.ToList(), Options);
}
