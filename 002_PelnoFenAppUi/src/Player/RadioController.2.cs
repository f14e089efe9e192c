using Microsoft.UI.Dispatching;
using System.Collections.Concurrent;
using PelnoFen.Core;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Net;
using PelnoFen.Core.Playback;
using LibVLCSharp.Shared;

namespace PelnoFen.App.Ui.Player;

public sealed record RadioState(
    Channel? Station = null,
    bool IsPlaying = false,
    bool IsBuffering = false,
    AppError? Error = null);

/// <summary>
/// Radio koji svira u pozadini, sa svojim `MediaPlayer`-om odvojenim od glavnog plejera.
/// Ekrani mu pristupaju preko `Current`.
/// </summary>
public sealed class RadioController : IDisposable
{
    const string Tag = "Radio";

    public static RadioController? Current { get; private set; }

    public static void Initialize(AppServices services, DispatcherQueue ui)
    {
        Current ??= new RadioController(services, ui);
    }

    private readonly AppServices _s;
    private readonly DispatcherQueue _ui;
    private readonly MutableState<RadioState> _state = new(new());
    private readonly Thread _worker;
    private readonly BlockingCollection<Action> _jobs = new();
    private LibVLC? _vlc;
    private MediaPlayer? _player;
    private Media? _media;
    private IReadOnlyList<StreamSource> _sources = Array.Empty<StreamSource>();
    private int _sourceIndex;
    // Svaki `Play` ili `Stop` dobija novu brojku. Ako je događaj iz pozadinske niti stigao posle
    // promene stanice, više nam ne treba: bez ovoga bi staro stanje prepisalo novo.
    private int _session;
    // Sesija koju je pozadinska nit poslednju primenila; događaji LibVLC-a se porede s njom.
    private volatile int _workerSession;

    private RadioController(AppServices services, DispatcherQueue ui)
    {
        _s = services;
        _ui = ui;
        // Sve komande LibVLC-u idu redom kroz jednu nit.
        _worker = new Thread(() =>
        {
            foreach (var job in _jobs.GetConsumingEnumerable())
                try { job(); }
                catch (Exception ex) { AppLog.W(Tag, "Komanda radiju nije izvršena", ex); }
        }) { IsBackground = true, Name = Tag };
        _worker.Start();
    }

    public IState<RadioState> State => _state;

    /// <summary>
    /// Pokreće stanicu po id-u; stanica se traži u katalogu.
    /// </summary>
    public async void PlayStation(long streamId)
    {
        try
        {
            var station = await _s.Catalog.Channel(streamId);
            if (station != null) Play(station);
        }
        catch (Exception ex) { AppLog.W(Tag, "Stanica nije pokrenuta", ex); }
    }

    public void Play(Channel station)
    {
        var account = _s.Current.Value;
        if (account == null) return;
        var format = _s.Portal.Config.Value?.Player.LiveFormat ?? "ts";
        _sources = StreamResolver.Sources(new PlaybackItem.Live(station), account, format);
        _sourceIndex = 0;
        // Pregled na ekranu se gasi da ne bi dva zvuka svirala zajedno; otvoren plejer se ne dira.
        var host = PlayerHost.Current;
        if (host != null && !host.IsOpen) host.StopPreviewForRadio();
        _state.Value = new RadioState(Station: station, IsBuffering: true);
        PrepareCurrent();
    }

    private void PrepareCurrent()
    {
        if (_sourceIndex >= _sources.Count) return;
        var url = _sources[_sourceIndex].Url;
        var session = ++_session;
        Enqueue(() =>
        {
            EnsurePlayer();
            if (_vlc == null || _player == null)
            {
                _workerSession = session;
                PostError();
                return;
            }
            var media = new Media(_vlc, url, FromType.FromLocation);
            // Isti user-agent kao za ostale zahteve; bez njega libVLC šalje svoj podrazumevani.
            media.AddOption($":http-user-agent={StreamUserAgent.Value}");
            media.AddOption(":no-video");
            var previous = _media;
            _player.Media = media;
            _media = media;
            previous?.Dispose();
            _workerSession = session;
            _player.Play();
        });
    }

    private void Enqueue(Action job)
    {
        // Posle `Dispose` je red zatvoren; komanda koja tad stigne se tiho odbacuje.
        try { if (!_jobs.IsAddingCompleted) _jobs.Add(job); }
        catch (InvalidOperationException) { }
    }

    public void TogglePause()
    {
        var playing = _state.Value.IsPlaying;
        if (_state.Value.Station == null) return;
        Enqueue(() => _player?.SetPause(playing));
    }

    public void Stop()
    {
        if (_state.Value.Station == null && _sources.Count == 0) return;
        var session = ++_session;
        _sources = Array.Empty<StreamSource>();
        _state.Value = new RadioState();
        Enqueue(() =>
        {
            _player?.Stop();
            _workerSession = session;
            _media?.Dispose();
            _media = null;
        });
    }

    // Pozadinska nit. LibVLC se pravi tek kad radio prvi put krene.
    private void EnsurePlayer()
    {
        if (_player != null) return;
        try
        {
            // Samo zvuk: bez videa i bez Lua skripti.
            _vlc = new LibVLC(false, "--no-video", "--no-lua", "--network-caching=2000");
            _player = new MediaPlayer(_vlc);
            _player.Playing += (_, _) => Post(s => s with { IsPlaying = true, IsBuffering = false, Error = null });
            _player.Paused += (_, _) => Post(s => s with { IsPlaying = false });
            _player.Buffering += (_, e) =>
            {
                // Događaj stiže često; stanje se menja samo kad se baferovanje zaista promeni.
                bool buffering = e.Cache < 100;
                Post(s => s.IsBuffering == buffering ? s : s with { IsBuffering = buffering });
            };
            // Kraj toka ili greška: prelazi se na sledeći izvor, a kad ih nema, prijavljuje se greška.
            _player.EndReached += (_, _) => PostError();
            _player.EncounteredError += (_, _) => PostError();
        }
        catch (Exception ex) { AppLog.E(Tag, "LibVLC za radio nije pokrenut", ex); }
    }

    private void Post(Func<RadioState, RadioState> change)
    {
        var session = _workerSession;
        _ui.TryEnqueue(() =>
        {
            // Događaj stare sesije (posle `Stop()` ili nove stanice) se odbacuje.
            // `_session` se menja samo na UI niti, pa se ovde poredi bez zaključavanja.
            if (session == _session && _state.Value.Station != null)
                _state.Update(change);
        });
    }

    private void PostError()
    {
        var session = _workerSession;
        _ui.TryEnqueue(() =>
        {
            if (session != _session || _state.Value.Station == null) return;
            AppLog.W(Tag, "Radio greška");
            if (_sourceIndex + 1 < _sources.Count)
            {
                _sourceIndex++;
                // Stari `Media` oslobađa pozadinska nit kad postavi novi.
                PrepareCurrent();
                return;
            }
            _state.Update(s => s with { IsPlaying = false, IsBuffering = false, Error = AppError.StreamUnavailableError });
        });
    }

    public void Dispose()
    {
        _jobs.CompleteAdding();
        // Gašenje LibVLC-a ume da blokira, pa ide van UI niti uz ograničeno čekanje.
        Task.Run(() =>
        {
            try
            {
                _worker.Join(TimeSpan.FromSeconds(1)); // da započete komande završe pre gašenja
                var player = _player;
                var vlc = _vlc;
                var media = _media;
                player?.Stop();
                player?.Dispose();
                media?.Dispose();
                vlc?.Dispose();
            }
            catch (Exception ex) { AppLog.W(Tag, "Radio nije zatvoren", ex); }
        }).Wait(TimeSpan.FromSeconds(2));
    }
}
