/*
 * Serves a channel's programme from the epg table and, when nothing stored covers the asked
 * window, fetches the Xtream short EPG for the current account and stores it first. The full
 * guide (XMLTV, from the account's own guide address, else the portal's URL, else the provider's
 * xmltv.php) is imported when it is older than 12 hours, unless the user turned it off.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using PelnoFen.Core.Catalog;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Net;
using PelnoFen.Core.Settings;
using PelnoFen.Core.Xtream;

namespace PelnoFen.Core.Epg;

public sealed class EpgRepository(EpgDao dao, XtreamClient xtream, CurrentAccount current,
    HttpClient? http = null, UserPreferences? prefs = null)
{
    const long StaleMs = 43_200_000L;
    const long KeepMs = 7 * 86_400_000L;
    readonly MutableState<bool> _importing = new(false);

    /// <summary>True while the full guide is being imported.</summary>
    public IState<bool> Importing => _importing;

    /// <summary>Programmes of the channel overlapping [from, to) (Unix ms).</summary>
    public async Task<Outcome<IReadOnlyList<EpgProgram>>> Programs(Channel channel, long from, long to, CancellationToken ct = default)
    {
        var stored = await dao.Programs(channel.EpgKey, from, to, ct).ConfigureAwait(false);
        if (stored.Count > 0 || current.Value is not { IsM3u: false } account) return Outcome.Ok<IReadOnlyList<EpgProgram>>(stored);
        var fetched = await xtream.ShortEpgAsync(account, channel, ct).ConfigureAwait(false);
        if (fetched is not Outcome<IReadOnlyList<EpgProgram>>.Success ok) return fetched;
        if (ok.Value.Count > 0) await dao.Insert(ok.Value).ConfigureAwait(false);
        return Outcome.Ok<IReadOnlyList<EpgProgram>>(await dao.Programs(channel.EpgKey, from, to, ct).ConfigureAwait(false));
    }

    /// <summary>The programme on air at <paramref name="now"/> and the ones after it, within six hours.</summary>
    public async Task<IReadOnlyList<EpgProgram>> NowNext(Channel channel, long? now = null, CancellationToken ct = default)
    {
        var at = now ?? Clock.Now;
        return (await Programs(channel, at, at + 6 * 3_600_000L, ct).ConfigureAwait(false)).ValueOrDefault ?? [];
    }

    /// <summary>Drops programmes that ended more than a week ago.</summary>
    public Task Cleanup() => dao.DeleteEndedBefore(Clock.Now - KeepMs);

    /// <summary>Imports the full guide when it is older than 12 hours; null when there is nothing to import.</summary>
    public Task<Outcome<int>>? ImportXmltvIfStale(string? url)
    {
        if (prefs?.Current.EpgUseXmltv == false || current.Value is not { } account) return null;
        return ImportIfStale();

        async Task<Outcome<int>> ImportIfStale() =>
            Clock.Now - (await dao.ImportedAt(account.CatalogKey).ConfigureAwait(false) ?? 0) < StaleMs
                ? Outcome.Ok(0)
                : await ImportXmltvNow(url).ConfigureAwait(false);
    }

    /// <summary>Downloads and stores the full guide now; the result is the number of programmes stored.</summary>
    public async Task<Outcome<int>> ImportXmltvNow(string? url, CancellationToken ct = default)
    {
        if (current.Value is not { } account) return Outcome.Fail<int>(AppError.WrongCredentialsError);
        var source = account.EpgUrl ?? url ?? (account.IsM3u ? null : XtreamUrls.Xmltv(account));
        if (source is null || http is null) return Outcome.Fail<int>(AppError.ServerUnavailableError);
        _importing.Value = true;
        try
        {
            using var response = await http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return Outcome.Fail<int>(NetErrors.HttpStatusError((int)response.StatusCode));
            var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            var gzip = source.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
                || response.Content.Headers.ContentType?.MediaType?.Contains("gzip") == true;
            var programs = Parse(gzip ? new GZipStream(stream, CompressionMode.Decompress) : stream);
            await dao.Insert(programs).ConfigureAwait(false);
            await dao.SetImportedAt(account.CatalogKey, Clock.Now, programs.Count).ConfigureAwait(false);
            return Outcome.Ok(programs.Count);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or XmlException or InvalidDataException
            || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            AppLog.W("Epg", "", ex);
            return Outcome.Fail<int>(ex is XmlException or InvalidDataException ? AppError.Malformed : NetErrors.ToAppError(ex));
        }
        finally { _importing.Value = false; }
    }

    /// <summary>Reads the &lt;programme&gt; elements of an XMLTV document, keyed like Channel.EpgKey.</summary>
    public static List<EpgProgram> Parse(Stream xml)
    {
        var list = new List<EpgProgram>();
        using var reader = XmlReader.Create(xml, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });
        while (reader.ReadToFollowing("programme"))
        {
            var channel = reader.GetAttribute("channel");
            var start = Time(reader.GetAttribute("start"));
            var stop = Time(reader.GetAttribute("stop"));
            string? title = null, desc = null;
            using (var item = reader.ReadSubtree())
            {
                item.Read();
                while (!item.EOF)
                {
                    if (item.NodeType != XmlNodeType.Element || item.Name is not ("title" or "desc")) { item.Read(); continue; }
                    var isTitle = item.Name == "title";
                    var text = item.ReadElementContentAsString();
                    if (isTitle) title ??= text; else desc ??= text;
                }
            }
            if (string.IsNullOrWhiteSpace(channel) || start is null || stop is null) continue;
            list.Add(new EpgProgram(channel.ToLowerInvariant(), start.Value, stop.Value, title ?? "", desc.NullIfBlank(), false));
        }
        return list;
    }

    /// <summary>XMLTV time: "yyyyMMddHHmmss +HHMM" (the offset may be missing: UTC).</summary>
    static long? Time(string? value)
    {
        if (value is null || value.Length < 14 || !DateTime.TryParseExact(value[..14], "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc))
            return null;
        var rest = value[14..].Trim();
        var offset = rest.Length == 5 && int.TryParse(rest[1..3], out var h) && int.TryParse(rest[3..], out var m)
            ? (rest[0] == '-' ? -1 : 1) * (h * 60 + m) : 0;
        return new DateTimeOffset(utc).ToUnixTimeMilliseconds() - offset * 60_000L;
    }

    public Task Clear() => dao.Clear();
}
