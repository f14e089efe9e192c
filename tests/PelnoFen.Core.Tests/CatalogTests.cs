/*
 * Tests the core data layer against a real SQLite file: channel replacement, EPG overlap queries,
 * clearing another account's cache, marking the cache stale, normalized search, parental locks,
 * continue-watching and movie sorting. xUnit builds a new instance per test, so each test opens
 * its own database in its own temp directory, and Dispose closes it before deleting the directory.
 * Repositories are built over that database with an idle HTTP client and account where the test
 * only needs local rows.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using PelnoFen.Core.Catalog;
using PelnoFen.Core.Portal;
using PelnoFen.Core.Settings;
using PelnoFen.Core.Storage;
using PelnoFen.Core.Data;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Epg;
using PelnoFen.Core.Xtream;
using Xunit;

namespace PelnoFen.Core.Tests;

public sealed class CatalogTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("pelnofen-catalog").FullName;
    readonly CatalogDatabase _db;

    public CatalogTests() => _db = new CatalogDatabase(Path.Combine(_dir, "catalog.db"));

    public void Dispose()
    {
        _db.Dispose();
        // The database is disposed first so its file is released; an IOException on delete is
        // swallowed so cleanup never fails a test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Uses the id for both numeric fields and names the channel "Ch " plus the id.
    /// </summary>
    static Channel Ch(long id, string? cat) => new(id, (int)id, "Ch " + id, null, null, cat, false, false, 0);

    [Fact]
    public async Task ReplaceChannels_DropsOldRowsAndKeepsOrderPerCategory()
    {
        await _db.Catalog.ReplaceChannels([Ch(1, "a"), Ch(2, "b"), Ch(3, "a")]);
        // The second replace drops channel 2 and with it category "b", and the order within "a"
        // follows the new input, 3 then 1.
        await _db.Catalog.ReplaceChannels([Ch(3, "a"), Ch(1, "a")]);

        Assert.Equal([3L, 1L], (await _db.Catalog.Channels()).Select(c => c.StreamId));
        Assert.Empty(await _db.Catalog.Channels("b"));
    }

    [Fact]
    public async Task Epg_ReturnsOverlappingProgrammesAndReplacesSameStart()
    {
        // For the window 100 to 300, "early" ends at 100 and "late" starts at 300, so both fall
        // outside; "other" has another key; "first" shares key and start 100 with "second", which
        // replaces it, leaving one row.
        await _db.EpgDao.Insert([
            new EpgProgram("k", 0, 100, "early", null, false),
            new EpgProgram("k", 100, 200, "first", null, false),
            new EpgProgram("k", 300, 400, "late", null, false),
            new EpgProgram("other", 100, 200, "x", null, false),
        ]);
        await _db.EpgDao.Insert([new EpgProgram("k", 100, 250, "second", "d", true)]);

        var got = await _db.EpgDao.Programs("k", 100, 300);

        Assert.Equal(new EpgProgram("k", 100, 250, "second", "d", true), Assert.Single(got));
    }

    [Fact]
    public async Task ClearIfForeign_ClearsOnlyAnotherAccountsCache()
    {
        var repo = new CatalogRepository(_db, new XtreamClient(new HttpClient()), new CurrentAccount());
        await _db.Catalog.ReplaceChannels([Ch(1, "a")]);
        await _db.Catalog.PutSyncState(new SyncStateEntity("live", "mine", 5, 1));

        // The sync state names "mine" as owner, so the same key keeps the rows while "theirs"
        // wipes channels and sync states alike.
        await repo.ClearIfForeign("mine");
        Assert.Single(await _db.Catalog.Channels());

        await repo.ClearIfForeign("theirs");
        Assert.Empty(await _db.Catalog.Channels());
        Assert.Empty(await _db.Catalog.SyncStates());
    }

    [Fact]
    public async Task MarkAllStale_KeepsRowsButZeroesSyncTime()
    {
        await _db.Catalog.ReplaceMovies([new Movie(7, "M", null, "c", "mkv")]);
        await _db.Catalog.PutSyncState(new SyncStateEntity("movies", "k", 99, 1));

        // Only the sync time goes to zero; the movie row itself survives.
        await new CatalogRepository(_db, new XtreamClient(new HttpClient()), new CurrentAccount()).MarkAllStale();

        Assert.Single(await _db.Catalog.Movies("c"));
        Assert.Equal(0, Assert.Single(await _db.Catalog.SyncStates()).UpdatedAt);
    }

    [Fact]
    public async Task Search_MatchesNormalizedNamesPerKind()
    {
        await _db.Catalog.ReplaceChannels([Ch(1, "a") with { Name = "Šport Klub" },
            Ch(2, "a") with { Name = "Sport FM", IsRadio = true }, Ch(3, "a") with { Name = "News" }]);

        // The padded, upper-case query still matches "Šport Klub", so the search trims, ignores
        // case and folds diacritics; the radio match lands in Radio, not Channels.
        var found = await new CatalogSearch(_db.Catalog).Search("  SPORT ", 10);

        Assert.Equal([1L], found.Channels.Select(c => c.StreamId));
        Assert.Equal([2L], found.Radio.Select(c => c.StreamId));
        Assert.True((await new CatalogSearch(_db.Catalog).Search("zzz", 10)).IsEmpty);
    }

    [Fact]
    public async Task Parental_LocksAdultCategoriesUntilThePinAndKeepsHiddenOnesOutOfHistory()
    {
        // Category "2" is named "XXX Night" and is the one treated as adult; category "1" is only
        // hidden by the user below.
        await _db.Catalog.ReplaceCategories("live", [("1", "News"), ("2", "XXX Night")]);
        await _db.Catalog.ReplaceChannels([Ch(1, "1"), Ch(2, "2")]);
        var prefs = new UserPreferences(Path.Combine(_dir, "prefs.json"));
        await prefs.SetCategoryHidden(ContentType.Live, "1", true);
        var secure = new SecureStore();
        var portal = new PortalConfigRepository(new PortalApi(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") }),
            new SessionStore(Path.Combine(_dir, "session.json"), secure), secure, new DeviceInfoProvider(), Path.Combine(_dir, "config.json"));
        var session = new ParentalSession(prefs, portal);
        using var parental = new Parental(_db, prefs, session, portal);

        // Locked: channel 2 in the adult category. The hidden category 1 is not locked for
        // playback but is kept out of history.
        Assert.Equal(["2"], (await parental.AwaitCategories()).Live);
        Assert.Empty(await _db.Catalog.ObserveCategories(ContentType.Radio).FirstAsync());
        Assert.True(parental.Items.Value.IsLocked(ContentType.Live, 2));
        Assert.False(parental.Items.Value.IsLocked(ContentType.Live, 1));
        Assert.True(parental.NotInHistory.Value.IsLocked(ContentType.Live, 1));
        // Adulthood follows the category id, so it holds even when asked for Radio.
        Assert.True(parental.IsAdult(ContentType.Radio, 2, "2"));

        Assert.False(session.Unlock("1234"));
        // The test expects "0000" to unlock and "1234" to be refused.
        Assert.True(session.Unlock("0000"));
        // After unlocking, the adult list empties and channel 2 plays, yet NotInHistory still
        // keeps it out of history.
        await parental.Categories.Where(c => c.Live.Count == 0).FirstAsync().ToTask().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(parental.Items.Value.IsLocked(ContentType.Live, 2));
        Assert.True(parental.NotInHistory.Value.IsLocked(ContentType.Live, 2));
    }

    [Fact]
    public async Task ContinueWatching_KeepsUnfinishedItemsAndTheLatestEpisodePerSeries()
    {
        var current = new CurrentAccount();
        current.Set(new XtreamAccount("http://127.0.0.1:9", "u", "p", AccountSource.Manual));
        var history = new WatchHistory(new SqliteDb(Path.Combine(_dir, "user.db"), 1, WatchHistory.Create), current);
        // Movie 1 stops halfway and stays; movie 2 reached its full duration and drops out.
        // Episodes 11 and 12 share series 5, so only the one recorded later, 12, is kept.
        await history.Record(new WatchEntry(ContentType.Movie, 1, "half", null, 3_000_000, 6_000_000, 10));
        await history.Record(new WatchEntry(ContentType.Movie, 2, "done", null, 6_000_000, 6_000_000, 20));
        await history.Record(new WatchEntry(ContentType.Episode, 11, "e1", null, 600_000, 2_400_000, 30, SeriesId: 5));
        await history.Record(new WatchEntry(ContentType.Episode, 12, "e2", null, 600_000, 2_400_000, 40, SeriesId: 5));

        var list = await history.ContinueWatching(10).FirstAsync().ToTask().WaitAsync(TimeSpan.FromSeconds(10));

        // Ordered by the last number descending: episode 12 at 40 comes before movie 1 at 10.
        Assert.Equal([12L, 1L], list.Select(e => e.ItemId));

        // A schema that cannot migrate the file on disk rebuilds it instead of refusing to open.
        using var rebuilt = new SqliteDb(Path.Combine(_dir, "user.db"), 2, WatchHistory.Create, (_, _) => false);
        // Version 2 with a migration callback returning false rebuilds the file, so the same path
        // reads back empty.
        Assert.Empty(await new WatchHistory(rebuilt, current).ContinueWatching(10).FirstAsync().ToTask().WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task MoviesPage_SortsAsChosenWithinTheCategory()
    {
        // Movie 4 sits in "other" and never appears in category "c".
        await _db.Catalog.ReplaceMovies([
            new Movie(1, "beta", null, "c", "mkv", Added: 30, Rating: 6.5, Year: "2001"),
            new Movie(2, "Alpha", null, "c", "mkv", Added: 10, Rating: 8.1, Year: "2020"),
            new Movie(3, "gamma", null, "c", "mkv", Added: 20, Rating: null, Year: "1999"),
            new Movie(4, "delta", null, "other", "mkv", Added: 40),
        ]);
        var repo = new CatalogRepository(_db, new XtreamClient(new HttpClient()), new CurrentAccount());
        async Task<long[]> Ids(VodSort sort) => (await repo.MoviesPage("c", 0, 10, sort)).Select(m => m.StreamId).ToArray();

        // Provider keeps insertion order; Title ignores case, so "Alpha" leads; Added runs newest
        // first, 30, 20, 10; Rating runs high to low with the missing rating last, 8.1, 6.5, null;
        // Year runs 2020, 2001, 1999.
        Assert.Equal(new[] { 1L, 2L, 3L }, await Ids(VodSort.Provider));
        Assert.Equal(new[] { 2L, 1L, 3L }, await Ids(VodSort.Title));
        Assert.Equal(new[] { 3L, 1L, 2L }, await Ids(VodSort.TitleReverse));
        Assert.Equal(new[] { 1L, 3L, 2L }, await Ids(VodSort.Added));
        Assert.Equal(new[] { 2L, 1L, 3L }, await Ids(VodSort.Rating));
        Assert.Equal(new[] { 2L, 1L, 3L }, await Ids(VodSort.Year));
    }
}
