/*
 * Checks the core's pure rules without any server or files. It covers M3U and XMLTV parsing,
 * plural and Java-style formatting, acceptance of remote translations, playback retry decisions,
 * the gate that picks the app's first screen, update offers and guide cell layout. Each test feeds
 * fixed input straight to a static entry point and compares the exact result, so any change in
 * these rules shows up as a changed value.
 */
using System.Globalization;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Epg;
using PelnoFen.Core.I18n;
using PelnoFen.Core.M3u;
using PelnoFen.Core.Playback;
using PelnoFen.Core.Portal;
using Xunit;

namespace PelnoFen.Core.Tests;

public sealed class RulesTests
{
    [Fact]
    public async Task M3u_ReadsHeaderEntriesAndKinds()
    {
        // The text starts with a byte-order mark and puts two guide addresses in one
        // comma-separated url-tvg value. The first entry has both group-title and a later #EXTGRP;
        // the second has an empty display name and only #EXTGRP.
        const string text = "\uFEFF#EXTM3U url-tvg=\"http://epg/a.xml, http://epg/b.xml\"\n" +
                            "#EXTINF:-1 tvg-id=\"one\" tvg-chno=\"5\" group-title=\"News\",One HD\n" +
                            "#EXTGRP:Ignored\nhttp://tv/live/1.ts\n" +
                            "#EXTINF:-1 tvg-name=\"Film\",\n#EXTGRP:Movies\nhttp://tv/movie/u/p/7.mkv?x=1\n";
        string? epg = null;
        var entries = new List<M3uParser.Entry>();

        // ParseAsync calls the header callback for the #EXTM3U line and the entry callback once
        // per stream, then returns how many entries it found.
        var count = await M3uParser.ParseAsync(new StringReader(text),
            h => { epg = h.EpgUrl; return Task.CompletedTask; },
            e => { entries.Add(e); return Task.CompletedTask; });

        Assert.Equal(2, count);
        // Only the first address of the url-tvg list is kept.
        Assert.Equal("http://epg/a.xml", epg);
        // group-title wins over the later #EXTGRP line, tvg-chno becomes the number and tvg-id the
        // guide key.
        Assert.Equal(("One HD", "News", 5, "one"), (entries[0].Name, entries[0].Group, entries[0].Number, entries[0].EpgId));
        // The empty name after the comma falls back to tvg-name, and with no group-title the
        // #EXTGRP line supplies the group.
        Assert.Equal(("Film", "Movies"), (entries[1].Name, entries[1].Group));
        // The kind follows the stream path: /live/ gives Live and /movie/ gives Movie, even with a
        // query string after the file name.
        Assert.Equal([M3uParser.Kind.Live, M3uParser.Kind.Movie], entries.Select(M3uParser.KindOf));
    }

    [Fact]
    public void Strings_PluralFormsAndJavaFormatting()
    {
        // In Croatian, 1 and 21 give one and 3 gives few, while 11 and 14 are teens and give
        // other.
        Assert.Equal(["one", "few", "other", "other", "one"],
            new[] { 1, 3, 11, 14, 21 }.Select(n => PluralRules.Select("hr", n)));
        // English ignores the last digit, so 21 is other.
        Assert.Equal("other", PluralRules.Select("en", 21));
        // Positional specifiers pick arguments by index, so %2$s takes "b".
        Assert.Equal("b a", JavaFormat.Format("%2$s %1$s", CultureInfo.InvariantCulture, "a", "b"));
        // Zero padding fills to width 5, %.2f rounds 3.14159 to 3.14 and %% prints one percent
        // sign. A %s with no argument left is printed as written.
        Assert.Equal("00042 3.14 50% %s", JavaFormat.Format("%05d %.2f 50%% %s",
            CultureInfo.InvariantCulture, 42, 3.14159));
        // The minus sign counts toward the width of 5, so -42 gets only two zeros.
        Assert.Equal("-0042", JavaFormat.Format("%05d", CultureInfo.InvariantCulture, -42));
    }

    [Fact]
    public void Strings_BuiltInEnglishTexts()
    {
        Assert.Equal("You have the latest version (1.2.3)", Strings.Get("update_latest", "1.2.3"));
        // Season 2 and episode 5 are each padded to two digits.
        Assert.Equal("Continue S02E05", Strings.Get("series_continue", 2, 5));
        // The count picks the plural form and is also passed as the format argument: 1 takes the
        // singular text, 3 the plural.
        Assert.Equal(["1 minute ago", "3 minutes ago"], new[] { 1, 3 }.Select(n => Strings.Plural("win_minutes_ago", n, n)));
        // A key with no text comes back as the key itself.
        Assert.Equal("no_such_key", Strings.Get("no_such_key"));
    }

    [Fact]
    public void RemoteStrings_AcceptOnlyMatchingPlaceholders()
    {
        // A translation is kept when its placeholders match the reference by position and type.
        // Here %1$d matches the reference's first %d and %2$s its second %s, although their order
        // in the text differs.
        Assert.Equal("%2$s od %1$d", RemoteStrings.Accept("hr", "t1", "%2$s od %1$d", "%d of %s"));
        // A string placeholder where the reference has an integer is refused, and the result is
        // null.
        Assert.Null(RemoteStrings.Accept("hr", "t2", "%1$s", "%1$d"));
        // A translation that is only whitespace is refused too.
        Assert.Null(RemoteStrings.Accept("hr", "t3", "  ", "plain"));
    }

    [Fact]
    public void PlaybackErrors_ClassifyThenDecide()
    {
        Assert.Equal(404, PlaybackErrorPolicy.HttpStatusOf("HTTP/1.1 404 Not Found"));
        // Status 403 classifies as HttpAuth without any messages.
        Assert.Equal(PlaybackErrorKind.HttpAuth, PlaybackErrorPolicy.Classify(403, []));
        // With no status code, the message text decides: a codec message classifies as Decoder.
        Assert.Equal(PlaybackErrorKind.Decoder, PlaybackErrorPolicy.Classify(null, ["Codec not supported: hevc"]));

        // Live network faults back off, switch to the other format on the third try, then give up.
        Assert.Equal(new RetryDecision(true, 4_000, SwitchSource: true),
            PlaybackErrorPolicy.Decide(PlaybackErrorKind.Network, 2, isLive: true, hasAlternative: true));
        // By the seventh network attempt, retrying stops and the error reports the server as
        // unavailable.
        Assert.Equal(AppError.ServerUnavailableError,
            PlaybackErrorPolicy.Decide(PlaybackErrorKind.Network, 7, isLive: true, hasAlternative: true).Error);
        // An auth failure is retried once: attempt 0 retries, and attempt 1 ends with
        // StreamForbiddenError.
        Assert.True(PlaybackErrorPolicy.Decide(PlaybackErrorKind.HttpAuth, 0, false, false).Retry);
        Assert.Equal(AppError.StreamForbiddenError,
            PlaybackErrorPolicy.Decide(PlaybackErrorKind.HttpAuth, 1, false, false).Error);
        // Five earlier attempts followed by 30 000 ms of playback leave an attempt count of 0.
        Assert.Equal(0, PlaybackErrorPolicy.AttemptsAfterPlayback(5, 30_000));
    }

    /// <summary>
    /// The account the gate must yield once the portal config below is fully active.
    /// </summary>
    static readonly XtreamAccount Account = new("http://tv", "u", "p", AccountSource.Portal);

    /// <summary>
    /// A fixed clock in Unix milliseconds, passed to the resolver so trial expiry is measured
    /// against it and not the machine clock.
    /// </summary>
    const long Now = 1_700_000_000_000L;

    /// <summary>
    /// Resolves with app version 1.0.0, a fixed portal URL, manual login not forced and the fixed
    /// clock. The playlists are built from the same config.
    /// </summary>
    static AppGate Gate(PortalConfig? config, XtreamAccount? stored = null, AppError? offline = null) =>
        AppGateResolver.Resolve(true, config, stored, Playlists.Build(config, [], null), offline, "1.0.0",
            "https://portal.test", manualAlways: false, Now);

    [Fact]
    public void Gate_BlocksBeforeContentAndFallsBackToActivation()
    {
        var active = new PortalConfig
        {
            Device = new DeviceState { Status = DeviceState.StatusActive },
            Account = new PortalAccount { ServerUrl = "http://tv", Username = "u", Password = "p" },
            License = new License { Status = License.StatusActive },
        };
        // An active device, account and licence open straight to the account's content.
        Assert.Equal(new AppGate.Ready(Account), Gate(active));
        // An empty licence and a missing one both stop at the licence page.
        Assert.IsType<AppGate.LicenseRequired>(Gate(active with { License = new License() }));
        Assert.IsType<AppGate.LicenseRequired>(Gate(active with { License = null }));
        // A dated trial holds until its end by the portal's clock.
        var trial = new License { Status = License.StatusTrial, ExpiresAt = Now + 1 };
        Assert.Equal(new AppGate.Ready(Account), Gate(active with { License = trial }));
        // With ExpiresAt equal to Now the trial has already ended, so the end time is exclusive.
        Assert.IsType<AppGate.LicenseRequired>(Gate(active with { License = trial with { ExpiresAt = Now } }));
        // A minimum version of 1.2, above the app's 1.0.0, requires an update.
        Assert.IsType<AppGate.UpdateRequired>(Gate(active with { Update = new UpdateInfo { MinVersion = "1.2" } }));
        // A disabled device passes the portal's message through to the gate.
        Assert.Equal(new AppGate.Disabled("lost"),
            Gate(active with { Device = new DeviceState { Status = DeviceState.StatusDisabled, Message = "lost" } }));
        Assert.Equal(new AppGate.Maintenance("soon"),
            Gate(active with { Maintenance = new Maintenance { Enabled = true, Message = "soon" } }));

        // An activation code with no device state shows the activation screen, even when the trial
        // licence is valid.
        var pending = Assert.IsType<AppGate.Activation>(Gate(new PortalConfig
            { Activation = new Activation { Code = "AB-12" }, License = trial }));
        // Manual login isn't offered because the helper passes manualAlways as false.
        Assert.Equal(("AB-12", "https://portal.test", false), (pending.Code, pending.PortalUrl, pending.AllowManualLogin));

        // No configuration at all: even a stored account waits, and activation shows the portal's fault.
        Assert.Equal(AppError.NoInternetError,
            Assert.IsType<AppGate.Activation>(Gate(null, Account, AppError.NoInternetError)).PortalError);
        // Without an offline error, the gate stays on loading and doesn't open the stored account.
        Assert.Equal(AppGate.LoadingGate, Gate(null, Account));
    }

    [Fact]
    public void Update_OfferNeedsSecureVerifiedInstallerAndRespectsDecline()
    {
        var info = new UpdateInfo
        {
            MinVersion = "1.0.0", LatestVersion = "1.2.0", Url = "https://portal.test/download",
            DownloadUrl = "https://portal.test/setup.exe", DownloadSha256 = "AB", Sha256 = "old",
        };
        // 1.1.0 is above the 1.0.0 minimum and below 1.2.0, so a new version is offered. Its hash
        // comes from DownloadSha256, not from Sha256.
        var offer = UpdatePolicy.Evaluate(info, "1.1.0", isDebug: false);
        Assert.Equal((UpdateKind.NewAvailable, "1.2.0", "AB", true), (offer.Kind, offer.Version, offer.Sha256, offer.CanDownload));
        // A plain http download address, or a debug build, turns the download off.
        Assert.False(UpdatePolicy.Evaluate(info with { DownloadUrl = "http://portal.test/setup.exe" }, "1.1.0", false).CanDownload);
        Assert.False(UpdatePolicy.Evaluate(info, "1.1.0", isDebug: true).CanDownload);

        // Declining 1.2.0 stops the automatic offer of 1.2.0, but an older decline does not.
        Assert.False(UpdatePolicy.OfferAutomatically(offer, declined: "1.2.0"));
        Assert.True(UpdatePolicy.OfferAutomatically(offer, declined: "1.1.5"));
        // At 0.9.0, below the minimum, the offer appears even though 1.2.0 was declined.
        Assert.True(UpdatePolicy.OfferAutomatically(UpdatePolicy.Evaluate(info, "0.9.0", false), declined: "1.2.0"));
        // Already on 1.2.0, there is nothing to offer.
        Assert.False(UpdatePolicy.OfferAutomatically(UpdatePolicy.Evaluate(info, "1.2.0", false), null));
    }

    [Fact]
    public void Guide_ClipsOverlapsAndDropsRepeatedStarts()
    {
        // Sorted by start, each cell ends where the next starts. So a is cut from 150 to 100 and b
        // from 220 to 200. The second program starting at 100 is dropped, and c keeps its own end
        // of 300.
        var cells = Guide.Cells([
            new EpgProgram("k", 200, 300, "c", null, false),
            new EpgProgram("k", 0, 150, "a", null, false),
            new EpgProgram("k", 100, 220, "b", null, false),
            new EpgProgram("k", 100, 400, "b again", null, false),
        ]).Select(c => (c.Program.Title, c.End));

        Assert.Equal([("a", 100L), ("b", 200L), ("c", 300L)], cells);
    }

    [Fact]
    public void Xmltv_ReadsProgrammesWithTheirOffsets()
    {
        // The first programme has a +0100 offset and two titles; the second has a stop value that
        // is not a time.
        const string xml = """
            <tv><channel id="One.hr"><display-name>One</display-name></channel>
            <programme start="20240101120000 +0100" stop="20240101130000 +0100" channel="One.hr">
              <title lang="hr">Vijesti</title><desc>Dnevnik</desc><title>News</title></programme>
            <programme start="20240101130000" stop="bad" channel="One.hr"><title>Skipped</title></programme>
            </tv>
            """;

        var programs = EpgRepository.Parse(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml)));

        var p = Assert.Single(programs);
        // The channel key is lowercased, and the first title in element order is taken.
        Assert.Equal(("one.hr", "Vijesti", "Dnevnik"), (p.ChannelKey, p.Title, p.Description));
        // 12:00 at +0100 is 11:00 UTC, stored in Unix milliseconds.
        Assert.Equal(new DateTimeOffset(2024, 1, 1, 11, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(), p.Start);
        Assert.Equal(3_600_000, p.End - p.Start);
    }
}
