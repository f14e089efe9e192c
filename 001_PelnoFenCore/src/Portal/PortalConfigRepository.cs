using System.Threading.Channels;
using PelnoFen.Core.Common;
using PelnoFen.Core.Net;
using PelnoFen.Core.Storage;

namespace PelnoFen.Core.Portal;

// Registers with the portal (mints the device token on first run), fetches and caches the
// configuration, sends heartbeats and relays remote commands. Transport problems are returned
// as failures for the caller to present.
public sealed class PortalConfigRepository
{
    private const string Tag = "Portal";

    private readonly PortalApi _api;
    private readonly SessionStore _session;
    private readonly DeviceInfoProvider _deviceInfo;
    private readonly PortalConfigCache _cache;

    // The difference between the portal's clock and ours, in milliseconds, from the last response
    // that carried one. Written from the thread that reads the response and read from whichever
    // one asks for the time.
    private long _serverSkew;
    private readonly SemaphoreSlim _mutex = new(1, 1);

    private readonly MutableState<PortalConfig?> _config = new(null, ReferenceEqualityComparer.Instance);
    private readonly MutableState<PortalStatus> _status = new(PortalStatus.IdleState);
    private readonly Channel<PortalCommand> _commands = Channel.CreateUnbounded<PortalCommand>();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<long, byte> _emittedCommands = new();

    // When the portal last answered; -1 until it has.
    private long _lastSyncAt = -1;

    public PortalConfigRepository(
        PortalApi api,
        SessionStore session,
        SecureStore secure,
        DeviceInfoProvider deviceInfo,
        string cachePath)
    {
        _api = api;
        _session = session;
        _deviceInfo = deviceInfo;
        _cache = new PortalConfigCache(
            cachePath,
            secure.Encrypt,
            secure.Decrypt);
    }

    public IState<PortalConfig?> Config => _config;

    public IState<PortalStatus> Status => _status;

    // Commands received from the portal are forwarded into this stream once each, unless their
    // acknowledgement fails.
    public ChannelReader<PortalCommand> Commands => _commands.Reader;

    private long? LastSyncAt
    {
        get
        {
            var value = Interlocked.Read(ref _lastSyncAt);
            return value < 0 ? null : value;
        }
    }

    // The wall clock as the portal counts it: correct even when this device's clock is not.
    public long ServerNow => Clock.Now + Interlocked.Read(ref _serverSkew);

    // Remembers how far the portal's clock is from this one. A response that stamps none (a
    // cached one, or an answer that carries no body) means nothing new and changes nothing.
    internal void NoteServerTime(long serverTime, long now)
    {
        if (serverTime > 0)
        {
            Interlocked.Exchange(ref _serverSkew, serverTime - now);
        }
    }

    public Task<PortalConfig?> LoadCached() => Task.Run(() =>
    {
        var cached = _cache.Read();
        if (cached is not null)
        {
            // Only adopts a cache when nothing has synced in this process yet.
            var wasEmpty = false;
            _config.Update(current =>
            {
                if (current is not null) return current;
                wasEmpty = true;
                return cached;
            });
            if (wasEmpty)
            {
                StreamUserAgent.Override = cached.Player.UserAgent;
            }
        }
        return cached;
    });

    // Seconds since the last successful sync.
    public long? SecondsSinceLastSync(long? now = null) =>
        LastSyncAt is { } last ? ((now ?? Clock.Now) - last) / 1000 : null;

    // Registers with the portal and pulls the configuration.
    public async Task<Outcome<PortalConfig>> Sync(CancellationToken ct = default)
    {
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await SyncLocked(ct).ConfigureAwait(false);
        }
        finally
        {
            _mutex.Release();
        }
    }

    public async Task<Outcome<PortalConfig>> SyncIfOlderThan(long seconds, CancellationToken ct = default)
    {
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var age = SecondsSinceLastSync();
            if (age is not null && age < seconds && _config.Value is { } held)
            {
                return Outcome.Ok(held);
            }
            return await SyncLocked(ct).ConfigureAwait(false);
        }
        finally
        {
            _mutex.Release();
        }
    }

    private async Task<Outcome<PortalConfig>> SyncLocked(CancellationToken ct)
    {
        if (!AppConfig.PortalUrlIsSecureEnough)
        {
            // A misbuilt release: do not send the device token over plain HTTP.
            AppLog.E(Tag, "Adresa servisa nije HTTPS — izdanje je odbija");
            return Fail(AppError.PortalUnavailableError);
        }

        var before = _status.Value;
        _status.Value = PortalStatus.SyncingState;

        try
        {
            var token = await _session.DeviceToken().ConfigureAwait(false);
            return token is null
                ? await Register(null, 0, ct).ConfigureAwait(false)
                : await FetchConfig(token, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _status.Value = before;
            throw;
        }
        catch (Exception ex)
        {
            var error = NetErrors.ToAppError(ex);
            if (error.IsNetwork)
            {
                error = AppError.PortalUnavailableError;
            }
            AppLog.W(Tag, "", ex);
            return Fail(error);
        }
    }

    private async Task<Outcome<PortalConfig>> Register(string? existingToken, int attempt, CancellationToken ct)
    {
        var installId = await _session.InstallId().ConfigureAwait(false);
        var response = await _api.Register(
            new RegisterRequest(installId, _deviceInfo.Info()),
            existingToken is null ? null : "Bearer " + existingToken,
            ct).ConfigureAwait(false);

        if (response.IsSuccessful)
        {
            var body = response.Body;
            if (body is null)
            {
                return Fail(AppError.Malformed);
            }
            // A refresh may not carry a new token; the old one still works, so only store one when
            // it is given.
            if (body.Token is not null)
            {
                await _session.SetDeviceToken(body.Token).ConfigureAwait(false);
            }
            AppLog.I(Tag, "Uređaj registrovan (status " + body.Config.Device.Status + ")");
            return await Accept(body.Config, response.ETag).ConfigureAwait(false);
        }

        // 409: this installation id already owns a device (the app's data was taken over). Start
        // over under a new one.
        if (response.Code == 409 && attempt == 0)
        {
            await _session.RotateInstallId().ConfigureAwait(false);
            return await Register(null, attempt + 1, ct).ConfigureAwait(false);
        }
        return FailResponse(response);
    }

    private async Task<Outcome<PortalConfig>> FetchConfig(string token, CancellationToken ct)
    {
        // The conditional fetch is only valid against a body already held, or the 304 would hand
        // back nothing.
        var etag = _config.Value is not null ? await StoredEtag().ConfigureAwait(false) : null;
        var response = await _api.Config("Bearer " + token, etag, ct).ConfigureAwait(false);
        switch (response.Code)
        {
            case 200:
            {
                var cfg = response.Body;
                return cfg is null ? Fail(AppError.Malformed) : await Accept(cfg.Config, response.ETag).ConfigureAwait(false);
            }
            case 304:
                MarkOnline();
                return _config.Value is { } kept ? Outcome.Ok(kept) : Fail(AppError.Malformed);
            case 401:
                // The token is unknown to the portal (for instance a different portal). Start over.
                AppLog.W(Tag, "Token odbijen — ponovna registracija");
                await _session.RotateInstallId().ConfigureAwait(false);
                return await Register(null, 0, ct).ConfigureAwait(false);
            default:
                return FailResponse(response);
        }
    }

    private async Task<Outcome<PortalConfig>> Accept(PortalConfig config, string? etag)
    {
        NoteServerTime(config.ServerTime, Clock.Now);
        _config.Value = config;
        StreamUserAgent.Override = config.Player.UserAgent;
        _cache.Write(config);
        await _session.SetConfigEtag(etag, PortalJson.ConfigSchema).ConfigureAwait(false);
        MarkOnline();
        EmitCommands(config.Commands);
        return Outcome.Ok(config);
    }

    private async Task<string?> StoredEtag()
    {
        var etag = await _session.ConfigEtag().ConfigureAwait(false);
        var schema = await _session.ConfigSchema().ConfigureAwait(false);
        return PortalJson.UsableEtag(etag, schema);
    }

    // Reports playback state. A 401 re-syncs (the row has gone); any other failure changes the
    // status so the UI can say the reports are not arriving. The caller decides when to give up.
    public async Task Heartbeat(string? appState, string? nowPlaying = null, ReportedAccountDto? account = null, CancellationToken ct = default)
    {
        var token = await _session.DeviceToken().ConfigureAwait(false);
        if (token is null) return;
        try
        {
            var response = await _api.Heartbeat(
                "Bearer " + token,
                new HeartbeatRequest(appState, nowPlaying, account, _deviceInfo.Info()),
                ct).ConfigureAwait(false);
            if (response.Code == 401)
            {
                await Sync(ct).ConfigureAwait(false);
                return;
            }
            if (response.IsSuccessful)
            {
                MarkOnline();
                var body = response.Body;
                if (body is null) return;
                EmitCommands(body.Commands);
                // The portal's configuration differs from the stored copy: re-fetch it.
                if (body.Etag is { } bodyEtag && !PortalJson.SameEtag(bodyEtag, await StoredEtag().ConfigureAwait(false)))
                {
                    await Sync(ct).ConfigureAwait(false);
                }
            }
            else
            {
                _status.Value = new PortalStatus.Offline(
                    response.IsChallenge ? AppError.PortalBlockedError : AppError.PortalUnavailableError,
                    LastSyncAt);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            AppLog.W(Tag, "Izvještaj servisu nije stigao", ex);
            _status.Value = new PortalStatus.Offline(NetErrors.ToAppError(ex), LastSyncAt);
        }
    }

    // Asks the portal whether this build is supported. Asks for the Windows track. Without a
    // credential, or when it has gone, it syncs — which re-registers on a 401 — and reads the
    // answer off the synced configuration rather than reporting an outage.
    public async Task<UpdateCheck> CheckUpdate(CancellationToken ct = default)
    {
        if (!AppConfig.PortalUrlIsSecureEnough)
        {
            return new UpdateCheck.Failed(AppError.PortalUnavailableError);
        }
        try
        {
            var token = await _session.DeviceToken().ConfigureAwait(false);
            return token is null ? await CheckThroughConfig(ct).ConfigureAwait(false) : await CheckUpdate(token, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            AppLog.W(Tag, "Provjera ažuriranja nije uspjela", ex);
            return new UpdateCheck.Failed(NetErrors.ToAppError(ex));
        }
    }

    // Asks, and when the portal has forgotten this device, syncs — which re-registers on a
    // 401 — and reads the answer off the synced configuration.
    private async Task<UpdateCheck> CheckUpdate(string token, CancellationToken ct)
    {
        var response = await _api.CheckUpdate("Bearer " + token, "windows", AppConfig.VersionName, ct).ConfigureAwait(false);
        switch (response.Code)
        {
            case 200:
                var body = response.Body?.Update;
                if (body is null) return new UpdateCheck.Failed(AppError.Malformed);
                // Publish the fresher update block with the held configuration.
                await ApplyUpdate(body, ct).ConfigureAwait(false);
                var kind = UpdatePolicy.KindOf(body, AppConfig.VersionName);
                AppLog.I(Tag, $"Provjera ažuriranja: {kind} (najmanja {body.MinVersion}, najnovija {body.LatestVersion}, servis: {response.Body?.Status})");
                return new UpdateCheck.Checked(kind, body);
            case 401:
                // The credential has gone (the portal was re-provisioned): sync and read the answer.
                AppLog.W(Tag, "Token odbijen — ponovna registracija");
                return await CheckThroughConfig(ct).ConfigureAwait(false);
            case 429:
                // Self-limited: say nothing, keep what is shown.
                return UpdateCheck.RateLimitedCheck;
            default:
                AppLog.W(Tag, "Provjera ažuriranja: servis odgovorio " + response.Code);
                return new UpdateCheck.Failed(response.IsChallenge
                    ? AppError.PortalBlockedError
                    : NetErrors.HttpStatusError(response.Code));
        }
    }

    // Syncs with the portal — minting the token on first run — and reads the answer off the
    // configuration the sync kept. Fails when the portal cannot be reached.
    private async Task<UpdateCheck> CheckThroughConfig(CancellationToken ct)
    {
        var synced = await Sync(ct).ConfigureAwait(false);
        if (synced.ValueOrDefault is not { } config)
        {
            return new UpdateCheck.Failed(synced.ErrorOrNull ?? AppError.PortalUnavailableError);
        }
        return new UpdateCheck.Checked(UpdatePolicy.KindOf(config.Update, AppConfig.VersionName), config.Update);
    }

    // Republishes the cached body with a fresher update block. Held under the sync lock so it
    // and a sync do not interleave.
    private async Task ApplyUpdate(UpdateInfo update, CancellationToken ct)
    {
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_config.Value is not { } current || current.Update == update) return;
            var next = current with { Update = update };
            _config.Value = next;
            _cache.Write(next);
        }
        finally
        {
            _mutex.Release();
        }
    }

    // Tells the portal a remote command was actioned so it is not handed out again. Best effort; a
    // failure is logged and the command will simply be re-sent by the next heartbeat.
    public async Task Ack(long commandId, CancellationToken ct = default)
    {
        var token = await _session.DeviceToken().ConfigureAwait(false);
        if (token is null) return;
        try
        {
            await _api.Ack("Bearer " + token, commandId, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Let the heartbeat deliver it again rather than treating it as done.
            _emittedCommands.TryRemove(commandId, out _);
            if (ex is OperationCanceledException && ct.IsCancellationRequested) throw;
            AppLog.W(Tag, "Potvrda komande nije stigla", ex);
        }
    }

    public async Task ClearCachedConfig()
    {
        // Forget the fetch validator first: its next sync must be unconditional — with
        // the body gone there is nothing for a 304 to be valid against.
        await _session.SetConfigEtag(null, null).ConfigureAwait(false);
        _cache.Clear();
    }

    private void EmitCommands(IEnumerable<PortalCommand> commands)
    {
        foreach (var command in commands)
        {
            if (command.Id > 0 && _emittedCommands.TryAdd(command.Id, 0))
            {
                _commands.Writer.TryWrite(command);
            }
        }
    }

    private void MarkOnline()
    {
        var now = Clock.Now;
        Interlocked.Exchange(ref _lastSyncAt, now);
        _status.Value = new PortalStatus.Online(now);
    }

    private Outcome<PortalConfig> FailResponse<T>(ApiResponse<T> response)
    {
        var error = response.IsChallenge
            ? AppError.PortalBlockedError
            : response.Code == 429
                ? AppError.PortalUnavailableError
                : NetErrors.HttpStatusError(response.Code);

        string? detail = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(response.ErrorBody))
            {
                detail = PortalJson.Decode<PortalErrorBody>(response.ErrorBody)?.Error;
            }
        }
        catch (Exception)
        {
            // not JSON
        }
        AppLog.W(Tag, $"Servis odgovorio {response.Code} {detail}");
        return Fail(error);
    }

    private Outcome<PortalConfig> Fail(AppError error)
    {
        _status.Value = new PortalStatus.Offline(error, LastSyncAt);
        return Outcome.Fail<PortalConfig>(error);
    }
}
