/*
 * Wraps LibVLC as a playback engine whose player is touched only by one dedicated worker thread,
 * while the public API is called from the UI thread. Each public command updates UI-side state at
 * once and queues a job that runs the matching LibVLC call on the worker. VLC events go back to
 * the UI as messages tagged with a session number; any message whose session differs from the
 * current one is dropped, so a stale source cannot change state. Position and duration are shared
 * through volatile fields, and the error log and last HTTP status are shared under a lock.
 */
using System.Collections.Concurrent;

using System.Globalization;

using LibVLCSharp.Shared;

using LibVLCSharp.Platforms.Windows;

using Microsoft.UI.Dispatching;

using PelnoFen.Core.Common;


using PelnoFen.Core.Net;

using PelnoFen.Core.Playback;

using PelnoFen.Core.Settings;


namespace PelnoFen.App.Ui.Player;

/// <summary>LibVLC pod istim ugovorom kao Android.</summary>
/// <remarks>
/// Rad ide na svojoj niti (VLC se na Windowsu kači na UI-nit) — player dira samo tu nit,
/// UI se javlja porukama. Svaka promena izvora diže novu generaciju: kasne poruke stare su
/// i otpadaju, kao „token" na Androidu.
/// </remarks>
public sealed class PlaybackEngine : IDisposable
{
    private const string Tag = "Player";

    /// <summary>
    /// Queue for the UI thread; every VLC event, track list and player hand-off reaches the UI
    /// through it.
    /// </summary>
    private readonly DispatcherQueue _ui;
    /// <summary>
    /// Jobs for the worker thread, which runs them one at a time in the order they were added.
    /// </summary>
    private readonly BlockingCollection<Action> _jobs = new();
    /// <summary>
    /// Set once the first LibVLC creation attempt has finished, whether it succeeded or not, so
    /// queued jobs can start running.
    /// </summary>
    private readonly ManualResetEventSlim _created = new(false);
    private readonly Thread _worker;

    private LibVLC? _vlc;
    private MediaPlayer? _player;
    private Media? _media;
    /// <summary>
    /// Options handed over by the VideoView when it initializes; they are read back under _logLock
    /// and form the base of every LibVLC argument list.
    /// </summary>
    private string[]? _swapChainOptions;
    /// <summary>
    /// _vlcStyle is the subtitle style built into the current LibVLC instance, and _wantedStyle is
    /// the requested one; when they differ, the next open rebuilds LibVLC.
    /// </summary>
    private SubtitleStyle _vlcStyle;
    private SubtitleStyle _wantedStyle;
    /// <summary>
    /// Session of the source the worker last opened or stopped; every posted event carries it.
    /// </summary>
    private volatile int _workerSession;
    private EngineSource? _openSource; // poslednji otvoreni izvor — prisilno obnavljanje ga ponovo otvara

    // Pozicija i trajanje — piše ih vlc nit, UI nit ih čita (kao Android AtomicLong).
    private long _timeMs;
    /// <summary>
    /// -1 means the length is not known yet; it is reset to -1 on each new source.
    /// </summary>
    private long _lengthMs = -1;
    private volatile bool _seekable;
    private volatile bool _buffering;

    // Dijagnostika poslednjeg izvora (vlc nit piše, UI čita — uvek pod bravom).
    private readonly object _logLock = new();
    private readonly List<string> _log = [];
    /// <summary>
    /// HTTP status parsed from the most recent VLC warning or error line; it is reported with an
    /// error.
    /// </summary>
    private int? _lastHttpStatus;

    // Statistika: po mediji pamtimo poslednju vrednost demux brojača i sabiramo priraštaje,
    // da zbir raste kroz ceo izvor.
    private Media? _statsMedia;
    /// <summary>
    /// Last raw demux byte counter that was read, and the running total built from its increments.
    /// </summary>
    private int _readRaw;
    private long _readTotal;

    private enum Ev
    {
        Opening, Buffering, Buffered, Playing, Paused, Stopped, Ended, Error, Tracks,
        FirstFrame,
    }

    private int _volume = 100;
    private bool _muted;
    private (ResizeMode Mode, int Num, int Den) _aspect = (ResizeMode.Fit, 0, 0);

    /// <summary>
    /// UI-side session counter, incremented on each Prepare and Stop; OnEvent and PostTracks
    /// compare against it to drop late messages.
    /// </summary>
    private int _session;
    private IEngineClient? _client;
    /// <summary>
    /// True between VLC's Playing event and a later Paused, Stopped, Ended or Error event.
    /// </summary>
    private bool _vlcPlaying;
    private DispatcherQueueTimer? _tracksTimer;

    public EngineTracks Tracks { get; private set; } = EngineTracks.Empty;

    public PlaybackEngine(DispatcherQueue ui, SubtitleStyle subtitles, int volume)
    {
        _ui = ui;
        _wantedStyle = subtitles;
        // An input of 150 is stored as 100, and -5 as 0.
        _volume = Math.Clamp(volume, 0, 100);

        View = new VideoView
        {
            // Ne krade kontrole: dodir i fokus ostaju aplikaciji (overlay, daljinski, dugmad).
            IsHitTestVisible = false,
            IsTabStop = false,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch,
        };
        // The VideoView provides its swap chain options only when it initializes, so LibVLC is
        // created from this event and not from the constructor.
        View.Initialized += (_, e) => OnViewInitialized(e.SwapChainOptions);

        // A background thread, so it does not keep the process alive; its loop waits for jobs
        // until Dispose completes the queue.
        _worker = new Thread(WorkLoop) { IsBackground = true, Name = "LibVLC" };
        _worker.Start();
    }

    /// <summary>Površina na koju VLC crta — UI je stavlja u svoj prikaz.</summary>
    public VideoView View { get; }

    public EngineState State { get; private set; } = EngineState.Idle;
    public bool PlayWhenReady { get; private set; }

    /// <summary>
    /// Reports playback only when the engine is Ready, VLC has reported Playing and the user wants
    /// playback; buffering or a pause request each make it false.
    /// </summary>
    public bool IsPlaying => State == EngineState.Ready && _vlcPlaying && PlayWhenReady;

    /// <summary>Poslednji odbroj — iz UI niti, kao i na Androidu.</summary>
    public long Position => Math.Max(0L, Volatile.Read(ref _timeMs));

    /// <summary>
    /// -1 while the length is unknown.
    /// </summary>
    public long Duration => Volatile.Read(ref _lengthMs);
    public bool IsSeekable => _seekable;
    public bool HasMedia { get; private set; }
    public int SourceSession => _session;
    public int Volume => _volume;
    public bool Muted => _muted;

    public void Attach(IEngineClient client) => _client = client;

    /// <summary>
    /// Clears the client only when it is the current owner, so an earlier client cannot detach a
    /// client attached later.
    /// </summary>
    public void Detach(IEngineClient client)
    {
        if (ReferenceEquals(_client, client))
            _client = null;
    }

    public bool IsOwnedBy(IEngineClient client) => ReferenceEquals(_client, client);

    /// <summary>Novi izvor — počinje da se učitava odmah.</summary>
    public void Prepare(EngineSource source)
    {
        // Moving to a new session here makes every event still queued from the previous source
        // fail the session check in OnEvent.
        int session = ++_session;
        _vlcPlaying = false;
        PlayWhenReady = true;
        HasMedia = true;
        // Position and duration are reset on the UI side at once, so the UI shows the start point
        // before the worker opens the media.
        Volatile.Write(ref _timeMs, source.StartMs);
        Volatile.Write(ref _lengthMs, -1);
        Tracks = EngineTracks.Empty;
        SetState(EngineState.Buffering);

        Enqueue(() => OpenOnWorker(source, session));
    }
    public void Stop()
    {
        // Stop also starts a new session, so events the old media still posts are dropped on
        // arrival.
        int session = ++_session;
        _vlcPlaying = false;
        PlayWhenReady = false;
        HasMedia = false;
        Tracks = EngineTracks.Empty;
        SetState(EngineState.Idle);

        Enqueue(() =>
        {
            if (_player is null) return;
            _player.Stop();
            // The worker session is set only after the player has stopped, so later posts carry
            // the new session.
            _workerSession = session;
            _media?.Dispose();
            _media = null;
        });
    }

    public void SetPlayWhenReady(bool play)
    {
        // Repeated calls with the same value do nothing, so no job is queued and no notification
        // is sent.
        if (PlayWhenReady == play)
            return;
        PlayWhenReady = play;
        Enqueue(() => _player?.SetPause(!play));
        // The client is told at once, because IsPlaying depends on PlayWhenReady without waiting
        // for VLC.
        _client?.OnEngineState(State, IsPlaying);
    }

    public void SeekTo(long positionMs)
    {
        // Storing the target at once lets Position show it before VLC sends its next TimeChanged.
        Volatile.Write(ref _timeMs, positionMs);
        Enqueue(() =>
        {
            if (_player is not null)
                _player.Time = positionMs;
        });
    }

    public void SetVolume(int volume)
    {
        _volume = Math.Clamp(volume, 0, 100);
        // Raising the volume above 0 also unmutes; setting it to 0 leaves the muted flag as it
        // was.
        if (_volume > 0)
            _muted = false;
        Enqueue(ApplyVolume);
    }

    public void SetMuted(bool muted)
    {
        _muted = muted;
        Enqueue(ApplyVolume);
    }

    /// <summary>
    /// Razmera se računa iz veličine prikaza u fizičkim pikselima.
    /// </summary>
    public void SetResize(ResizeMode mode, double width, double height)
    {
        // Converts view size to physical pixels: for example, 1280 by 720 at scale 1.5 becomes
        // 1920 by 1080, which ApplyAspect turns into the ratio "1920:1080".
        double scale = View.XamlRoot?.RasterizationScale ?? 1;
        var aspect = (mode, (int)Math.Round(width * scale), (int)Math.Round(height * scale));
        Enqueue(() =>
        {
            // The comparison runs on the worker, so repeated resize calls with the same mode and
            // size do not touch the player.
            if (aspect == _aspect)
                return;
            _aspect = aspect;
            ApplyAspect();
        });
    }

    public void SelectAudio(int id) => Enqueue(() =>
    {
        _player?.SetAudioTrack(id);
        // Sends an updated track list right away so the selected flag follows the choice; it is
        // tagged with the worker session and dropped if a newer source has started.
        PostTracks(_workerSession);
    });

    public void SelectSubtitle(int id) => Enqueue(() =>
    {
        _player?.SetSpu(id);
        PostTracks(_workerSession);
    });

    /// <summary>
    /// Only records the style; it takes effect when the next OpenOnWorker finds it differs from the
    /// one built into LibVLC.
    /// </summary>
    public void SetSubtitleStyle(SubtitleStyle style) => Enqueue(() => _wantedStyle = style);

    /// <summary>
    /// Prikazane, izgubljene i dekodirane slike, plus ukupno pročitani bajtovi tekućeg izvora.
    /// </summary>
    public Task<EngineStats?> Stats()
    {
        // Continuations run asynchronously, so code awaiting the result does not run on the LibVLC
        // worker thread.
        var tcs = new TaskCompletionSource<EngineStats?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(() =>
        {
            try
            {
                if (_media is null)
                {
                    tcs.TrySetResult(null);
                    return;
                }
                MediaStats s = _media.Statistics;

                // A different media object means a new source, so the running byte total starts
                // again from zero.
                if (!ReferenceEquals(_statsMedia, _media))
                {
                    _statsMedia = _media;
                    _readRaw = 0;
                    _readTotal = 0;
                }
                // The difference is computed as an int and read as uint, so in the default
                // unchecked context the increment stays non-negative even when the raw counter
                // wraps past int.MaxValue.
                _readTotal += (uint)(s.DemuxReadBytes - _readRaw);
                _readRaw = s.DemuxReadBytes;

                // The worker session is included so the caller can tell which source the numbers
                // belong to.
                tcs.TrySetResult(new EngineStats(
                    s.DisplayedPictures, s.LostPictures, s.DecodedVideo, _readTotal, _workerSession));
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });
        return tcs.Task;
    }

    /// <summary>
    /// Stvarni snimak video strima — VLC poznaje kontejner i codec kroz sve protokole, pa je ovo
    /// jači nalaz od bajt-prefiksa na Androidu.
    /// </summary>
    public Task<string> VideoInfo()
    {
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(() =>
        {
            try
            {
                // MediaTrack is a struct, so the type check below tells a real video track from
                // the default value returned when none is found.
                MediaTrack video = _media?.Tracks.FirstOrDefault(t => t.TrackType == TrackType.Video)
                    ?? default(MediaTrack);
                // With no media or no video track, the result is the placeholder "-".
                if (video.TrackType != TrackType.Video)
                {
                    tcs.TrySetResult("-");
                    return;
                }

                VideoTrack v = video.Data.Video;
                tcs.TrySetResult(string.Create(
                    CultureInfo.InvariantCulture,
                    $"{FourCc(video.Codec)} {v.Width}x{v.Height} {v.FrameRateNum}/{v.FrameRateDen}"));
            }
            catch (Exception ex)
            {
                // Failures become the exception type name as a result, so the returned task does
                // not fault.
                tcs.TrySetResult(ex.GetType().Name);
            }
        });
        return tcs.Task;
    }

    /// <summary>VLC pakuje fourcc u uint32_t u memoriji — okteti su ASCII, „avc1" stvarno stoji u bajtima.</summary>
    private static string FourCc(uint code) => new string([.. BitConverter.GetBytes(code)
        .Select(b => b is >= 32 and < 127 ? (char)b : '?')]).Trim();

    /// <summary>
    /// After Dispose the job is dropped silently, so a task from Stats or VideoInfo queued then is
    /// never completed.
    /// </summary>
    private void Enqueue(Action job)
    {
        if (_jobs.IsAddingCompleted)
            return;
        try
        {
            _jobs.Add(job);
        }
        catch (InvalidOperationException)
        {
            // Dispose je zatvorio red između provere i dodavanja.
        }
    }

    /// <summary>
    /// Runs jobs one by one until Dispose completes the queue and the remaining jobs are drained.
    /// </summary>
    private void WorkLoop()
    {
        foreach (Action job in _jobs.GetConsumingEnumerable())
        {
            try
            {
                // Before LibVLC exists, each job waits up to 10 seconds for creation; if creation
                // has not finished by then, the job is skipped. Once creation has finished, jobs
                // run even if it failed, and each one handles a null player itself.
                if (_player is null && !_created.Wait(TimeSpan.FromSeconds(10)))
                    continue;
                job();
            }
            catch (Exception ex)
            {
                AppLog.W(Tag, "Komanda playeru nije izvršena", ex);
            }
        }
    }

    /// <summary>
    /// Runs on the thread pool so that building LibVLC does not block the UI thread.
    /// </summary>
    private void OnViewInitialized(string[] swapChainOptions)
    {
        _ = Task.Run(() =>
        {
            lock (_logLock)
                _swapChainOptions = swapChainOptions;

            if (_created.IsSet)
            {
                // Oblik ekrana se promenio — LibVLC ne podržava menjanje opcija na postojećem
                // playeru, pa ga zatvaramo i pravimo novog nad istom površinom (retko, samo na promenu oblika).
                Enqueue(() => Recreate(force: true));
                return;
            }

            try
            {
                CreateVlc();
            }
            catch (Exception ex)
            {
                AppLog.E(Tag, "LibVLC nije pokrenut", ex);
            }
            finally
            {
                // Set in finally so that a failed creation still releases jobs waiting in WorkLoop
                // instead of leaving each one to wait 10 seconds.
                _created.Set();
            }

            // The player is attached to the view on the UI thread; it may be null if creation
            // failed.
            _ui.TryEnqueue(() => View.MediaPlayer = _player);
        });
    }

    private void CreateVlc()
    {
        string[] swapChainOptions;
        // The swap chain options may be replaced by a later view initialization, so they are read
        // under the same lock that guards their write.
        lock (_logLock)
            swapChainOptions = _swapChainOptions ?? [];

        SubtitleStyle style = _wantedStyle;
        // The swap chain options come first, followed by fixed options that turn off on-screen
        // text, Lua and external subtitle lookup.
        var opts = new List<string>(swapChainOptions)
        {
            "--no-osd", "--no-video-title-show", "--no-snapshot-preview", "--no-sub-autodetect-file",
            "--no-lua",
            "--network-caching=1500",

            // Video zaostaje? Zakasneli frejmovi se odbacuju i preskaču.
            "--drop-late-frames", "--skip-frames",
        };
        opts.AddRange(SubtitleOptions(style));

        try
        {
            _vlc = new LibVLC(false, [.. opts]);
        }
        catch (LibVLCSharp.Shared.VLCException ex)
        {
            // Nije sve podržano na svakoj build-u — VLC odbija nepoznat argument bez razloga.
            AppLog.W(Tag, "LibVLC ne prihvata opcije — pokretanje s osnovnim", ex);
            // The fallback keeps only the swap chain options, so the subtitle style is not
            // applied, but _vlcStyle below still records it, so no rebuild is attempted for it.
            _vlc = new LibVLC(false, swapChainOptions);
        }
        // VLC log lines feed the error list and HTTP status used by Failure.
        _vlc.Log += OnVlcLog;
        _player = new MediaPlayer(_vlc)
        {
            EnableKeyInput = false,
            EnableMouseInput = false,
        };
        // Key and mouse input are turned off above so the app keeps control; Hook then routes
        // player events to the UI.
        Hook(_player);
        _vlcStyle = style;
        ApplyVolume();
        AppLog.I(Tag, "LibVLC " + _vlc.Version + " spreman");
    }

    /// <summary>
    /// Boja titla je RGB, skala u procentima (100 = VLC default). Pozadina ima više nivoa —
    /// bez pozadine titl nosi outline i senku.
    /// </summary>
    private static IEnumerable<string> SubtitleOptions(SubtitleStyle style)
    {
        // Masks off the alpha byte, leaving only the 24-bit RGB value that VLC takes as a decimal
        // number.
        uint rgb = PrefKeys.Argb(style.Color) & 0xFFFFFFu;
        // The scale is a percentage clamped to 10 through 500, so 5 becomes 10 and 800 becomes
        // 500.
        yield return "--sub-text-scale=" + Math.Clamp(style.Percent, 10, 500)
            .ToString(CultureInfo.InvariantCulture);
        yield return "--freetype-color=" + rgb.ToString(CultureInfo.InvariantCulture);
        yield return "--freetype-background-color=0";
        // Any background value other than None and Semi gets a fully opaque box with no outline
        // and no shadow.
        switch (style.Background)
        {
            case SubtitleBackground.None:
                yield return "--freetype-background-opacity=0";
                yield return "--freetype-outline-thickness=4";
                yield return "--freetype-shadow-opacity=128";
                break;
            case SubtitleBackground.Semi:
                yield return "--freetype-background-opacity=153"; // 60%
                yield return "--freetype-outline-thickness=2";
                yield return "--freetype-shadow-opacity=128";
                break;
            default:
                yield return "--freetype-background-opacity=255";
                yield return "--freetype-outline-thickness=0";
                yield return "--freetype-shadow-opacity=0";
                break;
        }
    }

    /// <summary>
    /// Without force, the rebuild happens only when the requested subtitle style differs from the
    /// one built in and a LibVLC instance exists; a forced call always rebuilds.
    /// </summary>
    private void Recreate(bool force = false)
    {
        if (!force && (_vlcStyle == _wantedStyle || _vlc is null))
            return;

        bool wasOpen = State is EngineState.Buffering or EngineState.Ready; // pre nego što Stop javi Idle
        (MediaPlayer? oldPlayer, LibVLC? oldVlc, Media? oldMedia) = (_player, _vlc, _media);
        _media = null;
        _player = null;
        _vlc = null;
        try
        {
            oldPlayer?.Stop();
            oldPlayer?.Dispose();
            oldMedia?.Dispose();
            // The log handler is removed before disposal so the old instance stops writing into
            // the shared log.
            if (oldVlc is not null)
                oldVlc.Log -= OnVlcLog;
            oldVlc?.Dispose();
        }
        catch (Exception ex)
        {
            AppLog.W(Tag, "Stari LibVLC nije zatvoren", ex);
        }

        // The new instance is built with the current swap chain options and style, and the new
        // player is then handed to the view on the UI thread.
        CreateVlc();
        MediaPlayer? player = _player;
        _ui.TryEnqueue(() => View.MediaPlayer = player);

        // Novi player nema mediju: ono što je išlo otvara se ponovo, tamo gde je stalo.
        if (force && wasOpen && oldMedia is not null && _openSource is { } open)
        {
            OpenOnWorker(open.Live ? open : open with { StartMs = Math.Max(0, Volatile.Read(ref _timeMs)) }, _workerSession);
            // The source is reopened with Play, so a paused engine is paused again to match
            // PlayWhenReady.
            if (!PlayWhenReady) _player?.SetPause(true);
        }
    }

    private void OpenOnWorker(EngineSource source, int session)
    {
        // A subtitle style change is applied here by rebuilding LibVLC before the new media is
        // created.
        if (_vlcStyle != _wantedStyle)
            Recreate();
        if (_vlc is null || _player is null)
            return;

        var media = new Media(_vlc, source.Source.Url, FromType.FromLocation);
        media.AddOption(":http-user-agent=" + StreamUserAgent.Value);
        // Live sources get 1500 ms of network cache and other sources 4000 ms; a start of 90500 ms
        // is passed as ":start-time=90.5".
        media.AddOption(":network-caching=" + (source.Live ? 1500 : 4000).ToString(CultureInfo.InvariantCulture));
        if (source.StartMs > 0)
            media.AddOption(":start-time=" + (source.StartMs / 1000.0).ToString("0.###", CultureInfo.InvariantCulture));
        if (source.Software)
            media.AddOption(":avcodec-hw=none");

        // Diagnostics from the previous source are cleared so a later error reports only this
        // source.
        lock (_logLock)
        {
            _log.Clear();
            _lastHttpStatus = null;
        }
        Volatile.Write(ref _timeMs, source.StartMs);
        Volatile.Write(ref _lengthMs, -1);
        _seekable = false;
        // Starts as buffering, so the Buffering handler stays silent until the cache first reaches
        // 100% and then posts Buffered.
        _buffering = true;

        // The old media is disposed only after the player has switched to the new one.
        Media? old = _media;
        _player.Media = media;
        _media = media;
        old?.Dispose();
        // From here on, events posted by the player carry this source's session.
        _workerSession = session;
        _openSource = source;

        // The current aspect and volume settings are applied again to the new media before
        // playback starts.
        ApplyAspect();
        ApplyVolume();
        _player.Play();
    }

    private void ApplyVolume()
    {
        if (_player is null)
            return;
        _player.Mute = _muted;
        _player.Volume = _volume;
    }

    private void ApplyAspect()
    {
        if (_player is null)
            return;

        (ResizeMode mode, int num, int den) = _aspect;
        // The ratio is set only when both sides are positive; otherwise it is null, which leaves
        // VLC's default.
        string? ratio = num > 0 && den > 0 ? $"{num}:{den}" : null;
        switch (mode)
        {
            // Fill stretches the video to the view ratio; Zoom crops the video to that ratio; any
            // other mode clears both and shows the whole frame.
            case ResizeMode.Fill:
                _player.CropGeometry = null;
                _player.AspectRatio = ratio;
                break;
            case ResizeMode.Zoom:
                _player.AspectRatio = null;
                _player.CropGeometry = ratio;
                break;
            default:
                _player.AspectRatio = null;
                _player.CropGeometry = null;
                break;
        }
    }

    private void Hook(MediaPlayer p)
    {
        p.Opening += (_, _) => Post(Ev.Opening);
        // Only changes between buffering (cache below 100) and buffered are posted: cache readings
        // of 20, 60 and 100 after an open produce a single Buffered.
        p.Buffering += (_, e) =>
        {
            bool buffering = e.Cache < 100f;
            if (buffering == _buffering)
                return;
            _buffering = buffering;
            Post(buffering ? Ev.Buffering : Ev.Buffered);
        };
        p.Playing += (_, _) => Post(Ev.Playing);
        p.Paused += (_, _) => Post(Ev.Paused);
        p.Stopped += (_, _) => Post(Ev.Stopped);
        p.EndReached += (_, _) => Post(Ev.Ended);
        p.EncounteredError += (_, _) => Post(Ev.Error, Failure());
        // Time, length and seekable are written straight to shared fields without a UI message;
        // the UI reads them when it needs them.
        p.TimeChanged += (_, e) => Volatile.Write(ref _timeMs, e.Time);
        p.LengthChanged += (_, e) => Volatile.Write(ref _lengthMs, e.Length);
        p.SeekableChanged += (_, e) => _seekable = e.Seekable != 0;
        // Each elementary stream change only posts a request; ScheduleTracks on the UI merges a
        // burst of them.
        p.ESAdded += (_, _) => Post(Ev.Tracks);
        p.ESDeleted += (_, _) => Post(Ev.Tracks);
        p.ESSelected += (_, _) => Post(Ev.Tracks);
        // A positive video output count is taken as the first frame being shown.
        p.Vout += (_, e) =>
        {
            if (e.Count > 0)
                Post(Ev.FirstFrame);
        };
    }

    private void OnVlcLog(object? sender, LogEventArgs e)
    {
        // Only warnings and errors are kept. The HTTP status is taken from either level, while
        // only errors enter the list, which keeps the newest 40 lines.
        if (e.Level < LogLevel.Warning)
            return;
        string message = e.Message;
        if (string.IsNullOrEmpty(message))
            return;
        lock (_logLock)
        {
            if (PlaybackErrorPolicy.HttpStatusOf(message) is { } status)
                _lastHttpStatus = status;
            if (e.Level == LogLevel.Error)
            {
                if (_log.Count >= 40)
                    _log.RemoveAt(0);
                _log.Add(message);
            }
        }
    }

    /// <summary>
    /// Copies the error list under the lock, so the failure keeps its own snapshot while VLC keeps
    /// logging.
    /// </summary>
    private EngineFailure Failure()
    {
        lock (_logLock)
            return new EngineFailure(_lastHttpStatus, [.. _log]);
    }

    private void Post(Ev ev, EngineFailure? failure = null)
    {
        // The session is read when the event fires on the worker, not when it is handled on the
        // UI.
        int session = _workerSession;
        _ui.TryEnqueue(() => OnEvent(session, ev, failure));
    }

    private void OnEvent(int session, Ev ev, EngineFailure? failure)
    {
        // Messages from a source that Prepare or Stop has replaced are dropped here.
        if (session != _session)
            return;

        switch (ev)
        {
            case Ev.Opening:
                SetState(EngineState.Buffering);
                break;
            case Ev.Buffering:
                // A buffering report after the end does not move the engine out of Ended.
                if (State != EngineState.Ended)
                    SetState(EngineState.Buffering);
                break;
            case Ev.Buffered:
                // Buffered leads to Ready only from Buffering, so it cannot override Idle or
                // Ended.
                if (State == EngineState.Buffering)
                    SetState(EngineState.Ready);
                break;
            case Ev.Playing:
                // While still buffering, the state stays Buffering, but the client is notified
                // because IsPlaying may have changed.
                _vlcPlaying = true;
                if (!_buffering)
                    SetState(EngineState.Ready);
                else
                    _client?.OnEngineState(State, IsPlaying);
                break;
            case Ev.Paused:
                _vlcPlaying = false;
                // Seek na početku/kraju: VLC prolazi kroz pauzu bez buffer događaja pa bi se
                // igrač zaglavio u stanju BUFFERING bez ikakvog video frejma.
                if (State == EngineState.Buffering && !_buffering)
                    SetState(EngineState.Ready);
                else
                    _client?.OnEngineState(State, IsPlaying);
                break;
            case Ev.Stopped:
                _vlcPlaying = false;
                SetState(EngineState.Idle);
                break;
            case Ev.Ended:
                _vlcPlaying = false;
                SetState(EngineState.Ended);
                break;
            case Ev.Error:
                // Bez Stop() — klijent sam odlučuje o ponovnom povezivanju.
                _vlcPlaying = false;
                // The state becomes Idle silently, so the client receives only the error callback,
                // with an empty failure if none was given.
                SetState(EngineState.Idle, notify: false);
                _client?.OnEngineError(failure ?? new EngineFailure(null, []));
                break;
            case Ev.Tracks:
                ScheduleTracks();
                break;
            case Ev.FirstFrame:
                _client?.OnFirstFrame();
                break;
        }
    }

    private void SetState(EngineState state, bool notify = true)
    {
        State = state;
        if (notify)
            _client?.OnEngineState(state, IsPlaying);
    }

    /// <summary>
    /// Debounces track changes: each event restarts a one-shot 250 ms timer, so a burst of stream
    /// events produces a single track read.
    /// </summary>
    private void ScheduleTracks()
    {
        if (_tracksTimer is null)
        {
            _tracksTimer = _ui.CreateTimer();
            _tracksTimer.IsRepeating = false;
            _tracksTimer.Interval = TimeSpan.FromMilliseconds(250);
            _tracksTimer.Tick += (_, _) =>
            {
                // The tick captures the session current at that moment and reads tracks on the
                // worker, because the player may be touched only there.
                int session = _session;
                Enqueue(() => PostTracks(session));
            };
        }
        _tracksTimer.Stop();
        _tracksTimer.Start();
    }

    /// <summary>
    /// Reads tracks on the worker and publishes them on the UI only if no new source has started in
    /// between.
    /// </summary>
    private void PostTracks(int session)
    {
        EngineTracks tracks = ReadTracks();
        _ui.TryEnqueue(() =>
        {
            if (session != _session)
                return;
            Tracks = tracks;
            _client?.OnEngineTracks(tracks);
        });
    }

    private EngineTracks ReadTracks()
    {
        if (_player is null)
            return EngineTracks.Empty;

        MediaTrack[] all = _media?.Tracks ?? [];
        // When media tracks share an id, only the first one is kept as the label source.
        var byId = new Dictionary<int, MediaTrack>();
        foreach (MediaTrack t in all)
            byId.TryAdd(t.Id, t);

        int audioId = _player.AudioTrack;
        int spuId = _player.Spu;

        // Entries with negative ids are left out. The index passed to Label counts only the
        // remaining entries, and the current player selection sets each track's selected flag.
        var audio = (_player.AudioTrackDescription ?? [])
            .Where(d => d.Id >= 0)
            .Select((d, i) => new EngineTrack(
                d.Id,
                TrackLabels.Label(byId.TryGetValue(d.Id, out MediaTrack t) ? t : null, i, audio: true),
                d.Id == audioId))
            .ToList();

        var subtitle = (_player.SpuDescription ?? [])
            .Where(d => d.Id >= 0)
            .Select((d, i) => new EngineTrack(
                d.Id,
                TrackLabels.Label(byId.TryGetValue(d.Id, out MediaTrack t) ? t : null, i, audio: false),
                d.Id == spuId))
            .ToList();

        // NumberDuplicates is applied to the audio and subtitle lists separately.
        return new EngineTracks(TrackLabels.NumberDuplicates(audio), TrackLabels.NumberDuplicates(subtitle));
    }

    public void Dispose()
    {
        // Completing the queue stops new jobs; the worker finishes the jobs it already has and
        // then leaves its loop.
        _jobs.CompleteAdding();
        MediaPlayer? player = _player;
        LibVLC? vlc = _vlc;
        Media? media = _media;
        // The player, media and LibVLC are read from the fields here on the calling thread, then
        // released on the thread pool after the worker has exited or its 2-second join has run
        // out; the caller waits at most 3 seconds.
        _ = Task.Run(() =>
        {
            try
            {
                _worker.Join(TimeSpan.FromSeconds(2));
                player?.Stop();
                player?.Dispose();
                media?.Dispose();
                vlc?.Dispose();
            }
            catch (Exception ex)
            {
                AppLog.W(Tag, "LibVLC nije zatvoren", ex);
            }
        }).Wait(TimeSpan.FromSeconds(3));
    }
}
