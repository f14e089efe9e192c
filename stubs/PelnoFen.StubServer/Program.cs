// Stand-in for the PelnoFen portal and an Xtream Codes IPTV provider, for tests and local runs; not the real servers.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5077;
var dataPath = Path.Combine(AppContext.BaseDirectory, "data.json");
if (!File.Exists(dataPath)) dataPath = Path.Combine(Directory.GetCurrentDirectory(), "data.json");
var data = JsonNode.Parse(File.ReadAllText(dataPath))!.AsObject();

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{port}");

var devices = new ConcurrentDictionary<string, Device>();          // token -> device
var pairings = new ConcurrentDictionary<string, (string Envelope, long ExpiresAt)>();
var groups = new ConcurrentDictionary<string, SyncGroup>();
long nextDeviceId = 0, nextCommandId = 0;
var gate = new object();

long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
long NowS() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
string BaseUrl(HttpRequest r) => $"{r.Scheme}://{r.Host}";
string Etag(string json) => "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)))[..16].ToLowerInvariant() + "\"";
IResult Json(JsonNode node, int status = 200) => Results.Content(node.ToJsonString(), "application/json", Encoding.UTF8, status);
IResult Error(int status, string error) => Json(new JsonObject { ["error"] = error, ["message"] = error }, status);
JsonNode? Copy(string key, JsonObject from) => from[key]?.DeepClone();

Device? Caller(HttpRequest r)
{
    var auth = r.Headers.Authorization.ToString();
    return auth.StartsWith("Bearer ", StringComparison.Ordinal) && devices.TryGetValue(auth[7..], out var d) ? d : null;
}

// ---------------------------------------------------------------- portal

var portal = data["portal"]!.AsObject();

JsonObject Config(Device d, HttpRequest r)
{
    var acc = data["account"]!;
    string user = (string)acc["username"]!, pass = (string)acc["password"]!, server = BaseUrl(r);
    var m3u = $"{server}/get.php?username={user}&password={pass}&type=m3u_plus&output=ts";
    JsonObject Account() => new()
    {
        ["serverUrl"] = server, ["username"] = user, ["password"] = pass, ["profileName"] = "Demo provider",
        ["type"] = "xtream", ["m3uUrl"] = m3u, ["epgUrl"] = $"{server}/xmltv.php?username={user}&password={pass}",
    };
    var playlist = Account();
    playlist["id"] = 1;
    playlist["source"] = "server";
    playlist["updatedAt"] = 1704067200000;
    var player = portal["player"]!.DeepClone().AsObject();
    player["epgXmltvUrl"] = $"{server}/xmltv.php?username={user}&password={pass}";
    return new JsonObject
    {
        ["device"] = new JsonObject { ["id"] = d.Id, ["status"] = d.Status, ["name"] = d.Name, ["customerName"] = "Demo customer" },
        ["activation"] = new JsonObject
        {
            ["code"] = d.ActivationCode, ["portalUrl"] = server, ["activateUrl"] = $"{server}/activate/{d.ActivationCode}",
            ["hint"] = "Enter the code on the portal.",
        },
        ["account"] = Account(),
        ["playlists"] = new JsonArray(playlist),
        // A stand-in for the licence side of the portal: it never grants one.
        ["license"] = new JsonObject { ["status"] = "expired" },
        ["subscription"] = Copy("subscription", portal), ["features"] = Copy("features", portal),
        ["branding"] = Copy("branding", portal), ["player"] = player, ["refresh"] = Copy("refresh", portal),
        ["sync"] = Copy("sync", portal), ["i18n"] = Copy("i18n", portal), ["update"] = Copy("update", portal),
        ["announcements"] = Copy("announcements", portal),
        ["commands"] = new JsonArray(),
    };
}

// The ETag covers the configuration without the server time, which changes on every answer.
(JsonObject Body, string Etag) ConfigReply(Device d, HttpRequest r)
{
    var config = Config(d, r);
    var etag = Etag(config.ToJsonString());
    config["serverTime"] = NowMs();
    return (config, etag);
}

app.MapPost("/player-v2/device/register", async (HttpRequest r, HttpResponse res) =>
{
    var body = await JsonNode.ParseAsync(r.Body) as JsonObject;
    var installId = (string?)body?["InstallId"];
    if (string.IsNullOrEmpty(installId)) return Error(400, "install_id_required");
    var caller = Caller(r);
    Device device;
    lock (gate)
    {
        var owner = devices.Values.FirstOrDefault(x => x.InstallId == installId);
        // The installation id already belongs to a device and the caller does not hold its token.
        if (owner is not null && owner != caller) return Error(409, "install_id_taken");
        device = owner ?? new Device(Interlocked.Increment(ref nextDeviceId), installId,
            Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            (string?)portal["deviceStatus"] ?? "pending",
            (string?)body!["Device"]?["Model"] ?? "Device",
            RandomNumberGenerator.GetInt32(100000, 1000000).ToString());
        devices[device.Token] = device;
    }
    var (config, etag) = ConfigReply(device, r);
    res.Headers.ETag = etag;
    return Json(new JsonObject { ["token"] = device.Token, ["config"] = config });
});

app.MapGet("/player-v2/device/config", (HttpRequest r, HttpResponse res) =>
{
    if (Caller(r) is not { } d) return Error(401, "unknown_token");
    var (config, etag) = ConfigReply(d, r);
    res.Headers.ETag = etag;
    var sent = r.Headers.IfNoneMatch.ToString();
    if (sent.Length == 0) sent = r.Headers["X-Config-ETag"].ToString();
    return sent == etag ? Results.StatusCode(304) : Json(new JsonObject { ["config"] = config });
});

app.MapPost("/player-v2/device/heartbeat", async (HttpRequest r) =>
{
    if (Caller(r) is not { } d) return Error(401, "unknown_token");
    d.LastHeartbeat = await JsonNode.ParseAsync(r.Body);
    d.LastSeen = NowMs();
    var commands = new JsonArray();
    lock (gate)
        foreach (var (id, command) in d.Commands)
            commands.Add(new JsonObject { ["id"] = id, ["command"] = command });
    return Json(new JsonObject { ["etag"] = ConfigReply(d, r).Etag, ["status"] = d.Status, ["commands"] = commands });
});

app.MapPost("/player-v2/device/commands/{id:long}/ack", (HttpRequest r, long id) =>
{
    if (Caller(r) is not { } d) return Error(401, "unknown_token");
    bool removed;
    lock (gate) removed = d.Commands.Remove(id);
    return removed ? Json(new JsonObject { ["ok"] = true }) : Error(404, "unknown_command");
});

app.MapGet("/player-v2/device/update", (HttpRequest r, string? platform, string? version) =>
{
    if (Caller(r) is null) return Error(401, "unknown_token");
    var update = portal["update"]!.DeepClone().AsObject();
    update["platform"] = platform ?? (string?)update["platform"];
    return Json(new JsonObject { ["update"] = update, ["status"] = "ok", ["serverTime"] = NowMs() });
});

app.MapGet("/player-v2/device/announcements", (HttpRequest r) =>
    Caller(r) is null ? Error(401, "unknown_token") : Json(portal["announcements"]!.DeepClone()));

// Remote strings for one language; 304 when the sent ETag matches, 404 for a language with none.
app.MapGet("/player-v2/i18n/{lang}", (HttpRequest r, HttpResponse res, string lang) =>
{
    if (Caller(r) is null) return Error(401, "unknown_token");
    if (data["strings"]?[lang] is not JsonObject strings) return Error(404, "no_strings");
    var body = new JsonObject { ["lang"] = lang, ["version"] = (int)portal["i18n"]!["version"]!, ["strings"] = strings.DeepClone() };
    var etag = Etag(body.ToJsonString());
    res.Headers.ETag = etag;
    return r.Headers.IfNoneMatch.ToString() == etag ? Results.StatusCode(304) : Json(body);
});

// Test hooks: queue a command for a device, or change its status.
app.MapPost("/stub/devices/{deviceId:long}/commands/{command}", (long deviceId, string command) =>
{
    if (devices.Values.FirstOrDefault(x => x.Id == deviceId) is not { } d) return Error(404, "unknown_device");
    var id = Interlocked.Increment(ref nextCommandId);
    lock (gate) d.Commands[id] = command;
    return Json(new JsonObject { ["id"] = id, ["command"] = command });
});

app.MapPost("/stub/devices/{deviceId:long}/status/{status}", (long deviceId, string status) =>
{
    if (devices.Values.FirstOrDefault(x => x.Id == deviceId) is not { } d) return Error(404, "unknown_device");
    d.Status = status;
    return Json(new JsonObject { ["ok"] = true });
});

// ---------------------------------------------------------------- device-group sync

// A device offers its sealed group key under a lookup code; another device fetches it and joins.
app.MapPost("/player-v2/sync/pairing", async (HttpRequest r) =>
{
    if (Caller(r) is null) return Error(401, "unknown_token");
    var body = await JsonNode.ParseAsync(r.Body);
    var lookup = (string?)body?["lookup"];
    if (string.IsNullOrEmpty(lookup)) return Error(400, "lookup_required");
    var expiresAt = NowMs() + 10 * 60_000;
    pairings[lookup] = ((string?)body!["envelope"] ?? "", expiresAt);
    return Json(new JsonObject { ["expiresAt"] = expiresAt });
});

app.MapGet("/player-v2/sync/pairing/{lookup}", (HttpRequest r, string lookup) =>
{
    if (Caller(r) is null) return Error(401, "unknown_token");
    return pairings.TryGetValue(lookup, out var pairing) && pairing.ExpiresAt > NowMs()
        ? Json(new JsonObject { ["envelope"] = pairing.Envelope, ["expiresAt"] = pairing.ExpiresAt })
        : Error(404, "code_not_found");
});

app.MapPost("/player-v2/sync/join", async (HttpRequest r) =>
{
    if (Caller(r) is not { } d) return Error(401, "unknown_token");
    var body = await JsonNode.ParseAsync(r.Body);
    var groupId = (string?)body?["groupId"];
    if (string.IsNullOrEmpty(groupId)) return Error(400, "group_required");
    if ((string?)body!["lookup"] is { } lookup) pairings.TryRemove(lookup, out _);
    lock (gate) groups.GetOrAdd(groupId, _ => new SyncGroup()).Members.Add(d.Id);
    return Json(new JsonObject { ["groupId"] = groupId });
});

app.MapGet("/player-v2/sync/groups/{groupId}", (HttpRequest r, string groupId) =>
{
    if (Caller(r) is not { } d) return Error(401, "unknown_token");
    if (!groups.TryGetValue(groupId, out var g)) return Error(404, "unknown_group");
    var list = new JsonArray();
    lock (gate)
        foreach (var member in devices.Values.Where(x => g.Members.Contains(x.Id)))
            list.Add(new JsonObject
            {
                ["id"] = member.Id, ["model"] = member.Name, ["platform"] = "windows",
                ["lastSeen"] = member.LastSeen, ["self"] = member == d,
            });
    return Json(new JsonObject { ["groupId"] = groupId, ["devices"] = list });
});

app.MapDelete("/player-v2/sync/groups/{groupId}/devices/self", (HttpRequest r, string groupId) =>
{
    if (Caller(r) is not { } d) return Error(401, "unknown_token");
    lock (gate) if (groups.TryGetValue(groupId, out var g)) g.Members.Remove(d.Id);
    return Json(new JsonObject { ["ok"] = true });
});

// Push: stores each entry (the latest blob per id wins) stamped with a rising server time.
app.MapPut("/player-v2/sync/groups/{groupId}/entries", async (HttpRequest r, string groupId) =>
{
    if (Caller(r) is not { } d) return Error(401, "unknown_token");
    var body = await JsonNode.ParseAsync(r.Body);
    long stamp;
    lock (gate)
    {
        var g = groups.GetOrAdd(groupId, _ => new SyncGroup());
        g.Members.Add(d.Id);
        stamp = Math.Max(NowMs(), g.LastStamp + 1);
        foreach (var entry in body?["entries"]?.AsArray() ?? [])
        {
            if ((string?)entry?["id"] is not { } id) continue;
            g.Entries[id] = ((string?)entry["blob"] ?? "", stamp);
        }
        g.LastStamp = stamp;
    }
    return Json(new JsonObject { ["serverTime"] = stamp });
});

// Pull: entries stored after the cursor, oldest first, a page at a time.
app.MapGet("/player-v2/sync/groups/{groupId}/entries", (HttpRequest r, string groupId, long? since, int? limit) =>
{
    if (Caller(r) is null) return Error(401, "unknown_token");
    var page = new JsonArray();
    var more = false;
    lock (gate)
        if (groups.TryGetValue(groupId, out var g))
        {
            var newer = g.Entries.Where(e => e.Value.Stamp > (since ?? 0)).OrderBy(e => e.Value.Stamp).ToList();
            var take = Math.Clamp(limit ?? 500, 1, 500);
            more = newer.Count > take;
            foreach (var (id, (blob, stamp)) in newer.Take(take))
                page.Add(new JsonObject { ["id"] = id, ["blob"] = blob, ["serverTime"] = stamp });
        }
    return Json(new JsonObject { ["entries"] = page, ["serverTime"] = NowMs(), ["more"] = more });
});

// ---------------------------------------------------------------- Xtream Codes provider

var acct = data["account"]!.AsObject();
bool Valid(string? u, string? pw) => u == (string?)acct["username"] && pw == (string?)acct["password"];
JsonArray Filter(string key, string? categoryId) =>
    new(data[key]!.AsArray().Where(x => categoryId is null || (string?)x!["category_id"] == categoryId)
        .Select(x => { var o = x!.DeepClone().AsObject(); o.Remove("episodes"); return (JsonNode?)o; }).ToArray());
string B64(string? s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));

app.MapGet("/player_api.php", (HttpRequest r, string? username, string? password, string? action,
    string? category_id, long? vod_id, long? series_id, long? stream_id, int? limit) =>
{
    if (!Valid(username, password)) return Json(new JsonObject { ["user_info"] = new JsonObject { ["auth"] = 0 } });
    switch (action)
    {
        case null or "":
            var user = acct.DeepClone().AsObject();
            user["auth"] = 1;
            return Json(new JsonObject
            {
                ["user_info"] = user,
                ["server_info"] = new JsonObject
                {
                    ["url"] = r.Host.Host, ["port"] = (r.Host.Port ?? 80).ToString(), ["https_port"] = "443",
                    ["server_protocol"] = r.Scheme, ["rtmp_port"] = "0", ["timezone"] = (string?)data["server"]!["timezone"],
                    ["timestamp_now"] = NowS(), ["time_now"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                },
            });
        case "get_live_categories": return Json(data["live_categories"]!.DeepClone());
        case "get_vod_categories": return Json(data["vod_categories"]!.DeepClone());
        case "get_series_categories": return Json(data["series_categories"]!.DeepClone());
        case "get_live_streams": return Json(Filter("live_streams", category_id));
        case "get_vod_streams": return Json(Filter("vod_streams", category_id));
        case "get_series": return Json(Filter("series", category_id));
        case "get_vod_info":
            if (data["vod_streams"]!.AsArray().FirstOrDefault(x => (long)x!["stream_id"]! == vod_id) is not { } vod)
                return Json(new JsonArray());
            return Json(new JsonObject
            {
                ["info"] = new JsonObject
                {
                    ["name"] = (string?)vod["name"], ["movie_image"] = (string?)vod["stream_icon"], ["plot"] = (string?)vod["plot"],
                    ["cast"] = (string?)vod["cast"], ["genre"] = (string?)vod["genre"], ["releasedate"] = (string?)vod["releaseDate"],
                    ["rating"] = (string?)vod["rating"], ["duration_secs"] = (int?)vod["duration_secs"],
                },
                ["movie_data"] = new JsonObject
                {
                    ["stream_id"] = vod_id, ["name"] = (string?)vod["name"], ["added"] = (string?)vod["added"],
                    ["category_id"] = (string?)vod["category_id"], ["container_extension"] = (string?)vod["container_extension"],
                },
            });
        case "get_series_info":
            if (data["series"]!.AsArray().FirstOrDefault(x => (long)x!["series_id"]! == series_id) is not { } show)
                return Json(new JsonArray());
            var info = show.DeepClone().AsObject();
            var episodes = info["episodes"]!.DeepClone();
            info.Remove("episodes");
            var seasons = new JsonArray(episodes.AsObject().Select(s => (JsonNode?)new JsonObject
                { ["season_number"] = int.Parse(s.Key), ["name"] = "Season " + s.Key, ["episode_count"] = s.Value!.AsArray().Count }).ToArray());
            return Json(new JsonObject { ["seasons"] = seasons, ["info"] = info, ["episodes"] = episodes });
        case "get_short_epg":
            var now = NowS() / 60 * 60;
            var listings = new JsonArray();
            // Programme times are built from minute offsets in the data, counted from the current
            // minute, so the listings always surround the moment of the request; an Xtream Codes
            // server answers from the schedule it has stored instead.
            foreach (var (item, i) in (data["epg"]?[stream_id?.ToString() ?? ""]?.AsArray() ?? []).Select((x, i) => (x!, i)).Take(limit ?? int.MaxValue))
            {
                var channel = data["live_streams"]!.AsArray().First(x => (long)x!["stream_id"]! == stream_id)!;
                long start = now + (int)item["startMinutes"]! * 60, stop = start + (int)item["minutes"]! * 60;
                listings.Add(new JsonObject
                {
                    ["id"] = $"{stream_id}{i}", ["epg_id"] = "1", ["title"] = B64((string?)item["title"]),
                    ["lang"] = "en", ["description"] = B64((string?)item["description"]),
                    ["start"] = DateTimeOffset.FromUnixTimeSeconds(start).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["end"] = DateTimeOffset.FromUnixTimeSeconds(stop).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["start_timestamp"] = start.ToString(), ["stop_timestamp"] = stop.ToString(),
                    ["channel_id"] = (string?)channel["epg_channel_id"], ["has_archive"] = stop < NowS() && (int)channel["tv_archive"]! == 1 ? 1 : 0,
                });
            }
            return Json(new JsonObject { ["epg_listings"] = listings });
        default:
            return Json(new JsonArray());
    }
});

app.MapGet("/get.php", (HttpRequest r, string? username, string? password, string? output) =>
{
    if (!Valid(username, password)) return Results.StatusCode(401);
    string server = BaseUrl(r), ext = output ?? "ts";
    string Group(string key, string? id) =>
        (string?)data[key]!.AsArray().FirstOrDefault(c => (string?)c!["category_id"] == id)?["category_name"] ?? "";
    var m3u = new StringBuilder($"#EXTM3U url-tvg=\"{server}/xmltv.php?username={username}&password={password}\"\n");
    foreach (var c in data["live_streams"]!.AsArray())
        m3u.Append($"#EXTINF:-1 tvg-id=\"{c!["epg_channel_id"]}\" tvg-name=\"{c["name"]}\" tvg-logo=\"{c["stream_icon"]}\" tvg-chno=\"{c["num"]}\"")
           .Append((string?)c["stream_type"] == "radio_streams" ? " radio=\"true\"" : "")
           .Append($" group-title=\"{Group("live_categories", (string?)c["category_id"])}\",{c["name"]}\n")
           .Append($"{server}/live/{username}/{password}/{c["stream_id"]}.{ext}\n");
    foreach (var m in data["vod_streams"]!.AsArray())
        m3u.Append($"#EXTINF:-1 tvg-id=\"\" tvg-name=\"{m!["name"]}\" tvg-logo=\"{m["stream_icon"]}\"")
           .Append($" group-title=\"{Group("vod_categories", (string?)m["category_id"])}\",{m["name"]}\n")
           .Append($"{server}/movie/{username}/{password}/{m["stream_id"]}.{m["container_extension"]}\n");
    return Results.Text(m3u.ToString(), "audio/x-mpegurl", Encoding.UTF8);
});

// XMLTV guide for the same programmes as get_short_epg.
app.MapGet("/xmltv.php", (string? username, string? password) =>
{
    if (!Valid(username, password)) return Results.StatusCode(401);
    string T(long s) => DateTimeOffset.FromUnixTimeSeconds(s).UtcDateTime.ToString("yyyyMMddHHmmss") + " +0000";
    string X(string? s) => System.Security.SecurityElement.Escape(s ?? "");
    var now = NowS() / 60 * 60;
    var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<tv>\n");
    var guide = data["live_streams"]!.AsArray().Where(c => !string.IsNullOrEmpty((string?)c!["epg_channel_id"])).ToList();
    foreach (var c in guide)
        xml.Append($"<channel id=\"{X((string?)c!["epg_channel_id"])}\"><display-name>{X((string?)c["name"])}</display-name></channel>\n");
    foreach (var c in guide)
        foreach (var item in data["epg"]?[c!["stream_id"]!.ToString()]?.AsArray() ?? [])
        {
            long start = now + (int)item!["startMinutes"]! * 60, stop = start + (int)item["minutes"]! * 60;
            xml.Append($"<programme start=\"{T(start)}\" stop=\"{T(stop)}\" channel=\"{X((string?)c!["epg_channel_id"])}\">")
               .Append($"<title>{X((string?)item["title"])}</title><desc>{X((string?)item["description"])}</desc></programme>\n");
        }
    return Results.Text(xml.Append("</tv>\n").ToString(), "application/xml", Encoding.UTF8);
});

// Streams answer a few bytes of MPEG-TS sync packets; enough for a client to see that the URL works.
IResult Stream(string user, string pass, string file)
{
    if (!Valid(user, pass)) return Results.StatusCode(401);
    var bytes = new byte[188 * 8];
    for (var i = 0; i < bytes.Length; i += 188) bytes[i] = 0x47;
    var type = file.EndsWith(".ts") ? "video/mp2t" : file.EndsWith(".m3u8") ? "application/vnd.apple.mpegurl" : "video/mp4";
    return Results.Bytes(bytes, type);
}
app.MapGet("/live/{user}/{pass}/{file}", (string user, string pass, string file) => Stream(user, pass, file));
app.MapGet("/movie/{user}/{pass}/{file}", (string user, string pass, string file) => Stream(user, pass, file));
app.MapGet("/series/{user}/{pass}/{file}", (string user, string pass, string file) => Stream(user, pass, file));
// The minutes and start segments are matched by the route but never read, so a timeshift request
// gets the same bytes as a live one; an Xtream Codes server serves the archived programme from
// that start for that many minutes.
app.MapGet("/timeshift/{user}/{pass}/{minutes}/{start}/{file}", (string user, string pass, string file) => Stream(user, pass, file));

app.Run();

sealed class Device(long id, string installId, string token, string status, string name, string activationCode)
{
    public long Id { get; } = id;
    public string InstallId { get; } = installId;
    public string Token { get; } = token;
    public string Status { get; set; } = status;
    public string Name { get; } = name;
    public string ActivationCode { get; } = activationCode;
    public long? LastSeen { get; set; }
    public JsonNode? LastHeartbeat { get; set; }
    public SortedDictionary<long, string> Commands { get; } = new();
}

sealed class SyncGroup
{
    public HashSet<long> Members { get; } = new();
    public Dictionary<string, (string Blob, long Stamp)> Entries { get; } = new();
    public long LastStamp { get; set; }
}
