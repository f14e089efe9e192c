using PelnoFen.Core.Common;
using PelnoFen.Core.Data;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Epg;
using PelnoFen.Core.Settings;
using PelnoFen.Core.Storage;
using PelnoFen.Core.Sync;
using PelnoFen.Core.Xtream;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelnoFen.Core.Portal;

/// <summary>
/// Usklađuje stanje sesije: portalsku konfiguraciju, sačuvani račun i ručno unesene
/// liste, te iz njih izvodi stanje aplikacije i primjenjuje ga.
/// </summary>
public sealed class SessionCoordinator
{
    const string Tag = "Session";
    const bool ManualLoginAlways = true;

    readonly PortalConfigRepository _portal;
    readonly SessionStore _session;
    readonly CurrentAccount _current;
    readonly XtreamClient _xtream;
    readonly CatalogRepository _catalog;
    readonly EpgRepository _epg;
    readonly UserDataCleaner _userData;
    readonly UserPreferences _prefs;
    readonly NetworkMonitor _network;
    readonly Func<SyncManager> _deviceSync;
    readonly Func<Task> _clearImageCaches;

    readonly MutableState<bool> _initialized = new(false);
    readonly MutableState<XtreamAccount?> _storedAccount = new();
    /// <summary>
    /// Ručno unesene liste kao zasebna životna linija.
    /// </summary>
    readonly MutableState<IReadOnlyList<XtreamAccount>> _manual =
        new(Array.Empty<XtreamAccount>());

    readonly SemaphoreSlim _applyLock = new(1, 1);
    readonly MutableState<AppError?> _accountError = new();
    readonly EventStream<bool> _refreshEvents = new();
    readonly Lock _authGate = new();
    CancellationTokenSource? _authJob;
    bool _started;
    volatile bool _authRunning;

    public SessionCoordinator(
        PortalConfigRepository portal,
        SessionStore session,
        CurrentAccount current,
        XtreamClient xtream,
        CatalogRepository catalog,
        EpgRepository epg,
        UserDataCleaner userData,
        UserPreferences prefs,
        NetworkMonitor network,
        Func<SyncManager> deviceSync,
        Func<Task> clearImageCaches)
    {
        _portal = portal;
        _session = session;
        _current = current;
        _xtream = xtream;
        _catalog = catalog;
        _epg = epg;
        _userData = userData;
        _prefs = prefs;
        _network = network;
        _deviceSync = deviceSync;
        _clearImageCaches = clearImageCaches;

        Playlists = Observable.CombineLatest(portal.Config, _manual, prefs.Flow.Select(p => p.ActivePlaylist)
                .DistinctUntilChanged(),
                (config, manual, active) =>
                    Portal.Playlists.Build(config, manual, active, AppGateResolver.ManualAllowed(config, ManualLoginAlways)))
            .DistinctUntilChanged()
            .ToState(PlaylistSet.Empty);

        Gate = Observable.CombineLatest(_initialized, portal.Config, _storedAccount, portal.Status, Playlists,
                (init, config, account, status, playlists) =>
                    AppGateResolver.Resolve(init, config, account, playlists, (status as PortalStatus.Offline)?.Error,
                        AppConfig.VersionName, AppConfig.PortalBaseUrl, ManualLoginAlways, portal.ServerNow))
            .DistinctUntilChanged()
            .ToState(AppGate.LoadingGate);
    }

    public IState<AppGate> Gate { get; }

    /// <summary>
    /// Svi poznati playlisti: portalski i ručno uneseni, s oznakom aktivnog.
    /// </summary>
    public IState<PlaylistSet> Playlists { get; }

    /// <summary>Greška zadnje prijave.</summary>
    public IState<AppError?> AccountError => _accountError;

    public IObservable<bool> RefreshEvents => _refreshEvents;

    /// <summary>
    /// Pokreće učitavanje iz cachea, primjenu stanja, obradu naredbi s portala
    /// i praćenje mreže. Izvodi se samo jednom.
    /// </summary>
    public void Start()
    {
        if (_started)
        {
            return;
        }

        _started = true;

        AppScope.Launch(async ct =>
        {
            try
            {
                _storedAccount.Value = await _session.Account().ConfigureAwait(false);
                _manual.Value = await LoadManualLists().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                AppLog.W(Tag, e.Message, e);
                _storedAccount.Value = null;
            }

            await _portal.LoadCached().ConfigureAwait(false);
            _initialized.Value = true;

            Gate.Select(gate => Observable.FromAsync(() => ApplyGate(gate)))
                .Concat()
                .Subscribe(_ => { }, e => AppLog.E(Tag, "Primjena stanja nije uspjela", e));

            AppScope.Launch(async token =>
            {
                await foreach (var cmd in _portal.Commands.ReadAllAsync(token).ConfigureAwait(false))
                {
                    await HandleCommand(cmd).ConfigureAwait(false);
                }
            }, Tag);

            _network.Online
                .Skip(1)
                .Where(online => online)
                .Subscribe(_ => AppScope.Launch(_ => OnNetworkBack(), Tag));

            await _portal.SyncIfOlderThan(10, ct).ConfigureAwait(false);
        }, Tag);
    }

    /// <summary>
    /// Popis ručnih lista iz spremišta; ako je prazan, u njega se prenosi ranija
    /// ručna prijava.
    /// </summary>
    async Task<IReadOnlyList<XtreamAccount>> LoadManualLists()
    {
        var lists = await _session.ManualAccounts().ConfigureAwait(false);
        if (lists.Count == 0 && _storedAccount.Value is { Source: AccountSource.Manual } legacy)
        {
            await _session.SetManualAccounts([legacy]).ConfigureAwait(false);
            if (_prefs.Current.ActivePlaylist is null)
            {
                await _prefs.SetActivePlaylist(Portal.Playlists.ManualKey(legacy)).ConfigureAwait(false);
            }

            return [legacy];
        }

        return lists;
    }

    /// <summary>Mreža se vratila: obnovi prijavu ako treba i, ako je portal bio offline, portal.</summary>
    async Task OnNetworkBack()
    {
        await RetryAuthIfNeeded().ConfigureAwait(false);
        if (_portal.Status.Value is PortalStatus.Offline)
        {
            await _portal.SyncIfOlderThan(30).ConfigureAwait(false);
        }
    }

    public Task RetryAuthIfNeeded()
    {
        if (_current.Value is null || _authRunning)
        {
            return Task.CompletedTask;
        }

        if (_current.Auth.Value is null || _accountError.Value?.IsNetwork == true)
        {
            RefreshAuth();
        }

        return Task.CompletedTask;
    }

    public Task<Outcome<PortalConfig>> SyncNow() => _portal.Sync();

    // --- izvršitelj stanja ---

    async Task ApplyGate(AppGate gate)
    {
        await _applyLock.WaitAsync().ConfigureAwait(false);
        try
        {
            switch (gate)
            {
                case AppGate.Ready ready:
                    var activePlaylist = Playlists.Value.Active;
                    await Activate(ready.Account, activePlaylist?.Account == ready.Account ? activePlaylist : null)
                        .ConfigureAwait(false);
                    break;

                case AppGate.Activation act:
                    var stored = _storedAccount.Value;
                    if (stored is not null && _portal.Config.Value is not null
                        && (stored.Source == AccountSource.Portal || !act.AllowManualLogin))
                    {
                        AppLog.I(Tag, "brišem sačuvanu autoprijavu");
                        await ForgetAccount().ConfigureAwait(false);
                        await _catalog.ClearAll(() => _current.Set(null)).ConfigureAwait(false);
                        await _epg.Clear().ConfigureAwait(false);
                    }
                    _current.Set(null);
                    break;
            }
        }
        finally
        {
            _applyLock.Release();
        }
    }

    async Task Activate(XtreamAccount account, Playlist? playlist)
    {
        var previous = _current.Value;

        if (playlist is not null)
        {
            var changed = await NoteServerChange(playlist).ConfigureAwait(false);
            if (changed && previous == account && _current.Auth.Value is not null)
            {
                RefreshAuth();
                return;
            }
        }

        if (previous == account && _current.Auth.Value is not null)
        {
            return; // ista postava, prijava zadnjim paljenjem važi
        }

        if (previous is not null && previous.CatalogKey != account.CatalogKey)
        {
            await _catalog.ClearAll(() => _current.Set(account)).ConfigureAwait(false);
            await _epg.Clear().ConfigureAwait(false);
        }
        else if (previous is null)
        {
            await _catalog.ClearIfForeign(account.CatalogKey).ConfigureAwait(false);
        }

        if (_storedAccount.Value != account)
        {
            await _session.SetAccount(account).ConfigureAwait(false);
            _storedAccount.Value = account;
        }

        _current.Set(account);
        if (previous != account)
        {
            _accountError.Value = null; // novi račun, stara greška se gasi
        }

        RefreshAuth();
    }

    /// <summary>
    /// Bilježi oznaku playlista i javlja je li se server promijenio od zadnjeg puta.
    /// </summary>
    async Task<bool> NoteServerChange(Playlist playlist)
    {
        var seen = await _session.PlaylistStamp().ConfigureAwait(false);
        var stamp = Portal.Playlists.Stamp(playlist);
        if (stamp == seen)
        {
            return false;
        }

        await _session.SetPlaylistStamp(stamp).ConfigureAwait(false);
        if (!Portal.Playlists.ChangedSince(playlist, seen))
        {
            return false;
        }

        AppLog.I(Tag, "promjena servera: reset kataloga i obnova iz cachea");
        await _catalog.MarkAllStale().ConfigureAwait(false);
        await _epg.Clear().ConfigureAwait(false);
        _refreshEvents.Emit(true);
        return true;
    }

    public Task SelectPlaylist(string key) => _prefs.SetActivePlaylist(key);

    public void RefreshAuth()
    {
        var account = _current.Value;
        if (account is null)
        {
            return;
        }

        CancellationTokenSource job;
        using (_authGate.EnterScope())
        {
            _authJob?.Cancel();
            if (account.IsM3u)
            {
                _current.SetAuth(M3uAuth);
                _accountError.Value = null;
                return;
            }

            job = _authJob = CancellationTokenSource.CreateLinkedTokenSource(AppScope.Token);
            _authRunning = true;
        }

        AppScope.Launch(async _ =>
        {
            try
            {
                var outcome = await _xtream.AuthenticateAsync(account, job.Token).ConfigureAwait(false);
                if (job.IsCancellationRequested)
                {
                    return;
                }

                switch (outcome)
                {
                    case Outcome<XtreamAuth>.Success s:
                        _current.SetAuth(s.Value);
                        _accountError.Value = null;
                        break;
                    case var f:
                        _accountError.Value = f.ErrorOrNull;
                        break;
                }
            }
            catch (OperationCanceledException) when (job.IsCancellationRequested)
            {
            }
            finally
            {
                using (_authGate.EnterScope())
                {
                    if (_authJob == job)
                    {
                        _authRunning = false;
                    }
                }
            }
        }, Tag);
    }

    /// <summary>Ručna prijava Xtream računom.</summary>
    public async Task<Outcome<bool>> LoginManually(string serverUrl, string username, string password)
    {
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(username) ||
            string.IsNullOrWhiteSpace(password))
        {
            return Outcome.Fail<bool>(AppError.WrongCredentialsError);
        }

        var account = new XtreamAccount(
            XtreamUrls.NormalizeServer(serverUrl), username.Trim(), password, AccountSource.Manual);

        var outcome = await _xtream.AuthenticateAsync(account).ConfigureAwait(false);
        if (outcome is not Outcome<XtreamAuth>.Success)
        {
            return Outcome.Fail<bool>(outcome.ErrorOrNull);
        }

        _accountError.Value = null;

        await AddManualList(account).ConfigureAwait(false);
        return Outcome.Ok(true);
    }

    /// <summary>
    /// Dodavanje URL-playliste: učitava se da se vidi da li je doista playlist,
    /// i samo tada sprema.
    /// </summary>
    public async Task<Outcome<bool>> LoginWithPlaylist(string playlistUrl, string epgUrl)
    {
        var url = playlistUrl.Trim();
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return Outcome.Fail<bool>(AppError.Malformed);
        }

        var account = new XtreamAccount(url, "", "", AccountSource.Manual, null,
            PlaylistKind.M3u, TextUtil.NullIfBlank(epgUrl));

        var probe = await _xtream.ProbeM3uAsync(url).ConfigureAwait(false);
        if (!probe.IsSuccess)
        {
            return Outcome.Fail<bool>(probe.ErrorOrNull);
        }

        _accountError.Value = null;

        await AddManualList(account).ConfigureAwait(false);
        return Outcome.Ok(true);
    }

    // --- ručne liste ---

    /// <summary>
    /// Dodaje ručnu listu i postavlja je kao aktivnu.
    /// </summary>
    async Task AddManualList(XtreamAccount account)
    {
        var key = Portal.Playlists.ManualKey(account);
        var lists = _manual.Value.Where(a => Portal.Playlists.ManualKey(a) != key)
            .Append(account)
            .TakeLast(Portal.Playlists.MaxManual)
            .ToList();

        await _session.SetManualAccounts(lists).ConfigureAwait(false);
        _manual.Value = lists;
        await _prefs.SetActivePlaylist(key).ConfigureAwait(false);
    }

    /// <summary>
    /// Uklanja ručnu listu; ako je ona sačuvani račun, prijava se zaboravlja.
    /// </summary>
    public async Task RemoveManualPlaylist(string key)
    {
        var lists = _manual.Value.Where(a => Portal.Playlists.ManualKey(a) != key).ToList();
        if (lists.Count == _manual.Value.Count)
        {
            return;
        }

        await _session.SetManualAccounts(lists).ConfigureAwait(false);

        await _applyLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_storedAccount.Value is { Source: AccountSource.Manual } stored
                && Portal.Playlists.ManualKey(stored) == key)
            {
                await ForgetAccount().ConfigureAwait(false);
                await _catalog.ClearAll(() => _current.Set(null)).ConfigureAwait(false);
                await _epg.Clear().ConfigureAwait(false);
            }
        }
        finally
        {
            _applyLock.Release();
        }

        _manual.Value = lists;
    }

    // --- naredbe od portala ---

    async Task HandleCommand(PortalCommand command)
    {
        AppLog.I(Tag, "Komanda sa servisa: " + command.Command);
        try
        {
            switch (command.Command)
            {
                case "logout":
                    await WipeAfterRemoteLogout().ConfigureAwait(false);
                    break;
                case "refresh":
                    await _catalog.MarkAllStale().ConfigureAwait(false);
                    RefreshAuth();
                    _refreshEvents.Emit(true);
                    break;
                case "clear_cache":
                    await _clearImageCaches().ConfigureAwait(false);
                    await _catalog.ClearDetails().ConfigureAwait(false);
                    await _epg.Clear().ConfigureAwait(false);
                    _refreshEvents.Emit(true);
                    break;
                default:
                    AppLog.W(Tag, "Nepoznata komanda: " + command.Command);
                    break;
            }
        }
        catch (Exception e)
        {
            AppLog.W(Tag, e.Message, e);
        }
        finally
        {
            await _portal.Ack(command.Id).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Odjava s portala: brišu se prijava, ručne liste, katalog, EPG, korisnički
    /// podaci, postavke i cache slika.
    /// </summary>
    async Task WipeAfterRemoteLogout()
    {
        await _applyLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await ForgetAccount().ConfigureAwait(false);
            await _session.SetManualAccounts(Array.Empty<XtreamAccount>()).ConfigureAwait(false);
            _manual.Value = Array.Empty<XtreamAccount>();
            await _catalog.ClearAll(() => _current.Set(null)).ConfigureAwait(false);
            await _epg.Clear().ConfigureAwait(false);

            await _deviceSync().Leave().ConfigureAwait(false);
            await _userData.ClearAll().ConfigureAwait(false);
            await _prefs.ClearAll().ConfigureAwait(false);
            await _clearImageCaches().ConfigureAwait(false);
        }
        finally
        {
            _applyLock.Release();
        }

        await _portal.Sync().ConfigureAwait(false);
    }

    async Task ForgetAccount()
    {
        await _session.SetAccount(null).ConfigureAwait(false);
        await _session.SetPlaylistStamp(null).ConfigureAwait(false);
        _storedAccount.Value = null;
        _accountError.Value = null;
    }

    /// <summary>Prazna prijava za M3U playliste.</summary>
    static readonly XtreamAuth M3uAuth = new(
        new AccountInfo("", "Active", null, false, null, null, null, Array.Empty<string>()),
        new ServerInfo(null, null, null, null, null, null));
}
