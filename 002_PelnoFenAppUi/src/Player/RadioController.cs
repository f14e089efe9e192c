/*
 * Plays a radio station as audio only, on its own LibVLC player, separate from the video player.
 * Every LibVLC call runs in order on one background worker thread fed by a job queue. Player
 * events come back on other threads and are posted to the UI dispatcher, which updates the shared
 * RadioState. A session counter, raised on the UI thread by each start or stop, lets late events
 * from an older stream be dropped. When a source errors or ends, the next resolved source is tried
 * before an error is shown.
 */
using System.Collections.Concurrent;
using System.Threading;
using LibVLCSharp.Shared;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using PelnoFen.Core;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Net;
using PelnoFen.Core.Playback;

namespace PelnoFen.App.Ui.Player;

/// <summary>Stanje radija — stanica koja svira, da li svira, baferovanje i greška.</summary>
public sealed record RadioState(Channel? Station = null, bool IsPlaying = false, bool IsBuffering = false, AppError? Error = null);

/// <summary>
/// Radio je audio-only reprodukcija live stanice u pozadini. Svira kroz zaseban
/// <see cref="MediaPlayer"/> koji nikad ne dobija prozor (<c>--no-video</c>), pa
/// ne može da otme video glavnom playeru.
/// </summary>
public sealed class RadioController : IDisposable
{
    private const string Tag = "Radio";

    /// <summary>
    /// Started in the constructor and runs until Dispose completes the job queue.
    /// </summary>
    private readonly Thread _worker;
    private LibVLC? _vlc;
    private MediaPlayer? _player;
    private Media? _media;
    /// <summary>
    /// Index into _sources of the stream now being tried; only the UI thread moves it.
    /// </summary>
    private int _sourceIndex;
    /// <summary>
    /// Raised on the UI thread by every PrepareCurrent and Stop; a posted state change applies only
    /// while it still matches the session the event was tagged with.
    /// </summary>
    private int _session;
    /// <summary>
    /// Written by the worker once a job has taken effect and read by LibVLC event handlers on their
    /// own threads, so it is volatile; events are tagged with this value.
    /// </summary>
    private volatile int _workerSession;

    /// <summary>Komande za LibVLC izvršavaju se redom na zasebnoj niti.</summary>
    private readonly BlockingCollection<Action> _jobs = new();
    private IReadOnlyList<StreamSource> _sources = Array.Empty<StreamSource>();

    public static RadioController? Current { get; private set; }

    /// <summary>Stvara jedinu instancu, ako je još nema.</summary>
    public static void Initialize(AppServices services, DispatcherQueue ui)
    {
        // A second call keeps the first instance and ignores the new services and dispatcher.
        Current ??= new RadioController(services, ui);
    }

    private readonly AppServices _s;
    private readonly DispatcherQueue _ui;

    private readonly MutableState<RadioState> _state = new(new RadioState());
    public IState<RadioState> State => _state;

    private RadioController(AppServices services, DispatcherQueue ui)
    {
        _s = services;
        _ui = ui;
        _worker = new Thread(() =>
        {
            // Blocks until a job arrives, and ends once CompleteAdding is called and the queue is
            // empty.
            foreach (var job in _jobs.GetConsumingEnumerable())
            {
                // A failing job is logged and the loop goes on, so one bad command cannot stop
                // later ones.
                try { job(); }
                catch (Exception ex) { AppLog.W(Tag, "Komanda radiju nije izvršena", ex); }
            }
        }) { IsBackground = true, Name = Tag };
        _worker.Start();
    }

    /// <summary>Pokreće stanicu po ID-u.</summary>
    public async void PlayStation(long streamId)
    {
        try
        {
            // async void, so errors from the catalog lookup must be caught here; an unknown ID
            // does nothing.
            var station = await _s.Catalog.Channel(streamId);
            if (station is not null) Play(station);
        }
        catch (Exception ex)
        {
            AppLog.W(Tag, "Stanica nije pokrenuta", ex);
        }
    }

    /// <summary>Pokreće radio i gasi pregled videa.</summary>
    public void Play(Channel station)
    {
        var account = _s.Current.Value;
        // Without a signed-in account no stream URLs can be built, so the call does nothing.
        if (account is null) return;
        var format = _s.Portal.Config.Value?.Player.LiveFormat ?? "ts";
        _sources = StreamResolver.Sources(
            new PlaybackItem.Live(station, null), account, format, _s.Current.ServerTimeZone);
        _sourceIndex = 0;

        // Pregled videa se gasi samo kad video plejer nije otvoren.
        var video = PlayerHost.Current;
        // A missing video player (null) is also skipped by the pattern.
        if (video is { IsOpen: false }) video.StopPreviewForRadio();

        _state.Value = new RadioState(Station: station, IsBuffering: true, Error: null);
        PrepareCurrent();
    }

    /// <summary>
    /// Postavljanje medija ide na radnu nit, jer native poziv može da blokira.
    /// </summary>
    private void PrepareCurrent()
    {
        // Once all sources have been tried, or the list is empty, nothing is queued.
        if (_sourceIndex >= _sources.Count) return;
        // The URL and session are read on the calling thread, so the job uses the values from the
        // moment it was queued.
        var url = _sources[_sourceIndex].Url;
        var session = ++_session;
        Enqueue(() =>
        {
            EnsurePlayer();
            if (_vlc is null || _player is null)
            {
                _workerSession = session;
                PostError();
                return;
            }
            var media = new Media(_vlc, url, FromType.FromLocation);
            media.AddOption($":http-user-agent={StreamUserAgent.Value}");
            media.AddOption(":no-video");
            // The new media is attached before the old one is disposed, so the player never holds
            // a disposed media.
            var old = _media;
            _player.Media = media;
            _media = media;
            old?.Dispose();
            // Set before Play so the events of this stream carry the new session.
            _workerSession = session;
            _player.Play();
        });
    }

    /// <summary>Posle gašenja (<c>CompleteAdding</c>) komande se tiho odbacuju.</summary>
    private void Enqueue(Action job)
    {
        try
        {
            if (!_jobs.IsAddingCompleted) _jobs.Add(job);
        }
        catch (InvalidOperationException) { }
    }

    public void TogglePause()
    {
        var station = _state.Value.Station;
        if (station is null) return;
        var playing = _state.Value.IsPlaying;
        // The value is read now: true (playing) pauses, false resumes.
        Enqueue(() => _player?.SetPause(playing));
    }

    public void Stop()
    {
        // Already stopped with nothing resolved, so there is nothing to cancel.
        if (_state.Value.Station is null && _sources.Count == 0) return;
        // Zastarelost se drži odmah, zato odloženi start stanice dobija stari session i ne može da ponovo učini radio aktivnim.
        var session = ++_session;
        _sources = Array.Empty<StreamSource>();
        _state.Value = new RadioState();
        Enqueue(() => { _player?.Stop(); _workerSession = session; _media?.Dispose(); _media = null; });
    }

    /// <summary>
    /// Pravi LibVLC i plejer pri prvoj upotrebi; ako pokretanje pukne, radio ostaje bez plejera.
    /// </summary>
    private void EnsurePlayer()
    {
        // The player is built once, on the worker thread; if creation failed earlier, later jobs
        // try again.
        if (_player is not null) return;
        try
        {
            // --no-video + bez lua: radio nikad ne crta i ne izvršava skripte.
            _vlc = new LibVLC(false,
                "--no-video", "--no-lua", "--network-caching=2000");
            _player = new MediaPlayer(_vlc);
            _player.Playing += (_, _) => Post(s => s with { IsPlaying = true, IsBuffering = false, Error = null });
            _player.Paused += (_, _) => Post(s => s with { IsPlaying = false });
            _player.Buffering += (_, e) =>
            {
                // VLC šalje mnogo ovih događaja tokom reprodukcije; stanje se menja samo kad se baferovanje zaista promeni.
                var buffering = e.Cache < 100;
                Post(s => s.IsBuffering == buffering ? s : s with { IsBuffering = buffering });
            };
            // For a live station, reaching the end counts as a failure and leads to the next
            // source.
            _player.EndReached += (_, _) => PostError();
            _player.EncounteredError += (_, _) => PostError();
        }
        catch (Exception ex)
        {
            AppLog.E(Tag, "LibVLC za radio nije pokrenut", ex);
        }
    }

    private void Post(Func<RadioState, RadioState> change)
    {
        var session = _workerSession;
        // Dropped if a newer Play or Stop has raised _session, or if no station is set.
        _ui.TryEnqueue(() => { if (session == _session && _state.Value.Station is not null) _state.Update(change); });
    }

    /// <summary>Pada na sledeći izvor pa tek onda proglašava radio mrtvim.</summary>
    private void PostError()
    {
        var session = _workerSession;
        _ui.TryEnqueue(() =>
        {
            if (session != _session || _state.Value.Station is null) return;
            AppLog.W(Tag, "Radio greška");
            // Example: with three sources, a failure at 0 moves to 1, then to 2, and a failure at
            // 2 sets StreamUnavailableError.
            if (_sourceIndex + 1 < _sources.Count)
            {
                _sourceIndex++;
                PrepareCurrent();
            }
            else
            {
                _state.Update(s => s with { IsPlaying = false, IsBuffering = false, Error = AppError.StreamUnavailableError });
            }
        });
    }

    public void Dispose()
    {
        // Later Enqueue calls are ignored; jobs already queued still run.
        _jobs.CompleteAdding();
        // Native gašenje može da zastane, pa se na njega čeka ograničeno.
        Task.Run(() =>
        {
            try
            {
                // Waits at most one second for queued jobs, then releases the native objects
                // anyway.
                _worker.Join(TimeSpan.FromSeconds(1));
                var player = _player;
                var vlc = _vlc;
                var media = _media;
                player?.Stop();
                player?.Dispose();
                media?.Dispose();
                vlc?.Dispose();
            }
            catch (Exception ex)
            {
                AppLog.W(Tag, "Radio nije zatvoren", ex);
            }
        }).Wait(TimeSpan.FromSeconds(2));
    }
}
