/*
 * Fetches an Xtream Codes account's sign-in, category and stream lists, movie and series details
 * and short guide over HTTP, and reads plain M3U playlists. Every player_api call goes through
 * Get. Get maps HTTP failures and unreadable JSON to a failed Outcome, and hands a per-call parse
 * function the parsed root, or null for an empty body. List builds on Get: it turns a top-level
 * array into items and checks for a refused login. Field values pass through Str, Long and Dbl, so
 * a number sent as text and text sent as a number read the same. The M3U methods stream the
 * response instead and do not use Get, and the class keeps no state besides the injected
 * HttpClient.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelnoFen.Core.Common;
using PelnoFen.Core.Data;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Epg;
using PelnoFen.Core.M3u;
using PelnoFen.Core.Net;

namespace PelnoFen.Core.Xtream;

/// <summary>Uspjela prijava: podaci o računu i serveru iz odgovora player_api.php.</summary>
public sealed record XtreamAuth(AccountInfo Account, ServerInfo Server);

/// <summary>Kategorija kako je šalje server (id, ime).</summary>
public sealed record XtreamCategory(string Id, string Name);

/// <summary>Sadržaj M3U liste: kanali, filmovi i grupe redom kojim se pojavljuju.</summary>
public sealed record M3uCatalog(IReadOnlyList<Channel> Channels, IReadOnlyList<Movie> Movies, IReadOnlyList<string> Groups);

/// <summary>
/// Klijent Xtream Codes API-ja (player_api.php) i M3U lista. Xtream vraća brojeve čas kao brojeve,
/// čas kao tekst, pa se polja čitaju popustljivo.
/// </summary>
public sealed class XtreamClient(HttpClient http)
{
    /// <summary>
    /// Log tag for every warning this class writes.
    /// </summary>
    const string Tag = "Xtream";

    /// <summary>Prijava; auth 0 ili HTTP 401/403 znači pogrešne podatke.</summary>
    public Task<Outcome<XtreamAuth>> AuthenticateAsync(XtreamAccount account, CancellationToken ct = default)
        => Get(XtreamUrls.Api(account), root =>
        {
            // A body without a user_info object, including an empty body that reached parse as
            // null, is reported as malformed rather than as a refusal.
            if (root?["user_info"] is not JsonObject u) return Outcome.Fail<XtreamAuth>(AppError.Malformed);
            // Only an explicit auth of 0 refuses; 0, "0" and 0.0 all read as 0 through Long, while
            // a missing auth reads as null and lets sign-in continue.
            if (Long(u["auth"]) == 0) return Outcome.Fail<XtreamAuth>(AppError.WrongCredentialsError);
            // Status is compared lower-cased, so "Expired" and "EXPIRED" both map to
            // AccountExpired; any other status, or none, passes.
            var status = Str(u["status"])?.ToLowerInvariant();
            if (status is "expired") return Outcome.Fail<XtreamAuth>(new AppError.AccountExpired());
            if (status is "disabled" or "banned") return Outcome.Fail<XtreamAuth>(new AppError.AccountDisabled());
            // server_info is optional; when it is missing, every ServerInfo field below falls back
            // to an empty string.
            var s = root["server_info"] as JsonObject;
            // Unix seconds become milliseconds: an exp_date of 1000 becomes 1000000, while 0 or
            // below gives null. created_at has no such check, so 0 stays 0. Username falls back to
            // the account's own, status keeps the server's casing, and format entries that are not
            // plain values are dropped.
            var info = new AccountInfo(
                Str(u["username"]) ?? account.Username,
                Str(u["status"]) ?? "",
                Long(u["exp_date"]) is { } exp and > 0 ? exp * 1000 : null,
                Long(u["is_trial"]) == 1,
                (int?)Long(u["active_cons"]),
                (int?)Long(u["max_connections"]),
                Long(u["created_at"]) is { } created ? created * 1000 : null,
                (u["allowed_output_formats"] as JsonArray)?.Select(Str).OfType<string>().ToList() ?? [],
                Str(u["message"]).NullIfBlank());
            // Every server field is kept as text; a port sent as a number becomes its digits
            // through Str.
            var server = new ServerInfo(
                Str(s?["url"]) ?? "", Str(s?["port"]) ?? "", Str(s?["https_port"]) ?? "",
                Str(s?["server_protocol"]) ?? "", Str(s?["timezone"]) ?? "", Str(s?["time_now"]) ?? "");
            return Outcome.Ok(new XtreamAuth(info, server));
        }, ct);

    /// <summary>
    /// Any section other than Movies and Series asks for live categories. Entries without
    /// category_id are dropped, and a missing name falls back to the id.
    /// </summary>
    public Task<Outcome<IReadOnlyList<XtreamCategory>>> CategoriesAsync(XtreamAccount account, CatalogSection section,
        CancellationToken ct = default)
        => List(account, section switch
        {
            CatalogSection.Movies => "get_vod_categories",
            CatalogSection.Series => "get_series_categories",
            _ => "get_live_categories",
        }, null, o => Str(o["category_id"]) is { } id ? new XtreamCategory(id, Str(o["category_name"]) ?? id) : null, ct);

    /// <summary>
    /// Channels are keyed by stream_id and dropped without one. A missing num gives 0. Radio is
    /// recognised only by the exact stream_type "radio_streams", and catch-up only by tv_archive
    /// equal to 1. A missing archive duration gives 0.
    /// </summary>
    public Task<Outcome<IReadOnlyList<Channel>>> LiveStreamsAsync(XtreamAccount account, CancellationToken ct = default)
        => List(account, "get_live_streams", null, o => Long(o["stream_id"]) is { } id
            ? new Channel(id, (int)(Long(o["num"]) ?? 0), Str(o["name"]) ?? "", Str(o["stream_icon"]).NullIfBlank(),
                Str(o["epg_channel_id"]).NullIfBlank(), Str(o["category_id"]),
                Str(o["stream_type"]) == "radio_streams", Long(o["tv_archive"]) == 1,
                (int)(Long(o["tv_archive_duration"]) ?? 0))
            : null, ct);

    /// <summary>
    /// added is Unix seconds scaled to milliseconds, and 0 when missing. The sixth Movie argument
    /// stays null here, while the M3U path puts the entry's own URL there.
    /// </summary>
    public Task<Outcome<IReadOnlyList<Movie>>> VodStreamsAsync(XtreamAccount account, CancellationToken ct = default)
        => List(account, "get_vod_streams", null, o => Long(o["stream_id"]) is { } id
            ? new Movie(id, Str(o["name"]) ?? "", Str(o["stream_icon"]).NullIfBlank(), Str(o["category_id"]),
                Str(o["container_extension"]).NullIfBlank(), null, (Long(o["added"]) ?? 0) * 1000,
                Dbl(o["rating"]), Str(o["year"]).NullIfBlank())
            : null, ct);

    /// <summary>
    /// Series are keyed by series_id. The release date is read from releaseDate first and from
    /// release_date second, so either spelling fills it. last_modified is scaled from seconds to
    /// milliseconds, and 0 when missing.
    /// </summary>
    public Task<Outcome<IReadOnlyList<Series>>> SeriesAsync(XtreamAccount account, CancellationToken ct = default)
        => List(account, "get_series", null, o => Long(o["series_id"]) is { } id
            ? new Series(id, Str(o["name"]) ?? "", Str(o["cover"]).NullIfBlank(), Str(o["plot"]).NullIfBlank(),
                Str(o["category_id"]), (Long(o["last_modified"]) ?? 0) * 1000,
                Backdrop(o["backdrop_path"]), Str(o["cast"]).NullIfBlank(), Str(o["director"]).NullIfBlank(),
                Str(o["genre"]).NullIfBlank(), (Str(o["releaseDate"]) ?? Str(o["release_date"])).NullIfBlank(),
                Dbl(o["rating"]), Str(o["youtube_trailer"]).NullIfBlank())
            : null, ct);

    /// <summary>Podaci filma iz get_vod_info; polja kojih nema ostaju prazna.</summary>
    public Task<Outcome<MovieDetails>> VodInfoAsync(XtreamAccount account, Movie movie, CancellationToken ct = default)
        => Get(XtreamUrls.Api(account, "get_vod_info", "&vod_id=" + movie.StreamId), root =>
        {
            // Without an info object the answer is malformed. The list's rating wins, and the info
            // rating only fills it when the list had none. The with expression makes a changed
            // copy instead of altering the caller's movie.
            if (root?["info"] is not JsonObject i) return Outcome.Fail<MovieDetails>(AppError.Malformed);
            return Outcome.Ok(new MovieDetails(movie with { Rating = movie.Rating ?? Dbl(i["rating"]) },
                Str(i["plot"]).NullIfBlank(), Str(i["cast"]).NullIfBlank(), Str(i["director"]).NullIfBlank(),
                Str(i["genre"]).NullIfBlank(), Str(i["releasedate"]).NullIfBlank(), (int?)Long(i["duration_secs"]),
                Str(i["country"]).NullIfBlank(), Str(i["youtube_trailer"]).NullIfBlank(), Backdrop(i["backdrop_path"])));
        }, ct);

    /// <summary>Sezone i epizode serije, redom sezona i brojeva epizoda.</summary>
    public Task<Outcome<SeriesDetails>> SeriesInfoAsync(XtreamAccount account, Series series,
        CancellationToken ct = default)
        => Get(XtreamUrls.Api(account, "get_series_info", "&series_id=" + series.SeriesId), root =>
        {
            // All episodes are collected flat first and grouped by season afterwards, so both
            // input shapes end up in the same structure.
            var episodes = new List<Episode>();
            // "episodes" je objekt {"1": [...], "2": [...]}, a neki serveri šalju niz nizova.
            IEnumerable<(string?, JsonNode?)> seasons = root?["episodes"] switch
            {
                JsonObject o => o.Select(kv => (kv.Key, kv.Value)),
                JsonArray a => a.Select(n => ((string?)null, n)),
                _ => [],
            };
            foreach (var (key, list) in seasons)
            {
                // A season whose value is not an array is skipped instead of failing the whole
                // answer.
                if (list is not JsonArray items) continue;
                foreach (var e in items.OfType<JsonObject>())
                {
                    // Episodes without a readable id are dropped.
                    if (Long(e["id"]) is not { } id) continue;
                    // The episode's own season field wins; otherwise the object key is parsed.
                    // Example: {"2": [{"id": 5}]} gives season 2. In the array form the key is
                    // null, so such episodes fall into season 0.
                    var season = Long(e["season"]) ?? (long.TryParse(key, out var k) ? k : 0);
                    var info = e["info"] as JsonObject;
                    // A missing episode_num gives 0; the date comes from releasedate, then from
                    // air_date.
                    episodes.Add(new Episode(id, (int)season, (int)(Long(e["episode_num"]) ?? 0),
                        Str(e["title"]) ?? "", Str(e["container_extension"]).NullIfBlank(),
                        Str(info?["movie_image"]).NullIfBlank(), Str(info?["plot"]).NullIfBlank(),
                        (int?)Long(info?["duration_secs"]), (Str(info?["releasedate"]) ?? Str(info?["air_date"])).NullIfBlank()));
                }
            }
            // Seasons are grouped in ascending order, and each season's episodes are sorted by
            // episode number. The sort is stable, so two episodes with the same number keep their
            // input order.
            var bySeason = episodes.GroupBy(e => e.Season).OrderBy(g => g.Key)
                .ToDictionary(g => g.Key, g => (IReadOnlyList<Episode>)g.OrderBy(e => e.EpisodeNum).ToList());
            // Season names come from the optional seasons array. Entries without season_number are
            // skipped, and for duplicate numbers the first name wins. Without the array the map is
            // empty.
            var names = (root?["seasons"] as JsonArray)?.OfType<JsonObject>()
                .Where(o => Long(o["season_number"]) is not null)
                .GroupBy(o => (int)Long(o["season_number"])!.Value)
                .ToDictionary(g => g.Key, g => Str(g.First()["name"]).NullIfBlank()) ?? [];
            // Only seasons that have episodes are listed, so a named season with no episodes is
            // left out. A season without a name gets null.
            return Outcome.Ok(new SeriesDetails(series,
                bySeason.Keys.Select(n => new Season(n, names.GetValueOrDefault(n))).ToList(), bySeason));
        }, ct);

    /// <summary>Kratki program kanala; naslov i opis dolaze u base64.</summary>
    public Task<Outcome<IReadOnlyList<EpgProgram>>> ShortEpgAsync(XtreamAccount account, Channel channel,
        CancellationToken ct = default)
        => Get(XtreamUrls.Api(account, "get_short_epg", "&stream_id=" + channel.StreamId), root =>
        {
            // Listings missing either timestamp are dropped. Both timestamps go from seconds to
            // milliseconds, keyed by the channel's EpgKey. Title and description are
            // base64-decoded, and a missing title gives an empty string. Archive is set only by
            // has_archive equal to 1, and no epg_listings array gives an empty list.
            var list = (root?["epg_listings"] as JsonArray)?.OfType<JsonObject>()
                .Select(o => (Start: Long(o["start_timestamp"]), Stop: Long(o["stop_timestamp"]), o))
                .Where(x => x.Start is not null && x.Stop is not null)
                .Select(x => new EpgProgram(channel.EpgKey, x.Start!.Value * 1000, x.Stop!.Value * 1000,
                    FromBase64(Str(x.o["title"])) ?? "", FromBase64(Str(x.o["description"])).NullIfBlank(),
                    Long(x.o["has_archive"]) == 1))
                .ToList() ?? [];
            return Outcome.Ok<IReadOnlyList<EpgProgram>>(list);
        }, ct);

    /// <summary>Provjera da je adresa doista M3U lista: čita se samo početak.</summary>
    public async Task<Outcome<M3uParser.Header>> ProbeM3uAsync(string url, CancellationToken ct = default)
    {
        try
        {
            // Only the headers are awaited, so the body is read just as far as ReadHeader consumes
            // it and then dropped when the reader and response are disposed.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // A failed status returns before any body is read; unlike Get, 401 and 403 get no
            // credentials error here.
            if (!response.IsSuccessStatusCode)
                return Outcome.Fail<M3uParser.Header>(NetErrors.HttpStatusError((int)response.StatusCode));
            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false));
            // A null header means the start of the body does not read as an M3U list.
            return M3uParser.ReadHeader(reader) is { } header
                ? Outcome.Ok(header)
                : Outcome.Fail<M3uParser.Header>(AppError.Malformed);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // Network, I/O and timeout failures become a failed outcome, while a cancellation the
            // caller asked for is not caught and propagates.
            AppLog.W(Tag, "", ex);
            return Outcome.Fail<M3uParser.Header>(NetErrors.ToAppError(ex));
        }
    }

    /// <summary>
    /// Cijela M3U lista: unosi s VOD adresom postaju filmovi, ostali kanali; grupa je id kategorije.
    /// </summary>
    public async Task<Outcome<M3uCatalog>> PlaylistAsync(string url, CancellationToken ct = default)
    {
        try
        {
            // The body is streamed into the parser entry by entry instead of being loaded whole.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return Outcome.Fail<M3uCatalog>(NetErrors.HttpStatusError((int)response.StatusCode));
            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false));
            var channels = new List<Channel>();
            var movies = new List<Movie>();
            var groups = new List<string>();
            // The first callback gets a no-op; each playlist entry arrives at the second.
            await M3uParser.ParseAsync(reader, _ => Task.CompletedTask, e =>
            {
                // Each group is kept once, in order of first appearance.
                if (e.Group is { } g && !groups.Contains(g)) groups.Add(g);
                var id = M3uParser.IdOf(e.Url);
                // A channel without a number gets its position among channels so far, so the third
                // channel lacking one gets 3. M3U channels carry no catch-up: archive false,
                // duration 0.
                if (M3uParser.KindOf(e) == M3uParser.Kind.Movie)
                    movies.Add(new Movie(id, e.Name, e.Logo, e.Group, null, e.Url));
                else
                    channels.Add(new Channel(id, e.Number ?? channels.Count + 1, e.Name, e.Logo, e.EpgId, e.Group,
                        e.IsRadio, false, 0, e.Url));
                return Task.CompletedTask;
            }, ct).ConfigureAwait(false);
            // Channels and movies are returned in playlist order.
            return Outcome.Ok(new M3uCatalog(channels, movies, groups));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // Same error mapping as the probe: the caller's own cancellation still propagates.
            AppLog.W(Tag, "", ex);
            return Outcome.Fail<M3uCatalog>(NetErrors.ToAppError(ex));
        }
    }

    /// <summary>
    /// A refused login reported in the body becomes wrong credentials; otherwise each object of a
    /// top-level array is mapped, and entries the map returns null for are dropped. Any other root,
    /// such as a different object or an empty body, yields an empty list rather than an error.
    /// </summary>
    Task<Outcome<IReadOnlyList<T>>> List<T>(XtreamAccount account, string action, string? extra,
        Func<JsonObject, T?> map, CancellationToken ct) where T : class
        => Get(XtreamUrls.Api(account, action, extra), root =>
            // A refused login answers any action with {"user_info": {"auth": 0}} instead of a list.
            root is JsonObject o && o["user_info"] is JsonObject u && Long(u["auth"]) == 0
                ? Outcome.Fail<IReadOnlyList<T>>(AppError.WrongCredentialsError)
                : Outcome.Ok<IReadOnlyList<T>>((root as JsonArray)?.OfType<JsonObject>().Select(map).OfType<T>().ToList() ?? []), ct);

    /// <summary>
    /// 401 and 403 are checked before the general status, so they map to wrong credentials rather
    /// than an HTTP error. An empty or whitespace body reaches parse as null instead of making
    /// JsonNode.Parse throw. A JsonException, whether from the body or from parse, becomes
    /// Malformed.
    /// </summary>
    async Task<Outcome<T>> Get<T>(string url, Func<JsonNode?, Outcome<T>> parse, CancellationToken ct)
    {
        try
        {
            using var response = await http.GetAsync(url, ct).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return Outcome.Fail<T>(AppError.WrongCredentialsError);
            if (!response.IsSuccessStatusCode)
                return Outcome.Fail<T>(NetErrors.HttpStatusError((int)response.StatusCode));
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return parse(string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text));
        }
        catch (JsonException ex)
        {
            AppLog.W(Tag, "", ex);
            return Outcome.Fail<T>(AppError.Malformed);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // An HttpClient timeout surfaces as OperationCanceledException while the caller's
            // token is not cancelled, so it is turned into an error here; the caller's own
            // cancellation propagates.
            AppLog.W(Tag, "", ex);
            return Outcome.Fail<T>(NetErrors.ToAppError(ex));
        }
    }

    /// <summary>
    /// Strings come back unchanged, and any other JSON value comes back as its JSON text, so 42
    /// gives "42" and true gives "true". Objects, arrays and null give null.
    /// </summary>
    static string? Str(JsonNode? n) => n is JsonValue v
        ? v.TryGetValue<string>(out var s) ? s : v.ToJsonString()
        : null;

    /// <summary>
    /// Truncates toward zero: 12.9 and "12.9" both give 12.
    /// </summary>
    static long? Long(JsonNode? n) => Dbl(n) is { } d ? (long)d : null;

    /// <summary>
    /// Parsing uses the invariant culture, so "4.5" reads as 4.5 under any system locale; text that
    /// is not a number gives null.
    /// </summary>
    static double? Dbl(JsonNode? n) => Str(n) is { } s
        && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>"backdrop_path" je niz adresa ili jedna adresa; uzima se prva.</summary>
    static string? Backdrop(JsonNode? n) => (n is JsonArray a ? Str(a.FirstOrDefault()) : Str(n)).NullIfBlank();

    /// <summary>
    /// Returns null for null and the decoded UTF-8 text for valid base64. Input that is not base64
    /// comes back unchanged, so a server sending plain text still shows its title.
    /// </summary>
    static string? FromBase64(string? s)
    {
        if (s is null) return null;
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
        catch (FormatException) { return s; }
    }
}
