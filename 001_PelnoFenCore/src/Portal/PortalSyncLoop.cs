/*
 * Runs a cancellable loop while the app is in the foreground that sends presence heartbeats and
 * refreshes portal config when it is due. OnForeground replaces any running loop with one linked
 * to AppScope's token, and OnBackground cancels it and sends a "background" state. Every heartbeat
 * goes through Send, which shares the last sent state under _gate.
 */
using PelnoFen.Core.Common;

namespace PelnoFen.Core.Portal;

/// <summary>
/// 前台期间与门户保持同步的循环。
/// <para>
/// 按配置的间隔心跳，告诉门户我们在线以及是否在播；按配置的间隔重新拉取门户配置；
/// 每次心跳后调用一次鉴权重试回调。
/// </para>
/// </summary>
public sealed class PortalSyncLoop
{
    private PortalConfigRepository _portal;
    private NowPlaying _nowPlaying;
    private readonly Lock _gate = new();
    private CancellationTokenSource? _job;
    /// <summary>
    /// Holds the last state sent and its tick time in milliseconds; it is null until the first
    /// send.
    /// </summary>
    private (string State, long AtMs)? _lastSent;

    /// <param name="retryAuthIfNeeded">
    /// 每心跳一次后调用，用于在需要时重试鉴权。
    /// </param>
    public PortalSyncLoop(PortalConfigRepository portal, NowPlaying nowPlaying,
                          Func<Task> retryAuthIfNeeded)
    {
        _portal = portal; _nowPlaying = nowPlaying; _retryAuth = retryAuthIfNeeded;
    }
    private Func<Task> _retryAuth;

    /// <summary>
    /// 判断一次心跳要不要真的发出去。状态变了就放行；
    /// 同一状态下 <c>minGapMs</c> 毫秒内不重发。
    /// </summary>
    public static bool ShouldSendHeartbeat(string? lastState, long? lastAtMs, string state,
                                           long nowMs, long minGapMs = 30_000)
        => lastState != state || lastAtMs is null || nowMs - lastAtMs >= minGapMs;

    /// <summary>进入前台：配置过旧时先同步并补一次心跳，再按配置间隔心跳、拉配置直到切后台。</summary>
    public void OnForeground()
    {
        CancellationToken ct;
        lock (_gate)
        {
            _job?.Cancel();
            _job?.Dispose();
            _job = CancellationTokenSource.CreateLinkedTokenSource(AppScope.Token);
            // The local copy keeps this loop bound to its own token even after a later call
            // replaces _job.
            ct = _job.Token;
        }
        AppScope.Launch(async _ =>
        {
            try
            {
                await _portal.SyncIfOlderThan(60, ct).ConfigureAwait(false);
                // This heartbeat is unforced, so it is skipped if the same state went out in the
                // last 30 seconds.
                await Heartbeat(false, ct).ConfigureAwait(false);
                while (!ct.IsCancellationRequested)
                {
                    // If there is no config, a default Refresh is used instead.
                    var refresh = _portal.Config.Value?.Refresh ?? new Refresh();
                    // A HeartbeatSeconds of 10 waits 60 seconds, and 7200 waits 3600.
                    await Task.Delay(TimeSpan.FromSeconds(
                        Math.Clamp(refresh.HeartbeatSeconds, 60, 3600)), ct).ConfigureAwait(false);
                    await Heartbeat(true, ct).ConfigureAwait(false);
                    await _retryAuth().ConfigureAwait(false);
                    // A null age counts as overdue, so the sync runs.
                    if ((_portal.SecondsSinceLastSync() ?? long.MaxValue)
                        >= Math.Clamp(refresh.ConfigSeconds, 60, 86400))
                        await _portal.Sync(ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        }, tag: "PortalLoop");
    }

    /// <summary>切回后台：停轮询并发一次 background 心跳。</summary>
    public Task OnBackground()
    {
        lock (_gate) { _job?.Cancel(); _job?.Dispose(); _job = null; }
        // CancellationToken.None keeps the cancel just above from stopping this final heartbeat.
        return AppScope.Launch(_ => Send("background", false, CancellationToken.None), tag: "PortalLoop");
    }

    /// <summary>在播时发 playing，否则 foreground。</summary>
    private Task Heartbeat(bool force, CancellationToken ct)
    {
        var state = _nowPlaying.Title.Value is not null ? "playing" : "foreground";
        return Send(state, force, ct);
    }

    private async Task Send(string state, bool force, CancellationToken ct)
    {
        long now = Environment.TickCount64;
        (string State, long AtMs)? last;
        lock (_gate) last = _lastSent;
        // If "playing" was sent at 10_000 and it is now 25_000, the gap of 15_000 is under 30_000,
        // so the send is dropped. At 40_000 it goes out, and a different state goes out at once.
        if (!force && !ShouldSendHeartbeat(last?.State, last?.AtMs, state, now)) return;
        lock (_gate) _lastSent = (state, now);
        await _portal.Heartbeat(state, ct: ct).ConfigureAwait(false);
    }
}
