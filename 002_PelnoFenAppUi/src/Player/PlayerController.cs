/*
 * Runs one player screen. It turns the requested route into a playback item and builds its list of
 * stream sources. It then opens the current source in the shared PlaybackEngine, or hands the
 * first source to an external program when one is chosen and installed. The engine reports back
 * through the IEngineClient callbacks, which drive a retry policy, a buffering watchdog and, for
 * live channels, a once-a-second health check that can reconnect, switch to software decoding or
 * move to an HLS source. Everything the UI shows lives in one immutable PlayerUiState that is
 * replaced through Update. Close stops the timers, cancels the listed jobs and detaches from the
 * engine, and can return a LiveHandoff so a live preview keeps playing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using PelnoFen.Core;
using PelnoFen.Core.Common;
using PelnoFen.Core.Data;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Epg;
using PelnoFen.Core.Playback;
using PelnoFen.Core.Settings;

namespace PelnoFen.App.Ui.Player;

/// Upravlja reprodukcijom na player ekranu: izbor izvora i dekodiranja, vanjski player,
/// ponovno spajanje nakon grešaka i zastoja, praćenje live slike, prelazak na HLS
/// ili softversko dekodiranje, zapping, spremanje napretka i povratak na pregled.
public sealed class PlayerController : IEngineClient
{
    private const string Tag = "Player";
    /// <summary>
    /// Wait after the last Zap press before the channel is actually opened, so a burst of presses
    /// commits only the final target.
    /// </summary>
    private const int ZapDebounceMs = 400;

    private readonly AppServices _s;
    private readonly PlaybackEngine _engine;
    private readonly PlayerRequest _route;
    /// <summary>
    /// Fixed from preferences at construction, while _software is decided again per item and can
    /// later be flipped to true by the live health check.
    /// </summary>
    private readonly bool _softwareChoice;
    private bool _software;
    /// <summary>
    /// Cleared to null once the program is found missing or fails to launch, so every later Play in
    /// this session uses the built-in engine.
    /// </summary>
    private string? _externalProgram;
    /// <summary>
    /// Accepted in the constructor and consumed by the first Play of the same channel, which then
    /// reuses the engine's already open stream instead of preparing a new one.
    /// </summary>
    private LiveHandoff? _adopted;
    private IReadOnlyList<StreamSource> _sources = Array.Empty<StreamSource>();
    /// <summary>
    /// Points into _sources and is advanced by error handling or the HLS switch.
    /// PrepareCurrentSource and CheckLiveHealth ignore it when it is out of range.
    /// </summary>
    private int _sourceIndex;
    /// <summary>
    /// Retry counter for the current item. It is reset to 0 by Play and adjusted by
    /// PlaybackErrorPolicy from how long playback had been Ready.
    /// </summary>
    private int _attempt;
    private readonly MutableState<PlayerUiState> _state = new(new PlayerUiState());

    /// <summary>
    /// Each kind of background work has its own job so it can be cancelled on its own. Close
    /// cancels all eight.
    /// </summary>
    private readonly UiJob _playJob = new("Player");
    private readonly UiJob _retryJob = new("Player");
    private readonly DispatcherQueueTimer _saveTimer;
    private readonly DispatcherQueueTimer _tickTimer;

    private readonly UiJob _zapJob = new("Player");
    /// <summary>
    /// Target of a zap that has not been committed yet. Further Zap presses step from here rather
    /// than from ChannelIndex, so three quick presses move three channels.
    /// </summary>
    private int? _pendingIndex;
    private readonly UiJob _numberJob = new("Player");
    private readonly UiJob _epgJob = new("Player");
    private readonly UiJob _stallJob = new("Player");
    private readonly UiJob _noticeJob = new("Player");
    private readonly UiJob _endJob = new("Player");

    /// <summary>
    /// Decides through ShouldSave whether a position for a given item is written to history, which
    /// keeps the 10-second timer from recording every tick.
    /// </summary>
    private readonly ProgressSaves _saves = new();
    /// <summary>
    /// Replaced by the handoff's health when a live stream is adopted, so its sample history
    /// carries over into this screen.
    /// </summary>
    private LiveStreamHealth _health = new();
    /// <summary>
    /// _lastPosition is -1 until Tick sees the first position after a source opens.
    /// _requestedStartMs is read once by CheckResumeSupported and then zeroed.
    /// </summary>
    private long _lastPosition = -1, _requestedStartMs;
    private SeriesDetails? _seriesDetails;
    private bool _wasPlayingBeforeBackground;
    /// Kad je player došao u Ready.
    private long? _readySince;
    /// Kanal prebačen na HLS, dok se ne potvrdi da HLS radi.
    private long? _hlsCandidate;
    /// <summary>
    /// Set by PrepareExitToList. While true, background handling and health checks do nothing and
    /// Close returns a handoff instead of stopping the engine.
    /// </summary>
    private bool _exitingToPreview;
    /// <summary>
    /// Previous isPlaying value from the engine. A change from true to false triggers a progress
    /// save.
    /// </summary>
    private bool _lastIsPlaying;
    /// Kad je zadnja pozicija mijenjana (Tick, u ms časovnika).
    private long _lastPositionAt;
    /// Kad je reprodukcija pauzirana (u ms časovnika).
    private long? _pausedAt;
    /// Do kada se prijevremeni kraj stream-a tiho ponovo otvara od iste pozicije.
    private long _quietReconnectUntil;
    /// Zapamćeni izbor zvuka i titla, ponovo se primjenjuje kad stignu nove trake.
    private int? _chosenAudioId, _chosenTextId;
    /// <summary>
    /// Tick fires every second whether or not the previous Stats read has finished. This flag keeps
    /// reads from overlapping.
    /// </summary>
    private bool _healthBusy;
    /// <summary>
    /// Once true, engine callbacks and timer ticks are ignored and Close returns immediately.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// Chooses internal, software or external playback from the preference for the route kind,
    /// attaches to the engine, starts loading and starts the two timers. It must run on a thread
    /// that has a DispatcherQueue.
    /// </summary>
    public PlayerController(AppServices services, PlaybackEngine engine, PlayerRequest route,
        LiveHandoff? handoff)
    {
        _s = services;
        _engine = engine;
        _route = route;
        var prefs = services.Prefs.Current;
        // Any route kind other than live, movie or episode uses the catch-up player preference.
        var selection = prefs.PlayerFor(route.Kind switch
        {
            "live" => PlaybackKind.Live,
            "movie" => PlaybackKind.Movie,
            "episode" => PlaybackKind.Episode,
            _ => PlaybackKind.Catchup
        });
        _externalProgram = PlayerChoice.ExternalProgram(selection);
        _softwareChoice = selection == "builtin_sw";
        _software = _softwareChoice;
        // A handoff is adopted only for a live preview of the same channel. A hardware-decoded
        // handoff is refused when the user chose software decoding, while a software one is always
        // accepted.
        _adopted = route.Kind == "live" && route.Preview && handoff != null &&
                   handoff.ChannelId == route.Id && (handoff.Software || !_softwareChoice)
            ? handoff : null;

        // Attaching first means engine callbacks reach this controller before Start prepares any
        // source.
        engine.Attach(this);
        // Stops radio playback so it does not play alongside the video.
        RadioController.Current?.Stop();
        _state.Value = _state.Value with { ResizeMode = prefs.ResizeMode, SubtitlesOff = !prefs.SubtitlesEnabled };
        _playJob.Launch(Start);

        // Both timers come from the current thread's dispatcher queue, so SavePosition and Tick
        // run on the UI thread together with the engine callbacks.
        var queue = DispatcherQueue.GetForCurrentThread();
        _saveTimer = queue.CreateTimer();
        _saveTimer.Interval = TimeSpan.FromSeconds(10);
        _saveTimer.Tick += (_, _) => SavePosition();
        _saveTimer.Start();
        _tickTimer = queue.CreateTimer();
        _tickTimer.Interval = TimeSpan.FromSeconds(1);
        _tickTimer.Tick += (_, _) => Tick();
        _tickTimer.Start();
    }

    public IState<PlayerUiState> State => _state;
    public PlaybackEngine Engine => _engine;
    public PlayerRequest Route => _route;

    public event Action<ExternalLaunch>? ExternalLaunchRequested;

    private void Update(Func<PlayerUiState, PlayerUiState> change) => _state.Update(change);

    // ─── Učitavanje ───────

    private async Task Start(CancellationToken ct)
    {
        // Resolves the route into a PlaybackItem and starts it with Play. For live it also loads
        // the zapping list, and for episodes it keeps the series details used for previous and
        // next episode navigation.
        var route = _route;
        PlaybackItem? item = null;

        switch (route.Kind)
        {
            case "live":
                if (await _s.Catalog.Channel(route.Id) is { } channel)
                {
                    var channels = await ChannelsFor(route.CategoryId);
                    ct.ThrowIfCancellationRequested();
                    Update(st => st with
                    {
                        Channels = channels,
                        ChannelIndex = IndexOf(channels, channel.StreamId)
                    });
                    item = new PlaybackItem.Live(channel, route.CategoryId);
                }
                break;
            case "movie":
                if (await _s.Catalog.Movie(route.Id) is { } movie)
                    item = new PlaybackItem.Vod(movie);
                break;
            case "episode" when route.SeriesId is { } seriesId:
            {
                // Only this branch passes the token to the catalog. The other lookups are checked
                // by the ThrowIfCancellationRequested that follows.
                var result = await _s.Catalog.SeriesDetails(seriesId, ct: ct);
                if (result.ValueOrDefault is { } detail)
                {
                    _seriesDetails = detail;
                    if (detail.Episode(route.Id) is { } episode)
                        item = new PlaybackItem.SeriesEpisode(episode, detail.Series);
                }
                break;
            }
            case "catchup":
                // A catch-up route plays only with a start time. Without EndMs the program is
                // assumed to last one hour: start 7_200_000 gives end 10_800_000.
                if (await _s.Catalog.Channel(route.Id) is { } archive && route.StartMs is { } start)
                {
                    var end = route.EndMs ?? start + 3_600_000;
                    item = new PlaybackItem.Catchup(archive,
                        new EpgProgram(archive.EpgKey, start, end, route.Title ?? archive.Name, null, true));
                }
                break;
        }
        ct.ThrowIfCancellationRequested();

        // Reached for an unknown kind, an item the catalog no longer has, or an episode route
        // without SeriesId.
        if (item == null)
        {
            Update(st => st with { Status = new PlayerStatus.Failed(AppError.StreamUnavailableError) });
            return;
        }
        await Play(item, null, ct);
    }

    /// <summary>
    /// Linear search by StreamId. It returns the first match, or -1 if there is none.
    /// </summary>
    private static int IndexOf(IReadOnlyList<Channel> list, long streamId)
    {
        for (var i = 0; i < list.Count; i++) if (list[i].StreamId == streamId) return i;
        return -1;
    }

    /// Kanali za zapping: favoriti ili svi kanali bez zaključanih, inače kanali izabrane kategorije.
    private async Task<IReadOnlyList<Channel>> ChannelsFor(string? categoryId)
    {
        // The parental lock set is read once. It filters the favorites and "all" lists, while a
        // specific category list is returned as the catalog gives it.
        var locked = _s.Parental.Items.Value;
        switch (categoryId)
        {
            case "__fav":
                // Takes the first value the favorites observable emits as a one-off snapshot.
                var favorites = await _s.Favorites.Observe(ContentType.Live)
                    .FirstMatchAsync(_ => true);
                var byId = new Dictionary<long, Channel>();
                // Loads all favorite channels in one catalog call. TryAdd keeps the first channel
                // for a repeated stream id.
                foreach (var channel in await _s.Catalog.Channels(favorites.Select(f => f.ItemId)))
                    byId.TryAdd(channel.StreamId, channel);
                // Keeps the user's favorites order and drops favorites the catalog no longer
                // returns and channels that are locked.
                return favorites.Select(f => byId.GetValueOrDefault(f.ItemId)).OfType<Channel>()
                    .Where(c => !locked.IsLocked(ContentType.Live, c.StreamId)).ToList();
            case null:
            case "__all":
                return (await _s.Catalog.LiveChannelsOnce(null)).Where(c => !locked.IsLocked(ContentType.Live, c.StreamId)).ToList();
            default:
                return await _s.Catalog.LiveChannelsOnce(categoryId);
        }
    }

    /// Treba li kanal softversko dekodiranje.
    public static bool SoftwareFor(AppServices s, Channel channel)
    {
        // The global software choice for live wins. Otherwise only channels remembered through
        // RememberSoftware use software decoding.
        var prefs = s.Prefs.Current;
        return prefs.PlayerFor(PlaybackKind.Live) == "builtin_sw" ||
               prefs.SoftwareChannels.Contains(channel.StreamId);
    }

    /// <summary>
    /// An explicit Ts or Hls preference wins. Otherwise a channel remembered as HLS gets "m3u8",
    /// and any other channel gets the portal's configured live format, or "ts" when no config is
    /// loaded.
    /// </summary>
    public static string LiveFormatFor(AppServices s, Channel channel)
    {
        var pref = s.Prefs.Current;
        return pref.LiveFormat switch
        {
            LiveFormat.Ts => "ts",
            LiveFormat.Hls => "m3u8",
            _ => pref.HlsChannels.Contains(channel.StreamId)
                ? "m3u8"
                : s.Portal.Config.Value?.Player.LiveFormat ?? "ts"
        };
    }

    /// <summary>
    /// Starts an item from scratch, or continues an adopted live handoff. It resolves sources,
    /// favorite state and resume position, may launch an external program instead, resets the
    /// per-item retry and track state, updates the UI state, and then either opens the current
    /// source or takes over the running engine.
    /// </summary>
    private async Task Play(PlaybackItem item,
                               long? startPositionMs = null, CancellationToken ct = default)
    {
        // Stops a pending reconnect or the next-episode countdown from acting on the new item.
        _retryJob.Cancel();
        _endJob.Cancel();

        // With no signed-in account there is nothing to build stream URLs from, so the item fails
        // with wrong credentials.
        var account = _s.Current.Value;
        if (account == null)
        {
            Update(st => st with { Status = new PlayerStatus.Failed(AppError.WrongCredentialsError) });
            return;
        }

        var live = item as PlaybackItem.Live;
        // Only live channels pick a format. Every other item is resolved with "ts".
        var format = live != null ? LiveFormatFor(_s, live.Channel) : "ts";
        var sources = StreamResolver.Sources(item, account, format, _s.Current.ServerTimeZone);

        var episode = item as PlaybackItem.SeriesEpisode;
        var next = episode != null ? _seriesDetails?.NextAfter(episode.Episode) : null;
        var favorite = item switch
        {
            PlaybackItem.Live l => await _s.Favorites.IsFavorite(ContentType.Live, l.Channel.StreamId),
            PlaybackItem.Vod v => await _s.Favorites.IsFavorite(ContentType.Movie, v.Movie.StreamId),
            _ => false
        };

        ct.ThrowIfCancellationRequested();
        // An explicit start wins: zapping passes 0 and Retry passes the engine position. Otherwise
        // the stored history position is used.
        var resume = startPositionMs ?? await ResumePosition(item);
        ct.ThrowIfCancellationRequested();

        var external = _externalProgram;
        if (external != null)
        {
            // Only the first source's URL and the resume position go to the external program. The
            // built-in engine is stopped so both do not play at once.
            if (ExternalPlayers.IsInstalled(external) && sources.Count > 0)
            {
                RecordStart(item);
                if (_engine.HasMedia) _engine.Stop();
                ExternalLaunchRequested?.Invoke(
                    new ExternalLaunch(external, sources[0].Url, item.Title, resume));
                return;
            }
            // A missing program falls back to the built-in engine for the rest of this session,
            // with a notice shown.
            _externalProgram = null;
            ShowNotice(PlayerNotice.ExternalMissing);
        }

        // The handoff is used only if it is for this exact channel. It is cleared either way, so a
        // later zap never reuses it.
        var handoff = _adopted is { } a && item is PlaybackItem.Live liveItem
                      && a.ChannelId == liveItem.Channel.StreamId
            ? a : null;
        _adopted = null;
        _attempt = 0;
        _chosenAudioId = _chosenTextId = null;
        _quietReconnectUntil = 0;
        _sources = handoff?.Sources ?? sources;
        _sourceIndex = handoff?.SourceIndex ?? 0;
        // Handoff decoding wins. Live channels use their own decision, and other items use the
        // user's choice.
        _software = handoff?.Software ?? (live != null ? SoftwareFor(_s, live.Channel) : _softwareChoice);

        // With a handoff the engine is already running, so its status and tracks are kept. For
        // live items the old EPG stays until LoadEpg below replaces it.
        Update(st => st with
        {
            Item = item,
            Status = handoff != null ? StatusOf(_engine.State) : new PlayerStatus.Loading(),
            PendingChannel = null,
            NextEpisode = next,
            PreviousEpisode = episode != null ? _seriesDetails?.PreviousBefore(episode.Episode) : null,
            Series = episode != null ? _seriesDetails : null,
            IsFavorite = favorite,
            UsingFallbackFormat = handoff is { SourceIndex: > 0 },
            Epg = item is PlaybackItem.Live ? st.Epg : Array.Empty<EpgProgram>(),
            AudioTracks = handoff != null ? st.AudioTracks : Array.Empty<EngineTrack>(),
            TextTracks = handoff != null ? st.TextTracks : Array.Empty<EngineTrack>()
        });

        // A continued handoff keeps its health history and records a source start that is not a
        // fresh open. Any other start resets health to now.
        var now = Environment.TickCount64;
        if (handoff != null)
        {
            _health = handoff.Health;
            _health.OnSourceStarted(now, false);
        }
        else _health.Reset(now);
        _hlsCandidate = null;

        // The engine is prepared unless an adopted handoff still has media. In that case Ready
        // timing, the stall watchdog and track choices are applied to the running stream, and
        // playback is resumed.
        if (handoff == null || _engine.State == EngineState.Idle)
            PrepareCurrentSource(resume);
        else
        {
            _readySince = _engine.State == EngineState.Ready ? Environment.TickCount64 : null;
            if (_engine.State == EngineState.Buffering) ArmStallWatchdog();
            OnEngineTracks(_engine.Tracks);
            _engine.SetPlayWhenReady(true);
        }

        // Adult items are not shown in the now-playing display.
        _s.NowPlaying.Set(_s.Parental.IsAdult(item) ? null : item.Title);
        RecordStart(item);
        if (item is PlaybackItem.Live active) LoadEpg(active.Channel);
    }

    /// Otvara trenutni izvor od zadane pozicije.
    private void PrepareCurrentSource(long startPositionMs)
    {
        // Opens _sources[_sourceIndex] at the given position and does nothing when the index is
        // out of range. It resets the per-source timing that Tick, ReopenAfterPause and the retry
        // policy rely on.
        if (_sourceIndex < 0 || _sourceIndex >= _sources.Count) return;
        var source = _sources[_sourceIndex];
        // Clearing _readySince makes the next Ready callback start a new playback-duration
        // measurement for the retry policy.
        _readySince = null;
        _requestedStartMs = startPositionMs;
        _lastPosition = -1;
        _lastPositionAt = Environment.TickCount64;
        _pausedAt = null;
        _health.OnSourceStarted(Environment.TickCount64, true);
        _engine.Prepare(new EngineSource(source, startPositionMs, _software, source.IsLive));
    }

    /// Pozicija od koje se nastavlja gledanje.
    private async Task<long> ResumePosition(PlaybackItem item)
    {
        // A from-start route always begins at 0. Movies and episodes first pull synced history, so
        // a position saved on another device can be used.
        if (_route.FromStart) return 0;
        if (item is PlaybackItem.Vod or PlaybackItem.SeriesEpisode) await _s.Sync.PullBeforePlay();
        var entry = item switch
        {
            PlaybackItem.Vod v => await _s.History.Get(ContentType.Movie, v.Movie.StreamId),
            PlaybackItem.SeriesEpisode e => await _s.History.Get(ContentType.Episode, e.Episode.Id),
            _ => null
        };
        // With no history entry playback starts at 0. Otherwise PlaybackProgress turns the stored
        // position and duration into the start point.
        return entry == null ? 0 : PlaybackProgress.ResumePosition(entry.PositionMs, entry.DurationMs);
    }

    private void RecordStart(PlaybackItem item)
    {
        // Only non-adult live channels are recorded. The work runs on AppScope rather than a
        // screen job, so closing the player does not cancel it.
        if (_s.Parental.IsAdult(item) || item is not PlaybackItem.Live live) return;
        var s = _s;
        AppScope.Launch(async _ =>
        {
            var now = Clock.Now;
            await s.History.Record(new WatchEntry(ContentType.Live, live.Channel.StreamId, live.Channel.Name,
                live.Channel.Logo, 0, 0, now), live.CategoryId);
            // When the item has no category, the previously remembered last live category is kept.
            await s.Prefs.SetLastLive(live.CategoryId ?? s.Prefs.Current.LastLiveCategoryId,
                live.Channel.StreamId);
        }, Tag);
    }

    // ─── EPG Koji je trenutno i iduće emisije ──

    private void LoadEpg(Channel channel) => _epgJob.Launch(async ct =>
    {
        // Fetches now/next programs for a channel, which may be the pending zap target rather than
        // the playing one.
        var programs = await _s.Epg.NowNext(channel, ct: ct);
        ct.ThrowIfCancellationRequested();
        // The result is applied only if the state's DisplayChannel still has this stream id, so a
        // late reply for a channel zapped past is dropped.
        Update(st => st.DisplayChannel?.StreamId == channel.StreamId
            ? st with { Epg = programs }
            : st);
    });

    // ─── Stanja -> engine -> player controller

    public void OnEngineState(EngineState state, bool isPlaying)
    {
        // Maps engine states to player status, arms or cancels the stall watchdog, saves progress
        // when playback stops, and tracks when a user pause began.
        if (_closed) return;
        switch (state)
        {
            case EngineState.Buffering:
                SetStatusUnlessError(new PlayerStatus.Buffering());
                ArmStallWatchdog();
                break;
            case EngineState.Ready:
                _stallJob.Cancel();
                // ??= keeps the first Ready time of the current source. Buffering back to Ready
                // does not restart it, and only PrepareCurrentSource or HandleError clear it.
                _readySince ??= Environment.TickCount64;
                CheckResumeSupported();
                SetStatusUnlessError(_engine.PlayWhenReady ? new PlayerStatus.Playing() : new PlayerStatus.Paused());
                break;
            case EngineState.Ended:
                _stallJob.Cancel();
                OnEnded();
                break;
            default:
                _stallJob.Cancel();
                break;
        }

        if (_lastIsPlaying && !isPlaying) SavePosition();
        _lastIsPlaying = isPlaying;
        // _pausedAt is set once, when the engine holds in Ready or Buffering with PlayWhenReady
        // false, and cleared whenever playback runs. ReopenAfterPause measures the pause length
        // from it.
        if (isPlaying) _pausedAt = null;
        else if (!_engine.PlayWhenReady && state is EngineState.Ready or EngineState.Buffering)
            _pausedAt ??= Environment.TickCount64;
    }

    public void OnEngineError(EngineFailure failure)
    {
        if (!_closed) HandleError(failure);
    }

    public void OnEngineTracks(EngineTracks tracks)
    {
        if (_closed) return;
        Update(st => st with { AudioTracks = tracks.Audio, TextTracks = tracks.Text });
        // When subtitles are switched off, any text track the engine selected on its own is
        // deselected.
        if (_state.Value.SubtitlesOff && tracks.Text.Any(t => t.Selected)) _engine.SelectSubtitle(-1);
        // Choices made by the user are applied again when a new track list still contains the
        // chosen id but does not have it selected, for example after a reconnect.
        if (_chosenAudioId is { } audio && tracks.Audio.Any(t => t.Id == audio && !t.Selected)) _engine.SelectAudio(audio);
        if (!_state.Value.SubtitlesOff && _chosenTextId is { } text && tracks.Text.Any(t => t.Id == text && !t.Selected))
            _engine.SelectSubtitle(text);
    }

    /// Ako stream predugo ostane u bufferu (live 25 s, inače 45 s), pokreće ponovno spajanje.
    private void ArmStallWatchdog()
    {
        // Only one watchdog runs at a time, so repeated Buffering callbacks do not push the
        // deadline further out.
        if (_stallJob.IsActive) return;
        var limit = _state.Value.IsLive ? PlaybackErrorPolicy.LiveStallMs : PlaybackErrorPolicy.VodStallMs;
        _stallJob.Launch(async ct =>
        {
            await Task.Delay(TimeSpan.FromMilliseconds(limit), ct);
            // After the delay, a stall counts only if the engine is still buffering and meant to
            // play. A paused buffer is not a stall.
            if (_engine.State == EngineState.Buffering && _engine.PlayWhenReady)
            {
                AppLog.W(Tag, $"Stream ne izlazi iz buffera {limit / 1000} s — ponovno spajanje");
                HandleError(EngineFailure.Stalled);
            }
        });
    }

    private void HandleError(EngineFailure failure)
    {
        // Applies the retry policy to a failure. It either fails the screen with an error or
        // schedules a delayed reopen, possibly of the next source.
        _stallJob.Cancel();
        var item = _state.Value.Item;
        if (item == null) return;
        var kind = failure.Kind;
        var live = item is PlaybackItem.Live;
        // readySince is null if this source never reached Ready. Otherwise the policy gets how
        // long playback ran, which it uses to adjust the attempt count.
        var readySince = _readySince;
        _readySince = null;
        _attempt = PlaybackErrorPolicy.AttemptsAfterPlayback(
            _attempt, readySince == null ? null : Environment.TickCount64 - readySince);
        var decision = PlaybackErrorPolicy.Decide(kind, _attempt, live, _sourceIndex + 1 < _sources.Count);
        AppLog.W(Tag, $"Greška reprodukcije {failure} → {kind}, pokušaj {_attempt}, ponovo: {decision.Retry}");

        if (!decision.Retry)
        {
            _retryJob.Cancel();
            _engine.Stop();
            var error = decision.Error ?? AppError.StreamUnavailableError;
            // A server-unavailable or timeout error while the device is offline is shown as no
            // internet instead.
            var message = !_s.Network.Online.Value &&
                          error is AppError.ServerUnavailable or AppError.Timeout
                ? AppError.NoInternetError
                : error;
            Update(st => st with { Status = new PlayerStatus.Failed(message) });
            return;
        }

        _attempt++;
        // The source only advances when the policy asks for it and another source exists. The
        // attempt is counted either way.
        if (decision.SwitchSource && _sourceIndex + 1 < _sources.Count)
        {
            _sourceIndex++;
            Update(st => st with { UsingFallbackFormat = true });
        }
        var max = live ? PlaybackErrorPolicy.MaxLiveAttempts : PlaybackErrorPolicy.MaxVodAttempts;
        Update(st => st with { Status = new PlayerStatus.Reconnecting(_attempt, max) });
        // Live restarts at position 0 of its source. VOD resumes where the engine stopped,
        // captured now rather than after the delay.
        var resumeAt = live ? 0 : _engine.Position;
        _retryJob.Launch(async ct =>
        {
            await Task.Delay(TimeSpan.FromMilliseconds(decision.DelayMs), ct);
            PrepareCurrentSource(resumeAt);
        });
    }

    // ─── Periodički potezi  ───────

    /// Svake sekunde: ponovno spajanje ako pozicija stoji, i provjera live slike.
    private void Tick()
    {
        // For non-live items it checks that the position moves while playing. For live items it
        // runs the picture health check.
        if (_closed) return;
        var item = _state.Value.Item;
        var now = Environment.TickCount64;
        if (item is not PlaybackItem.Live && _engine.IsPlaying)
        {
            var position = _engine.Position;
            // If the position stays the same for VodStallMs while IsPlaying is true, the clock is
            // restarted and a Stalled failure is raised. For example, a position frozen at 300_000
            // ms triggers once the limit has passed since its last change.
            if (position != _lastPosition) { _lastPosition = position; _lastPositionAt = now; }
            else if (now - _lastPositionAt >= PlaybackErrorPolicy.VodStallMs)
            {
                _lastPositionAt = now;
                AppLog.W(Tag, "Pozicija stoji — ponovno spajanje");
                HandleError(EngineFailure.Stalled);
            }
        }
        else _lastPositionAt = now;

        if (item is PlaybackItem.Live live) CheckLiveHealth(live);
    }

    /// <summary>
    /// async void, so every exception from the Stats read is caught here. The finally clears
    /// _healthBusy even on the early returns.
    /// </summary>
    private async void CheckLiveHealth(PlaybackItem.Live live)
    {
        if (_exitingToPreview || _healthBusy || _sourceIndex >= _sources.Count) return;
        _healthBusy = true;
        EngineStats stats;
        try
        {
            if (await _engine.Stats() is not { } s) return;
            stats = s;
        }
        catch (Exception e) { AppLog.D(Tag, "Brojači slike nisu pročitani: " + e.GetType().Name); return; }
        finally { _healthBusy = false; }

        // Brojači mogu pripadati starom izvoru ili ekranu koji je u međuvremenu zatvoren.
        if (stats.Session != _engine.SourceSession || _closed || !_engine.IsOwnedBy(this) ||
            _state.Value.Item != live) return;

        // _sourceIndex was range-checked before the await and is read again after it. The session
        // check above makes sure the stats belong to the source still open.
        var source = _sources[_sourceIndex];
        var now = Environment.TickCount64;
        var hlsIndex = IndexOfHls(_sources);
        // The health tracker gets whether playback is intended and running, frame and byte
        // counters, whether an HLS fallback exists, and whether hardware decoding is active, and
        // it returns one action.
        var action = _health.OnSample(now,
            _engine.PlayWhenReady && _engine.State is EngineState.Ready or EngineState.Buffering,
            _engine.IsPlaying, stats.Rendered, stats.Dropped,
            !source.IsHls && hlsIndex >= 0, stats.InputBytes, stats.DecodedVideo, !_software);

        switch (action)
        {
            // The channel is remembered as software-decoded before reopening the same source from
            // 0 in software. The stall is logged once the video info arrives.
            case LiveStreamHealth.Action.SwitchToSoftware:
                var videoInfo = _engine.VideoInfo();
                _software = true; RememberSoftware(_s, live.Channel.StreamId);
                PrepareCurrentSource(0);
                _ = LogVideoStall(videoInfo, Tag, stats, "prelazak na softversko dekodiranje");
                break;
            case LiveStreamHealth.Action.Reconnect:
                AppLog.W(Tag, "Live slika stoji — ponovno spajanje");
                PrepareCurrentSource(0);
                break;
            // Moves to the first HLS source and marks the channel as a candidate, so it is
            // remembered as HLS only if it then plays.
            case LiveStreamHealth.Action.SwitchToHls:
                AppLog.W(Tag, "Live slika ponovo stala — prelazak na HLS");
                _sourceIndex = hlsIndex;
                _hlsCandidate = live.Channel.StreamId;
                Update(s => s with { UsingFallbackFormat = true });
                PrepareCurrentSource(0);
                break;
            default:
                // HLS radi 20 s od prelaska — kanal se pamti kao HLS.
                if (source.IsHls && _hlsCandidate == live.Channel.StreamId &&
                    _readySince is { } ready && now - ready >= 20_000)
                {
                    _hlsCandidate = null;
                    var s = _s;
                    var id = live.Channel.StreamId;
                    // Stored through AppScope so the preference write survives the screen closing.
                    AppScope.Launch(_ => s.Prefs.RememberHlsChannel(id), Tag);
                }
                break;
        }
    }

    /// Pamti da kanal treba softversko dekodiranje.
    public static void RememberSoftware(AppServices s, long channelId) =>
        AppScope.Launch(_ => s.Prefs.RememberSoftwareChannel(channelId), Tag);

    /// Zapisuje zastoj slike s brojačima dekodera i poduzetom radnjom.
    public static async Task LogVideoStall(Task<string> videoInfo, string tag, EngineStats stats, string action)
    {
        // Waits for the video description and writes one line with invariant formatting.
        // InputBytes is shown in whole KB, so 5000 bytes appear as 4.
        var line = await videoInfo;
        AppLog.W(tag, string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"Slika stoji, a stream stiže ({line}; prikazano {stats.Rendered}, izgubljeno {stats.Dropped}, " +
            $"dekodirano {stats.DecodedVideo}, pročitano {stats.InputBytes / 1024} KB) — {action}"));
    }

    public static int IndexOfHls(IReadOnlyList<StreamSource> sources)
    {
        // Index of the first HLS source, or -1 if there is none.
        for (var i = 0; i < sources.Count; i++) if (sources[i].IsHls) return i;
        return -1;
    }

    /// <summary>
    /// Used only when taking over a handoff. Ready maps to Playing because Play immediately sets
    /// PlayWhenReady to true.
    /// </summary>
    private static PlayerStatus StatusOf(EngineState state) => state switch
    {
        EngineState.Buffering => new PlayerStatus.Buffering(),
        EngineState.Ready => new PlayerStatus.Playing(),
        _ => new PlayerStatus.Loading()
    };

    /// Ne prepisuje grešku, a ni ponovno spajanje s bufferiranjem.
    private void SetStatusUnlessError(PlayerStatus status) => Update(s => s.Status is PlayerStatus.Failed
        ? s
        : s.Status is PlayerStatus.Reconnecting && status is PlayerStatus.Buffering
            ? s                                                            // već se spaja na izvor
            : s with { Status = status });

    // ─── Tipkovnice  ───────

    /// Force the current item to reload.
    public void Retry()
    {
        // The item is captured before the job runs. Without one, for example after a failed
        // initial load, the whole route is resolved again. Live restarts at 0 and other items at
        // the engine position.
        var item = _state.Value.Item;
        _playJob.Launch(async ct =>
        {
            Update(s => s with { Status = new PlayerStatus.Loading() });
            if (item == null) await Start(ct);
            else await Play(item, item is PlaybackItem.Live ? 0 : _engine.Position, ct);
        });
    }

    private bool EndedEarly()
    {
        // Items of two minutes or less never count as ending early. For a 3_600_000 ms film, an
        // end reported before 3_540_000 ms counts as early.
        var duration = _engine.Duration;
        return duration > 120_000 && _engine.Position < duration - 60_000;
    }

    private void OnEnded()
    {
        var item = _state.Value.Item;
        // A live stream reaching its end is treated as a closed connection and goes through the
        // retry policy.
        if (item is PlaybackItem.Live)
        {
            HandleError(new EngineFailure(null, ["connection closed"]));
            return;
        }
        var vod = item is PlaybackItem.Vod;
        var episode = item is PlaybackItem.SeriesEpisode;
        // Catch-up and any other non-VOD item simply end.
        if (!vod && !episode) { SavePosition(true); Update(st => st with { Status = new PlayerStatus.Ended() }); return; }

        if (EndedEarly())
        {
            AppLog.W(Tag, "Stream završio prije kraja — ponovno spajanje");
            // Inside the window armed by ReopenAfterPause, an early end reopens silently at the
            // same position without using a retry attempt. The window is used only once.
            if (Environment.TickCount64 < _quietReconnectUntil)
            {
                _quietReconnectUntil = 0;
                PrepareCurrentSource(_engine.Position);
            }
            else HandleError(new EngineFailure(null, ["connection closed"]));
            return;
        }

        if (!episode) { SavePosition(true); Update(st => st with { Status = new PlayerStatus.Ended() }); return; }
        SavePosition(true);
        var next = _state.Value.NextEpisode;
        Update(st => st with { Status = new PlayerStatus.Ended() });
        // The next episode auto-plays after 4 s only if the status is still Ended, so a seek,
        // retry or other action during the countdown wins.
        if (next != null && _s.Prefs.Current.AutoPlayNextEpisode)
            _endJob.Launch(async ct =>
            {
                await Task.Delay(4000, ct);
                if (_state.Value.Status is PlayerStatus.Ended) PlayNextEpisode();
            });
    }

    public void Zap(int delta)
    {
        // Moves the pending selection by delta through the channel list with wraparound, shows
        // that channel and its EPG at once, and opens it after the debounce.
        var state = _state.Value;
        if (state.Item is not PlaybackItem.Live || state.Channels.Count == 0) return;
        var current = _pendingIndex ?? Math.Max(0, state.ChannelIndex);
        // Double modulo keeps negatives in range: with 10 channels, current 0 and delta -1, (-1 %
        // 10 + 10) % 10 = 9.
        var target = ((current + delta) % state.Channels.Count + state.Channels.Count) % state.Channels.Count;
        _pendingIndex = target;
        var channel = state.Channels[target];
        Update(st => st with { PendingChannel = channel, Epg = Array.Empty<EpgProgram>() });
        LoadEpg(channel);
        // If the wait is not cancelled, the commit is launched on _playJob so it replaces any play
        // in progress.
        _zapJob.Launch(async ct =>
        {
            await Task.Delay(ZapDebounceMs, ct);
            _playJob.Launch(c => CommitChannel(target, c));
        });
    }

    public void PlayChannel(Channel channel)
    {
        // A direct choice cancels any pending zap. A channel outside the zapping list is played
        // directly without changing ChannelIndex.
        var index = IndexOf(_state.Value.Channels, channel.StreamId);
        _zapJob.Cancel();
        _pendingIndex = null;
        _playJob.Launch(async ct =>
        {
            if (index >= 0) await CommitChannel(index, ct);
            else await Play(new PlaybackItem.Live(channel, _route.CategoryId), 0, ct);
        });
    }

    private async Task CommitChannel(int index, CancellationToken ct)
    {
        _pendingIndex = null;
        var channels = _state.Value.Channels;
        // An index that is no longer valid, because the list changed, is ignored.
        if (index < 0 || index >= channels.Count) return;
        var channel = channels[index];
        Update(st => st with { ChannelIndex = index });
        // Zapping back to the playing channel only clears the pending display and reloads its EPG,
        // which was cleared during the zap.
        if (_state.Value.Item is PlaybackItem.Live current && current.Channel.StreamId == channel.StreamId)
        { Update(st => st with { PendingChannel = null }); LoadEpg(channel); return; }
        await Play(new PlaybackItem.Live(channel, _route.CategoryId), 0, ct);
    }

    /// Unos broja kanala s tipkovnice.
    public void TypeDigit(char digit)
    {
        // Builds up to four digits. For example "12345" keeps "2345". The number is acted on 1.5 s
        // after the last digit.
        if (_state.Value.Item is not PlaybackItem.Live) return;
        var input = _state.Value.NumberInput + digit;
        if (input.Length > 4) input = input[^4..];
        Update(st => st with { NumberInput = input });
        _numberJob.Launch(async ct =>
        {
            await Task.Delay(1500, ct);
            Update(st => st with { NumberInput = "" });
            if (!int.TryParse(input, out var number)) return;
            // The zapping list is searched first. Otherwise the catalog lookup by number is used
            // unless that channel is locked.
            var channel = _state.Value.Channels.FirstOrDefault(c => c.Num == number);
            if (channel == null && await _s.Catalog.ChannelByNumber(number) is { } direct &&
                !_s.Parental.Items.Value.IsLocked(ContentType.Live, direct.StreamId))
                channel = direct;
            ct.ThrowIfCancellationRequested();
            if (channel != null) PlayChannel(channel);
        });
    }

    /// Pokreće / pauzira stream
    public void TogglePlayPause()
    {
        // In Failed status the button retries. In Ended status a non-live item reopens from 0.
        // Resuming from a long pause may reopen the source instead of just playing.
        if (_state.Value.Status is PlayerStatus.Failed) { Retry(); return; }
        if (_state.Value.Status is PlayerStatus.Ended && _state.Value.Item is not PlaybackItem.Live)
        {
            PrepareCurrentSource(0);
            return;
        }
        if (!_engine.IsPlaying && ReopenAfterPause()) return;
        _engine.SetPlayWhenReady(!_engine.IsPlaying);
    }

    private bool ReopenAfterPause()
    {
        // Lifted arithmetic makes pausedFor null when no pause was recorded. Only VOD or episodes
        // in Ready or Buffering are considered.
        long? pausedFor = Environment.TickCount64 - _pausedAt;
        var vodLike = _state.Value.Item is PlaybackItem.Vod or PlaybackItem.SeriesEpisode;
        if (!vodLike || _engine.State is not EngineState.Ready and not EngineState.Buffering) return false;
        if (!PauseResume.ReopenOnResume(false, _engine.IsSeekable, pausedFor))
        {
            // When no reopen is needed, a pause may still arm the quiet window, so an early end
            // shortly after resuming reconnects silently.
            if (PauseResume.QuietReconnectAfter(pausedFor))
                _quietReconnectUntil = Environment.TickCount64 + PauseResume.QuietReconnectWindowMs;
            return false;
        }
        AppLog.I(Tag, $"Nastavak poslije pauze od {pausedFor / 1000} s — izvor se otvara ponovo od iste pozicije");
        _retryJob.Cancel();
        // Any pending retry is cancelled so it cannot reopen the source a second time.
        PrepareCurrentSource(_engine.Position);
        return true;
    }

    /// Pomak unaprijed / unatrag; live stream se ne premotava.
    public void SeekBy(long deltaMs)
    {
        // Seeks relative to the current position, clamped to 0 and to the duration. An unknown
        // duration of 0 or less has no upper limit.
        if (!SeekAllowed()) return;
        var duration = _engine.Duration > 0 ? _engine.Duration : long.MaxValue;
        SeekToAllowed(Math.Clamp(_engine.Position + deltaMs, 0, duration));
    }

    /// Skok na zadanu poziciju.
    public void SeekTo(long positionMs)
    {
        // Negative targets become 0, with no upper clamp.
        if (SeekAllowed()) SeekToAllowed(Math.Max(0, positionMs));
    }

    private void SeekToAllowed(long positionMs)
    {
        var state = _engine.State;
        // An idle or ended engine cannot seek, so the source is reopened at the target and any
        // next-episode countdown is cancelled.
        if (state is EngineState.Idle or EngineState.Ended)
        {
            Update(st => st with { Status = new PlayerStatus.Loading() });
            _endJob.Cancel();
            PrepareCurrentSource(positionMs);
            return;
        }
        _engine.SeekTo(positionMs);
        // Resetting the stall clock stops Tick from reading a deliberate jump as a frozen
        // position.
        _lastPositionAt = Environment.TickCount64;
        // A seek while paused restarts the pause measurement from now.
        if (!_engine.PlayWhenReady && _pausedAt.HasValue) _pausedAt = Environment.TickCount64;
    }

    private bool SeekAllowed()
    {
        // Live items and an empty engine never seek. An ended engine is allowed because
        // SeekToAllowed reopens it. The unsupported notice appears only while Ready.
        if (_state.Value.IsLive || !_engine.HasMedia) return false;
        if (_engine.IsSeekable || _engine.State == EngineState.Ended) return true;
        if (_engine.State == EngineState.Ready) ShowNotice(PlayerNotice.SeekUnsupported);
        return false;
    }

    /// Javlja ako izvor ne dopušta nastavak od tražene pozicije.
    private void CheckResumeSupported()
    {
        // One-shot: the requested start is zeroed on first Ready. A positive start on an
        // unseekable non-live source shows a notice.
        var requested = _requestedStartMs;
        _requestedStartMs = 0;
        if (requested > 0 && !_state.Value.IsLive && !_engine.IsSeekable)
            ShowNotice(PlayerNotice.ResumeUnsupported);
    }

    private void ShowNotice(PlayerNotice notice)
    {
        // Shows the notice for 4 s.
        Update(st => st with { Notice = notice });
        _noticeJob.Launch(async ct =>
        {
            await Task.Delay(4000, ct);
            Update(st => st with { Notice = null });
        });
    }

    public void PlayNextEpisode()
    {
        if (_state.Value.NextEpisode is { } next) PlayEpisode(next);
    }

    public void PlayPreviousEpisode()
    {
        if (_state.Value.PreviousEpisode is { } previous) PlayEpisode(previous);
    }

    /// <summary>Plays an episode of the playing series from its start.</summary>
    public void PlayEpisode(Episode episode)
    {
        // Requires loaded series details. The episode is played from 0 and any auto-play countdown
        // is cancelled.
        if (_seriesDetails?.Series is not { } series) return;
        _endJob.Cancel();
        _playJob.Launch(ct => Play(new PlaybackItem.SeriesEpisode(episode, series), 0, ct));
    }

    /// <summary>Stops the countdown to the next episode, while the viewer picks one.</summary>
    public void HoldAutoPlay() => _endJob.Cancel();

    /// <summary>Watch progress of the series' episodes by episode id.</summary>
    public IObservable<IReadOnlyDictionary<long, WatchEntry>> EpisodeProgress(long seriesId) =>
        _s.History.EpisodesOfSeries(seriesId);

    /// Dodaje ili uklanja trenutni kanal ili film iz favorita.
    public void ToggleFavorite()
    {
        var item = _state.Value.Item;
        // Only live channels and movies can be favorites. Other items do nothing.
        Favorite? favorite = item switch
        {
            PlaybackItem.Live l => new Favorite(ContentType.Live, l.Channel.StreamId, l.Channel.Name,
                l.Channel.Logo, l.Channel.CategoryId),
            PlaybackItem.Vod v => new Favorite(ContentType.Movie, v.Movie.StreamId, v.Movie.Name,
                v.Movie.Poster, v.Movie.CategoryId),
            _ => null
        };
        if (favorite == null) return;
        // A new job that Close does not cancel. The flag is updated only if the same item is still
        // playing.
        new UiJob(Tag).Launch(async _ =>
        {
            var nowFavorite = await _s.Favorites.Toggle(favorite);
            if (_state.Value.Item == item)
                Update(st => st with { IsFavorite = nowFavorite });
        });
    }

    public void SetResizeMode(ResizeMode mode)
    {
        // Applied to the UI at once, persisted through AppScope and confirmed with a notice.
        Update(st => st with { ResizeMode = mode });
        AppScope.Launch(_ => _s.Prefs.SetResizeMode(mode), Tag);
        ShowNotice(PlayerNotice.Aspect);
    }

    public void CycleResizeMode()
    {
        // Cycles Fit, Fill, Zoom. Any other mode goes back to Fit.
        SetResizeMode(_state.Value.ResizeMode switch
        {
            ResizeMode.Fit => ResizeMode.Fill,
            ResizeMode.Fill => ResizeMode.Zoom,
            _ => ResizeMode.Fit
        });
    }

    public void SelectAudio(EngineTrack option)
    {
        // A track that disappeared after a track change is ignored. A valid choice is remembered
        // for OnEngineTracks.
        if (_engine.Tracks.Audio.All(t => t.Id != option.Id))
        {
            AppLog.W(Tag, "Izabrana traka više ne postoji — izbor preskočen");
            return;
        }
        _engine.SelectAudio(option.Id);
        _chosenAudioId = option.Id;
    }

    public void SelectSubtitle(EngineTrack? option)
    {
        // null means subtitles off, saved as a preference. A still-present track turns them on and
        // is remembered.
        if (option == null)
        {
            _engine.SelectSubtitle(-1);
            Update(st => st with { SubtitlesOff = true });
            AppScope.Launch(_ => _s.Prefs.SetSubtitlesEnabled(false), Tag);
        }
        else if (_engine.Tracks.Text.Any(t => t.Id == option.Id))
        {
            Update(st => st with { SubtitlesOff = false });
            _engine.SelectSubtitle(option.Id);
            _chosenTextId = option.Id;
            AppScope.Launch(_ => _s.Prefs.SetSubtitlesEnabled(true), Tag);
        }
        else AppLog.W(Tag, "Izabrani titl više ne postoji — izbor preskočen");
    }

    // ─── Spremanje pozicije ─────

    /// Sprema napredak filma ili epizode.
    private void SavePosition(bool markWatched = false, bool sendNow = false)
    {
        // Only movies and episodes with a known positive duration, and not adult items, are
        // recorded. markWatched stores the full duration as the position.
        var item = _state.Value.Item;
        if (item == null || item is PlaybackItem.Live or PlaybackItem.Catchup) return;
        if (_s.Parental.IsAdult(item)) return;
        var duration = _engine.Duration;
        if (duration <= 0) return;
        var position = markWatched ? duration : _engine.Position;
        // A position PlaybackProgress rejects is not written, but sendNow still flushes sync.
        if (!markWatched && !PlaybackProgress.ShouldPersist(position, duration)) { if (sendNow) _s.Sync.FlushNow(); return; }

        var now = Clock.Now;
        WatchEntry? entry = item switch
        {
            PlaybackItem.Vod v => new WatchEntry(ContentType.Movie, v.Movie.StreamId, v.Movie.Name,
                v.Movie.Poster, position, duration, now, ContainerExt: v.Movie.ContainerExt),
            PlaybackItem.SeriesEpisode e => new WatchEntry(ContentType.Episode, e.Episode.Id,
                $"{e.Series.Name} · {TextUtil.EpisodeCode(e.Episode.Season, e.Episode.EpisodeNum)} {e.Episode.Title}",
                e.Episode.Image ?? e.Series.Cover, position, duration, now, e.Series.SeriesId,
                e.Episode.Season, e.Episode.EpisodeNum, e.Episode.ContainerExt),
            _ => null
        };
        if (entry == null) return;
        // A repeat that _saves rejects skips the history write. Otherwise the write runs on
        // AppScope and flushes afterwards when sendNow is set.
        if (!_saves.ShouldSave(entry.Type, entry.ItemId, position, duration))
        {
            if (sendNow) _s.Sync.FlushNow();
            return;
        }
        var s = _s;
        AppScope.Launch(async _ =>
        {
            await s.History.Record(entry);
            if (sendNow) s.Sync.FlushNow();
        }, Tag);
    }

    // ─── Izlazak i pozadina ──────

    public void PrepareExitToList() =>
        _exitingToPreview = _route.Preview && _state.Value.IsLive
            && _state.Value.Status is not PlayerStatus.Failed;

    /// <summary>
    /// Saves and flushes progress, then stops live streams or pauses VOD. It is skipped when
    /// leaving for a live preview.
    /// </summary>
    public void OnBackground()
    {
        if (_exitingToPreview || _closed) return;
        // Remembers whether playback should resume. A failed screen is never resumed.
        _wasPlayingBeforeBackground = _engine.PlayWhenReady && _state.Value.Status is not PlayerStatus.Failed;
        SavePosition(sendNow: true);
        _retryJob.Cancel();
        _stallJob.Cancel();
        if (_state.Value.IsLive) _engine.Stop(); else _engine.SetPlayWhenReady(false);
    }

    /// <summary>
    /// Live is reopened at 0. An idle VOD engine is reopened at its position. Otherwise it resumes,
    /// possibly by reopening after a long pause.
    /// </summary>
    public void OnForeground()
    {
        if (!_wasPlayingBeforeBackground || _closed) return;
        _wasPlayingBeforeBackground = false;
        if (_state.Value.Status is PlayerStatus.Failed) return;
        if (_state.Value.IsLive) PrepareCurrentSource(0);
        else if (_engine.State == EngineState.Idle) PrepareCurrentSource(_engine.Position);
        else if (!ReopenAfterPause()) _engine.SetPlayWhenReady(true);
    }

    // ─── Vanjski player ───

    public void ExternalLaunchFailed()
    {
        // Falls back to the built-in engine and loads the route again from the start.
        _externalProgram = null;
        ShowNotice(PlayerNotice.ExternalMissing);
        _playJob.Launch(Start);
    }

    // ─── Zatvaranje reprodukcije   ─────

    /// Zatvara player; pri povratku na pregled vraća live stream koji se nastavlja.
    public LiveHandoff? Close()
    {
        // Saves before _closed is set, then cancels jobs, stops timers and detaches. A live
        // preview exit with an open engine and a valid source returns a handoff with the current
        // health and decoding. Otherwise the engine is stopped.
        if (_closed) return null;
        SavePosition(sendNow: true);
        _closed = true;
        _s.NowPlaying.Set(null);
        foreach (var job in new[] { _playJob, _retryJob, _zapJob, _numberJob, _epgJob, _stallJob, _noticeJob, _endJob })
            job.Cancel();
        _saveTimer.Stop();
        _tickTimer.Stop();
        _engine.Detach(this);
        if (_exitingToPreview && _state.Value.Item is PlaybackItem.Live live && _engine.State != EngineState.Idle
            && _sourceIndex < _sources.Count)
            return new LiveHandoff(live.Channel, _sources, _sourceIndex, _health, _software);
        _engine.Stop();
        return null;
    }
}
