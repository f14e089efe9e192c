/*
 * Drives the portal session, the Xtream client, the catalog, the guide and cross-device sync
 * against the stub server over real HTTP. One server process is shared through the collection
 * fixture. Each test builds its stores in a fresh temporary folder, so no databases or files are
 * shared between tests. Device wires the stores in their dependency order: session store before
 * the portal repository, and history before sync.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using PelnoFen.Core.Catalog;
using PelnoFen.Core.Common;
using PelnoFen.Core.Data;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Epg;
using PelnoFen.Core.Portal;
using PelnoFen.Core.Settings;
using PelnoFen.Core.Storage;
using PelnoFen.Core.Sync;
using PelnoFen.Core.Xtream;
using Xunit;

namespace PelnoFen.Core.Tests;

/// <summary>The portal session, the Xtream client and sync, against the stand-in server.</summary>
[Collection("stub")]
public sealed class ServerTests(StubServer stub)
{
    /// <summary>One installation: its own folder, stores and portal connection, joined as the app joins them.</summary>
    sealed class Device
    {
        /// <summary>
        /// A fresh folder per device keeps its session, config, database and sync files apart from
        /// any other device's.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("pelnofen-device").FullName;
        public readonly SecureStore Secure = new();
        public readonly SessionStore Session;
        public readonly PortalApi Api = new(new HttpClient { BaseAddress = new Uri(AppConfig.PortalApiUrl) });
        public readonly PortalConfigRepository Portal;
        public readonly CurrentAccount Current = new();
        public readonly WatchHistory History;
        public readonly SyncManager Sync;

        public Device()
        {
            Session = new SessionStore(Path.Combine(Dir, "session.json"), Secure);
            Portal = new PortalConfigRepository(Api, Session, Secure, new DeviceInfoProvider(), Path.Combine(Dir, "config.json"));
            // Watch history has its own SQLite file in the device folder and is handed to sync,
            // which carries its rows between devices.
            History = new WatchHistory(new SqliteDb(Path.Combine(Dir, "user.db"), 1, WatchHistory.Create), Current);
            Sync = new SyncManager(Api, Session, new SyncStore(Path.Combine(Dir, "sync.json"), Secure), History, Portal);
        }
    }

    /// <summary>
    /// Account on the stub server with user demo; the Xtream test shows a different password being
    /// refused.
    /// </summary>
    XtreamAccount Provider(string password = "demo") => new(stub.Url, "demo", password, AccountSource.Manual);

    /// <summary>
    /// Waits for the first matching value and fails with a timeout after 20 seconds instead of
    /// hanging the run.
    /// </summary>
    static Task<T> First<T>(IObservable<T> source, Func<T, bool> match) =>
        source.Where(match).FirstAsync().ToTask().WaitAsync(TimeSpan.FromSeconds(20));

    [Fact]
    public async Task Session_RegistersAndStopsAtTheLicenceThenAcksCommands()
    {
        var d = new Device();
        var xtream = new XtreamClient(new HttpClient());
        var db = new CatalogDatabase(Path.Combine(d.Dir, "catalog.db"));
        var session = new SessionCoordinator(d.Portal, d.Session, d.Current, xtream, new CatalogRepository(db, xtream, d.Current),
            new EpgRepository(db.EpgDao, xtream, d.Current), new UserDataCleaner(d.History.Clear),
            new UserPreferences(Path.Combine(d.Dir, "prefs.json")), new NetworkMonitor(), () => d.Sync,
            () => Task.CompletedTask);

        // Once started, the gate observable is read until it leaves Loading.
        session.Start();

        // The stand-in never grants a licence: the device registers, and content stays behind the licence page.
        var gate = Assert.IsType<AppGate.LicenseRequired>(await First(session.Gate, g => g is not AppGate.Loading));
        // The licence page shows the same activation code that the portal config holds.
        Assert.Equal(d.Portal.Config.Value!.Activation!.Code, gate.Code);
        // No account becomes current while the licence is missing.
        Assert.Null(d.Current.Value);

        // Unchanged configuration: the portal answers 304 and the held copy stays.
        var held = d.Portal.Config.Value;
        // Assert.Same checks reference identity, so a newly parsed but equal copy would fail here.
        Assert.Same(held, (await d.Portal.Sync()).ValueOrDefault);
        Assert.Same(held, (await d.Portal.SyncIfOlderThan(60)).ValueOrDefault);

        // A queued command reaches the session through the heartbeat, is handled, and is acknowledged.
        using var http = new HttpClient();
        (await http.PostAsync($"{stub.Url}/stub/devices/{held.Device.Id}/commands/refresh", null)).EnsureSuccessStatusCode();
        // The wait is subscribed before the heartbeat, so the refresh event can't fire unobserved.
        var refreshed = First(session.RefreshEvents, _ => true);
        await d.Portal.Heartbeat("foreground");
        await refreshed;
        // Heartbeats sent directly with the device token keep listing pending commands until the
        // session has acknowledged the refresh.
        var token = "Bearer " + await d.Session.DeviceToken();
        for (var i = 0; (await d.Api.Heartbeat(token, new HeartbeatRequest(null, null, null, null))).Body!.Commands.Count > 0; i++)
        {
            // Gives up after 100 polls of 100 ms, about ten seconds.
            Assert.True(i < 100, "command not acknowledged");
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task Xtream_AuthenticatesFillsTheCatalogAndRefusesAWrongPassword()
    {
        var xtream = new XtreamClient(new HttpClient());
        var dir = Directory.CreateTempSubdirectory("pelnofen-xtream").FullName;
        using var db = new CatalogDatabase(Path.Combine(dir, "catalog.db"));

        // Authentication succeeds and carries the server's time zone from the stub's answer.
        var auth = Assert.IsType<Outcome<XtreamAuth>.Success>(await xtream.AuthenticateAsync(Provider()));
        Assert.Equal("Europe/Belgrade", auth.Value.Server.Timezone);
        // Refresh reports how many live channels it stored; that must match the database and be
        // above zero.
        var stored = await new CatalogRepository(db, xtream, new CurrentAccount()).Refresh(Provider(), CatalogSection.Live);
        Assert.Equal((await db.Catalog.Channels()).Count, stored.ValueOrDefault);
        Assert.True(stored.ValueOrDefault > 0);

        Assert.Equal(AppError.WrongCredentialsError, (await xtream.AuthenticateAsync(Provider("wrong"))).ErrorOrNull);
    }

    [Fact]
    public async Task SeriesDetails_FromTheProviderThenFromTheCache()
    {
        var xtream = new XtreamClient(new HttpClient());
        using var db = new CatalogDatabase(Path.Combine(Directory.CreateTempSubdirectory("pelnofen-details").FullName, "catalog.db"));
        var current = new CurrentAccount();
        current.Set(Provider());
        var catalog = new CatalogRepository(db, xtream, current);
        // Sync uses the current account set above, so the series and their details come from the
        // provider and are cached in the database.
        await catalog.Sync(CatalogSection.Series);

        var details = (await catalog.SeriesDetails(301)).ValueOrDefault!;
        Assert.Equal(("Jelena, Petar", 8.0), (details.Series.Cast, details.Series.Rating));
        Assert.Equal([1], details.Seasons.Select(x => x.Number));
        // NextAfter steps to the following episode: after 3011 comes 3012.
        Assert.Equal(3012, details.NextAfter(details.Episode(3011)!)!.Id);

        // With no current account, details for 301 are still served from the cache.
        current.Set(null);
        Assert.Equal(details.Episodes[1], (await catalog.SeriesDetails(301)).ValueOrDefault!.Episodes[1]);
        // Forcing a fresh fetch with no account fails with WrongCredentialsError.
        Assert.Equal(AppError.WrongCredentialsError, (await catalog.SeriesDetails(301, force: true)).ErrorOrNull);
    }

    [Fact]
    public async Task M3uList_ImportsItsOwnGuideAndOpensItsMovies()
    {
        var xtream = new XtreamClient(new HttpClient());
        using var db = new CatalogDatabase(Path.Combine(Directory.CreateTempSubdirectory("pelnofen-m3u").FullName, "catalog.db"));
        var current = new CurrentAccount();
        // For an M3U list, the full list address goes in the server field, username and password
        // stay empty, and the guide address travels with the account.
        current.Set(new XtreamAccount($"{stub.Url}/get.php?username=demo&password=demo", "", "", AccountSource.Manual,
            Kind: PlaylistKind.M3u, EpgUrl: $"{stub.Url}/xmltv.php?username=demo&password=demo"));
        var catalog = new CatalogRepository(db, xtream, current);
        await catalog.Sync(CatalogSection.Live);
        await catalog.Sync(CatalogSection.Movies);

        // No portal-wide guide address: the list's own is imported, and its channels find their programmes.
        var epg = new EpgRepository(db.EpgDao, xtream, current, new HttpClient());
        // ImportXmltvNow(null) must report a positive result, after which the first stored channel
        // has now/next programmes.
        Assert.True((await epg.ImportXmltvNow(null)).ValueOrDefault > 0);
        Assert.NotEmpty(await epg.NowNext((await db.Catalog.Channels())[0]));

        // A movie of the list opens as stored, with its own address to play.
        var movie = (await catalog.MoviesPage(null, 0, 1, VodSort.Provider))[0];
        // Details of an M3U movie come from the stored row, so they equal the listed movie.
        Assert.Equal(movie, (await catalog.MovieDetails(movie.StreamId)).ValueOrDefault!.Movie);
    }

    [Fact]
    public async Task Sync_PairsTwoDevicesAndCarriesHistoryBothWays()
    {
        Device a = new(), b = new();
        // Each device syncs its portal config first, so it is registered before any sync call.
        await a.Portal.Sync();
        await b.Portal.Sync();
        a.Current.Set(Provider());
        b.Current.Set(Provider());

        // "12" fails the code format check, while a well-formed code that was never issued is not
        // found.
        Assert.Equal(SyncError.InvalidCode, await b.Sync.Join("12"));
        Assert.Equal(SyncError.CodeNotFound, await b.Sync.Join("ABCD-EFGH"));
        var code = (await a.Sync.CreateCode()).Value!;
        // The code is accepted in lowercase, and null means the join had no error.
        Assert.Null(await b.Sync.Join(code.Code.Display.ToLowerInvariant()));
        // Both devices now appear on the link.
        Assert.Equal(2, (await a.Sync.Status()).Value!.Devices.Count);

        var movie = new WatchEntry(ContentType.Movie, 201, "Movie", null, 60_000, 600_000, Clock.Now, null, null, null, "mp4");
        await a.History.Record(movie);
        // The writer syncs before the reader, so the entry is on the server when b pulls.
        await a.Sync.SyncNow();
        await b.Sync.SyncNow();
        Assert.Equal(movie, await b.History.Get(ContentType.Movie, 201));

        // A removal travels the same way: b pushes the deletion first, then a pulls it and drops
        // its row.
        await b.History.Remove(ContentType.Movie, 201);
        await b.Sync.SyncNow();
        await a.Sync.SyncNow();
        Assert.Null(await a.History.Get(ContentType.Movie, 201));

        // Leaving unlinks b and leaves a as the only device.
        await b.Sync.Leave();
        Assert.False(b.Sync.Linked.Value);
        Assert.Single((await a.Sync.Status()).Value!.Devices);
    }
}
