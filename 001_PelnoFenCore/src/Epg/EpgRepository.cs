/*
 * Serves a channel's programme from the epg table and, when nothing stored covers the asked
 * window, fetches the Xtream short EPG for the current account and stores it first.
 */
using PelnoFen.Core.Catalog;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Xtream;

namespace PelnoFen.Core.Epg;

public sealed class EpgRepository(EpgDao dao, XtreamClient xtream, CurrentAccount current)
{
    /// <summary>Programmes of the channel overlapping [from, to) (Unix ms).</summary>
    public async Task<IReadOnlyList<EpgProgram>> Programs(Channel channel, long from, long to, CancellationToken ct = default)
    {
        var stored = await dao.Programs(channel.EpgKey, from, to, ct).ConfigureAwait(false);
        if (stored.Count > 0 || current.Value is not { IsM3u: false } account) return stored;
        var fetched = await xtream.ShortEpgAsync(account, channel, ct).ConfigureAwait(false);
        if (fetched is not Outcome<IReadOnlyList<EpgProgram>>.Success { Value.Count: > 0 } ok) return stored;
        await dao.Insert(ok.Value).ConfigureAwait(false);
        return await dao.Programs(channel.EpgKey, from, to, ct).ConfigureAwait(false);
    }

    public Task Clear() => dao.Clear();
}
