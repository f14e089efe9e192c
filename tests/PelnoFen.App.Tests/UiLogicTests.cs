/*
 * Runs window-free app logic against the shared stub server: formatting, section loading for
 * refused and accepted logins, the player's live-format and decoder choices, the sync panel's
 * devices, and radio play and stop. Each test builds its services in a fresh temp directory and
 * awaits asynchronous state by filtering an observable to its first matching value under a time
 * limit.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using PelnoFen.App.Ui;
using PelnoFen.App.Ui.Player;
using PelnoFen.App.Ui.Screens;
using PelnoFen.Core.Catalog;
using PelnoFen.Core.Common;
using PelnoFen.Core.Data;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Settings;
using PelnoFen.Core.Tests;
using PelnoFen.Core.Xtream;
using Xunit;

namespace PelnoFen.App.Tests;

/// <summary>The app's own logic that needs no window, through its real classes.</summary>
[Collection("stub")]
public class UiLogicTests(StubServer stub)
{
    /// <summary>
    /// Each call makes a new uniquely named directory, so preferences and databases never leak
    /// between tests; nothing deletes it afterwards.
    /// </summary>
    static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pf-app-" + Guid.NewGuid())).FullName;

    [Fact]
    public void Format_clock_duration_and_year()
    {
        // 3,725,000 ms is 3,725 s, or 1 h 2 min 5 s; below an hour the hour field is dropped, and
        // a negative time shows as zero.
        Assert.Equal("1:02:05", Format.Clock(3_725_000));
        Assert.Equal("01:05", Format.Clock(65_000));
        Assert.Equal("00:00", Format.Clock(-5));
        Assert.Null(Format.Duration(0));
        // No subtitle when the title already holds the trimmed year, here "2021".
        Assert.Null(Format.YearSubtitle("Dune 2021", " 2021 "));
        Assert.Equal("2021", Format.YearSubtitle("Dune", "2021"));
    }

    [Fact]
    public async Task Section_loader_is_ready_after_sync_and_fails_without_cache_on_refusal()
    {
        var db = new CatalogDatabase(Path.Combine(TempDir(), "catalog.db"));
        var xtream = new XtreamClient(new HttpClient());
        var current = new CurrentAccount();
        var catalog = new CatalogRepository(db, xtream, current);

        // The stub refuses the wrong password, and with nothing cached the loader must end in
        // Failed carrying WrongCredentials.
        current.Set(new XtreamAccount(stub.Url, "demo", "wrong", AccountSource.Manual));
        var refused = new SectionLoader(catalog, CatalogSection.Live);
        var failed = await refused.State.OfType<SectionLoad.Failed>().FirstAsync().ToTask().WaitAsync(TimeSpan.FromSeconds(20));
        Assert.IsType<AppError.WrongCredentials>(failed.Error);

        current.Set(new XtreamAccount(stub.Url, "demo", "demo", AccountSource.Manual));
        var loader = new SectionLoader(catalog, CatalogSection.Live);
        await loader.State.OfType<SectionLoad.Ready>().FirstAsync().ToTask().WaitAsync(TimeSpan.FromSeconds(20));
        Assert.NotEmpty(await catalog.LiveChannelsOnce(null));
    }

    [Fact]
    public async Task Player_live_format_and_decoder_rules()
    {
        var services = new AppServices(TempDir());
        var pinned = new Channel(7, 1, "Pinned", null, null, null, false, false, 0);
        var other = pinned with { StreamId = 8 };
        // Remembering HLS for stream 7 pins m3u8 to that channel only, until a global Ts
        // preference overrides the pin.
        await services.Prefs.RememberHlsChannel(7);
        Assert.Equal("m3u8", PlayerController.LiveFormatFor(services, pinned));
        Assert.Equal("ts", PlayerController.LiveFormatFor(services, other));
        await services.Prefs.SetLiveFormat(LiveFormat.Ts);
        Assert.Equal("ts", PlayerController.LiveFormatFor(services, pinned));

        // Software decoding stays off until the live player is set to "builtin_sw".
        Assert.False(PlayerController.SoftwareFor(services, other));
        await services.Prefs.SetPlayer(PlaybackKind.Live, "builtin_sw");
        Assert.True(PlayerController.SoftwareFor(services, other));
    }

    [Fact]
    public async Task Sync_panel_lists_the_group_devices()
    {
        AppServices a = new(TempDir()), b = new(TempDir());
        // Both devices sync with the portal before one creates a code and the other joins with its
        // display form; the test expects a null from Join.
        await a.Portal.Sync();
        await b.Portal.Sync();
        var code = (await a.Sync.CreateCode()).Value!;
        Assert.Null(await b.Sync.Join(code.Code.Display));
        var panel = new SyncController(a.Sync);
        Assert.True(panel.State.Value.Linked);

        // RefreshDevices returns before the list is filled, so the wait below skips states that
        // still have no devices.
        panel.RefreshDevices();

        var state = await panel.State.Where(s => s.Devices.Count > 0).FirstAsync().ToTask().WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal((2, false, null), (state.Devices.Count, state.Loading, state.Error));
    }

    [Fact]
    public void Radio_plays_only_with_an_account_and_stop_clears_the_station()
    {
        var services = new AppServices(TempDir());
        RadioController.Initialize(services, null!);
        var radio = RadioController.Current!;
        var station = new Channel(40, 1, "Radio One", null, null, null, true, false, 0);

        // With no current account Play leaves the station empty; once one is set, the station
        // shows and buffering starts at once.
        radio.Play(station);
        Assert.Null(radio.State.Value.Station);

        services.Current.Set(new XtreamAccount(stub.Url, "demo", "demo", AccountSource.Manual));
        radio.Play(station);
        Assert.Equal((station, true), (radio.State.Value.Station, radio.State.Value.IsBuffering));

        radio.Stop();
        Assert.Null(radio.State.Value.Station);
    }
}
