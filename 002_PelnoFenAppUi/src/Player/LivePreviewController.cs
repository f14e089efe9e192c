/*
 * Plays a live channel preview in the shared PlaybackEngine while the preview is visible and
 * enabled. Start resolves the channel's stream sources and prepares the first one. Errors advance
 * through the sources, and a one-second health timer can switch to software decoding, reconnect or
 * jump to HLS. HandOffForFullScreen and Adopt move the running stream, source position and health
 * counters between the preview and full screen without restarting it. Every state change goes
 * through Set, which raises StateChanged and refreshes the player host's preview visibility.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Playback;
using PelnoFen.Core.Settings;

namespace PelnoFen.App.Ui.Player;

/// <summary>
/// Showing becomes true once a frame has rendered. Failed becomes true only after the last source
/// has failed.
/// </summary>
public sealed record LivePreviewState(
    Channel? Channel = null,
    bool Showing = false,
    bool Failed = false)
{
    public long? ChannelId => Channel?.StreamId;
}

public sealed class LivePreviewController : IEngineClient
{
    private const string Tag = "Live";
    /// <summary>
    /// Wait before the single retry of the same source after an HTTP 401 or 403.
    /// </summary>
    private const int BusyRetryMs = 2000;

    private readonly AppServices _s;
    private readonly PlaybackEngine _engine;
    private readonly MutableState<LivePreviewState> _state = new(new LivePreviewState());
    private readonly UiJob _startJob = new(Tag);
    private readonly UiJob _retryJob = new(Tag);
    private readonly DispatcherQueueTimer _healthTimer;

    /// <summary>
    /// _sourceIndex indexes _sources. An index equal to the count means nothing is left to play,
    /// and Prepare, HandOffForFullScreen and CheckHealth all check for it.
    /// </summary>
    private IReadOnlyList<StreamSource> _sources = [];
    private int _sourceIndex;
    private bool _software;
    /// <summary>
    /// Allows one 401/403 retry per Start or Adopt. It is cleared in both.
    /// </summary>
    private bool _busyRetried;
    private LiveStreamHealth _health = new();
    /// <summary>
    /// Stops timer ticks from overlapping while CheckHealth awaits engine stats.
    /// </summary>
    private bool _healthBusy;
    private bool _visible;

    public LivePreviewController(AppServices services, PlaybackEngine engine)
    {
        _s = services;
        _engine = engine;
        // The timer is bound to the constructing thread's dispatcher queue, so the controller must
        // be created on a UI thread.
        _healthTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _healthTimer.Interval = TimeSpan.FromMilliseconds(1000);
        _healthTimer.Tick += (_, _) => CheckHealth();
    }

    public IState<LivePreviewState> State => _state;
    public event Action? StateChanged;

    public bool Enabled
    {
        get
        {
            var prefs = _s.Prefs.Current;
            // A configured external program for live playback turns the preview off even when the
            // preference is on.
            return prefs.LivePreview && PlayerChoice.ExternalProgram(prefs.PlayerFor(PlaybackKind.Live)) == null;
        }
    }

    public bool IsActive => _visible && Enabled;

    private void Set(LivePreviewState state)
    {
        _state.Value = state;
        StateChanged?.Invoke();
        PlayerHost.Current?.UpdatePreviewVisibility();
    }

    public void SetVisible(bool visible)
    {
        _visible = visible;
        // Hiding the preview, or finding it disabled, releases the engine and clears the state.
        if (!IsActive) Stop();
    }

    public ChannelClick OnChannelClick(Channel channel)
    {
        if (!IsActive) return ChannelClick.FullScreen;

        var current = _state.Value;
        // A second click on the channel already previewing opens full screen, whether it is
        // playing or has failed. A click on a different channel restarts the preview.
        if (current.ChannelId == channel.StreamId && (_engine.IsOwnedBy(this) || current.Failed))
            return ChannelClick.FullScreen;

        _startJob.Launch(ct => Start(channel, ct));
        return ChannelClick.Preview;
    }

    public LiveHandoff? HandOffForFullScreen(Channel channel)
    {
        _startJob.Cancel();
        _retryJob.Cancel();

        var current = _state.Value;
        // Nothing is handed over unless this preview owns the engine for that same channel with a
        // live source. Returning null after Stop lets full screen start on its own.
        if (!_engine.IsOwnedBy(this) || current.ChannelId != channel.StreamId || current.Failed || _sourceIndex >= _sources.Count)
        {
            Stop();
            return null;
        }

        // Detaching without stopping keeps the stream playing for full screen. The health object
        // goes with the handoff and is replaced, so the two never share counters.
        _engine.Detach(this);
        _healthTimer.Stop();

        var handoff = new LiveHandoff(channel, _sources, _sourceIndex, _health, _software);
        _health = new LiveStreamHealth();
        return handoff;
    }

    public void Adopt(LiveHandoff handoff)
    {
        _startJob.Cancel();
        _retryJob.Cancel();

        _engine.Attach(this);
        _sources = handoff.Sources;
        _sourceIndex = handoff.SourceIndex;
        _software = handoff.Software;
        _busyRetried = false;
        _health = handoff.Health;
        // resetCounters is false so the counters carried back from full screen survive.
        _health.OnSourceStarted(Environment.TickCount64, resetCounters: false);

        Set(new LivePreviewState(handoff.Channel, Showing: _engine.State == EngineState.Ready));
        _engine.SetResize(ResizeMode.Fit,
            _engine.View.Width, _engine.View.Height);
        // An idle engine needs the current source loaded. Otherwise playback just resumes.
        if (_engine.State == EngineState.Idle) Prepare();
        else _engine.SetPlayWhenReady(true);
        _healthTimer.Start();
    }

    private async Task Start(Channel channel, CancellationToken ct)
    {
        if (_s.Current.Value is not { } account) return;

        _software = PlayerController.SoftwareFor(_s, channel);
        // Starting a preview stops radio playback.
        RadioController.Current?.Stop();
        _retryJob.Cancel();
        _busyRetried = false;
        _sources = StreamResolver.Sources(
            new PlaybackItem.Live(channel, channel.CategoryId), account, PlayerController.LiveFormatFor(_s, channel),
            _s.Current.ServerTimeZone);
        _sourceIndex = 0;
        _health = new LiveStreamHealth();
        _health.Reset(Environment.TickCount64);

        _engine.Attach(this);
        Set(new LivePreviewState(channel, Showing: false));
        Prepare();
        _healthTimer.Start();
        await Task.CompletedTask;
    }

    private void Prepare()
    {
        if (_sourceIndex < 0 || _sourceIndex >= _sources.Count) return;

        var source = _sources[_sourceIndex];
        _health.OnSourceStarted(Environment.TickCount64, resetCounters: true);
        _engine.Prepare(new EngineSource(source, StartMs: 0L, Software: _software, Live: true));
    }

    public void OnEngineState(EngineState state, bool isPlaying) { }

    public void OnFirstFrame()
    {
        var s = _state.Value;
        // Reached from the engine and from CheckHealth whenever Rendered > 0. The state changes
        // only on the first call.
        if (s is not null && s.Channel is not null && !s.Showing)
            Set(s with { Showing = true, Failed = false });
    }

    public void OnEngineError(EngineFailure failure)
    {
        AppLog.D(Tag, $"Pregled kanala: {failure}");
        // Example: a 403 on source 0 retries source 0 after 2000 ms. A second 403 moves on to
        // source 1.
        if (failure.HttpStatus is 401 or 403 && !_busyRetried)
        {
            _busyRetried = true;
            _retryJob.Launch(async ct =>
            {
                await Task.Delay(BusyRetryMs, ct);
                Prepare();
            });
            return;
        }

        // With 3 sources, a failure at index 2 stops the engine and marks the preview Failed.
        if (_sourceIndex + 1 < _sources.Count) { _sourceIndex++; Prepare(); return; }
        _engine.Stop();
        Set(_state.Value with { Showing = false, Failed = true });
    }

    private async void CheckHealth()
    {
        if (_healthBusy || !_engine.IsOwnedBy(this) || _state.Value.Failed || _sourceIndex >= _sources.Count)
            return;

        _healthBusy = true;
        EngineStats? s;
        try
        {
            s = await _engine.Stats();
        }
        catch (Exception) { return; }
        finally { _healthBusy = false; }

        // Drops stats from an earlier source session, or stats that arrive after the engine was
        // handed away during the await.
        if (s is not { } stats || stats.Session != _engine.SourceSession || !_engine.IsOwnedBy(this))
            return;
        if (stats.Rendered > 0) OnFirstFrame();

        var source = _sources[_sourceIndex];
        var hlsIndex = PlayerController.IndexOfHls(_sources);
        // Playback is expected only when play-when-ready is set and the engine is buffering or
        // ready.
        var expects = _engine.PlayWhenReady && _engine.State is EngineState.Buffering or EngineState.Ready;
        var action = _health.OnSample(
            Environment.TickCount64, expects, _engine.IsPlaying,
            stats.Rendered, stats.Dropped,
            canFallBackToHls: !source.IsHls && hlsIndex >= 0,
            stats.InputBytes,
            decoded: stats.DecodedVideo, hardware: !_software);
        switch (action)
        {
            case LiveStreamHealth.Action.SwitchToSoftware:
                var videoInfo = _engine.VideoInfo();
                _software = true;
                // The software choice is remembered per channel, so later starts of that channel
                // begin in software mode.
                if (_state.Value.Channel is { } c) PlayerController.RememberSoftware(_s, c.StreamId);
                Prepare();
                PlayerController.LogVideoStall(videoInfo, Tag, stats, "pregled prelazi na softversko dekodiranje");
                break;
            case LiveStreamHealth.Action.Reconnect:
                AppLog.W(Tag, "Pregled: slika stoji — ponovno spajanje");
                Prepare();
                break;
            case LiveStreamHealth.Action.SwitchToHls:
                AppLog.W(Tag, "Pregled: slika ponovo stala — prelazak na HLS");
                // Jumps straight to the HLS source and skips any sources between.
                _sourceIndex = hlsIndex;
                Prepare();
                break;
        }
    }

    public void Stop()
    {
        _startJob.Cancel();
        _retryJob.Cancel();
        _healthTimer.Stop();
        // The engine is stopped only if this preview owns it, so a full-screen player that took it
        // over keeps playing.
        if (_engine.IsOwnedBy(this))
        {
            _engine.Detach(this);
            _engine.Stop();
        }
        // Resets only a non-empty state, which avoids a redundant notification.
        if (_state.Value.Channel is not null || _state.Value.Failed)
            Set(new LivePreviewState());
    }
}
