/*
 * Creates the core's services once, under one data folder, joins them as the program uses them
 * and starts them. Screens reach them through Screen.Services / App.Services.
 */
using PelnoFen.Core;
using PelnoFen.Core.Catalog;
using PelnoFen.Core.Common;
using PelnoFen.Core.Data;
using PelnoFen.Core.Epg;
using PelnoFen.Core.I18n;
using PelnoFen.Core.Playback;
using PelnoFen.Core.Portal;
using PelnoFen.Core.Settings;
using PelnoFen.Core.Storage;
using PelnoFen.Core.Sync;
using PelnoFen.Core.Xtream;

namespace PelnoFen.App;

/// <summary>
/// The two databases and the portal loop are the only parts held in private fields; Dispose closes
/// the databases, and the loop is driven only through Start, OnForeground and OnBackground.
/// </summary>
public sealed class AppServices : IDisposable
{
    readonly CatalogDatabase _catalogDb;
    readonly SqliteDb _userDb;
    readonly PortalSyncLoop _syncLoop;

    public AppServices(string dataDir)
    {
        DataDir = dataDir;
        // The folder is created before any store below gets a path inside it; CreateDirectory does
        // nothing when the folder already exists.
        Directory.CreateDirectory(dataDir);
        var secure = new SecureStore();
        // This one client carries the app's user agent and is shared by the Xtream client, the
        // guide, both image caches and the speed tester; the portal API gets its own client, with
        // the portal base address and without that header.
        var http = new HttpClient();
        http.DefaultRequestHeaders.UserAgent.ParseAdd("PelnoFen/" + AppConfig.VersionName);
        var api = new PortalApi(new HttpClient { BaseAddress = new Uri(AppConfig.PortalApiUrl) });

        SessionStore = new SessionStore(Path.Combine(dataDir, "session.json"), secure);
        Prefs = new UserPreferences(Path.Combine(dataDir, "prefs.json"));
        DeviceInfo = new DeviceInfoProvider();
        Portal = new PortalConfigRepository(api, SessionStore, secure, DeviceInfo, Path.Combine(dataDir, "portal-config.json"));
        Current = new CurrentAccount();
        Network = new NetworkMonitor();
        NowPlaying = new NowPlaying();
        Xtream = new XtreamClient(http);

        _catalogDb = new CatalogDatabase(Path.Combine(dataDir, "catalog.db"));
        Catalog = new CatalogRepository(_catalogDb, Xtream, Current);
        Epg = new EpgRepository(_catalogDb.EpgDao, Xtream, Current, http, Prefs);
        ParentalSession = new ParentalSession(Prefs, Portal);
        Parental = new Parental(_catalogDb, Prefs, ParentalSession, Portal);
        // Both stores create their tables through this one callback, so watch history and
        // favorites live side by side in user.db.
        _userDb = new SqliteDb(Path.Combine(dataDir, "user.db"), 1, c =>
        {
            WatchHistory.Create(c);
            FavoriteStore.Create(c);
        });
        History = new WatchHistory(_userDb, Current);
        Favorites = new FavoriteStore(_userDb, Current);
        // Sync is built after History and Portal because it takes both.
        Sync = new SyncManager(api, SessionStore, new SyncStore(Path.Combine(dataDir, "sync.json"), secure), History, Portal);

        Images = new ImageCache(Path.Combine(dataDir, "images"), http);
        BrandImages = new ImageCache(Path.Combine(dataDir, "brand-images"), http);
        BrandLooks = new BrandLookStore(Path.Combine(dataDir, "brand.json"));
        ExternalPlayers = new ExternalPlayers();
        SpeedTester = new SpeedTester(Current, _catalogDb.Catalog, http);
        Search = new CatalogSearch(_catalogDb.Catalog);
        RemoteStrings = new RemoteStringsSync(api, SessionStore, Portal, Path.Combine(dataDir, "strings"));

        // The coordinator is built near the end because it takes most of the other services. It
        // receives Sync as a lambda rather than as the object, and it gets the Clear methods of
        // history, favorites and the image cache so it can wipe them.
        Session = new SessionCoordinator(Portal, SessionStore, Current, Xtream, Catalog, Epg,
            new UserDataCleaner(History.Clear, Favorites.Clear), Prefs, Network, () => Sync, Images.Clear);
        // The loop needs Session.RetryAuthIfNeeded, so it can only be created after Session.
        _syncLoop = new PortalSyncLoop(Portal, NowPlaying, Session.RetryAuthIfNeeded);
    }

    public string DataDir { get; }
    public SessionStore SessionStore { get; }
    public UserPreferences Prefs { get; }
    public DeviceInfoProvider DeviceInfo { get; }
    public PortalConfigRepository Portal { get; }
    public CurrentAccount Current { get; }
    public ParentalSession ParentalSession { get; }
    public Parental Parental { get; }
    public NetworkMonitor Network { get; }
    public NowPlaying NowPlaying { get; }
    public XtreamClient Xtream { get; }
    public CatalogRepository Catalog { get; }
    public EpgRepository Epg { get; }
    public WatchHistory History { get; }
    public FavoriteStore Favorites { get; }
    public SyncManager Sync { get; }
    public ImageCache Images { get; }
    public ImageCache BrandImages { get; }
    public BrandLookStore BrandLooks { get; }
    public ExternalPlayers ExternalPlayers { get; }
    public SpeedTester SpeedTester { get; }
    public CatalogSearch Search { get; }
    public RemoteStringsSync RemoteStrings { get; }
    public SessionCoordinator Session { get; }

    /// <summary>Loads what is cached and begins talking to the portal and the provider.</summary>
    public void Start()
    {
        // Remote strings and the session start before sync. The portal loop is then told the app
        // is in the foreground. The external-player refresh is discarded rather than awaited, so
        // Start returns without waiting for it.
        RemoteStrings.Start();
        Session.Start();
        Sync.Start();
        _syncLoop.OnForeground();
        _ = ExternalPlayers.Refresh();
    }

    public void OnForeground() => _syncLoop.OnForeground();

    /// <summary>
    /// The loop's task is handed back so the caller can wait for the background work to finish.
    /// </summary>
    public Task OnBackground() => _syncLoop.OnBackground();

    public void Dispose()
    {
        // Background work in AppScope is shut down first, then Parental, and the two databases are
        // closed last, after the services that were built on them.
        AppScope.Shutdown();
        Parental.Dispose();
        _catalogDb.Dispose();
        _userDb.Dispose();
    }
}
