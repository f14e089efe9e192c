/*
 * Tests Xtream rules that need no server. It builds a catch-up address, checks account status
 * against a canned JSON reply, and verifies that auth is cleared when the current account changes.
 */
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Epg;
using PelnoFen.Core.Playback;
using PelnoFen.Core.Xtream;
using Xunit;

namespace PelnoFen.Core.Tests;

public sealed class XtreamTests
{
    static readonly XtreamAccount Account =
        new(XtreamUrls.NormalizeServer(" tv.example:8080/ "), "u s", "p", AccountSource.Manual);

    [Fact]
    public void Catchup_TimeshiftUsesServerTimeZoneAndDuration()
    {
        // 2024-01-15 20:00 UTC = 21:00 in Berlin (CET).
        var start = new DateTimeOffset(2024, 1, 15, 20, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
        var item = new PlaybackItem.Catchup(new Channel(42, 1, "C", null, null, null, false, true, 3),
            new EpgProgram("sid:42", start, start + 90 * 60_000, "T", null, true));

        // The address uses the server's zone, so 20:00 UTC is written as 2024-01-15:21-00. The
        // length of 90 comes from stop minus start in minutes, the username is percent-encoded and
        // the file takes the ts extension.
        var sources = StreamResolver.Sources(item, Account, "ts", "Europe/Berlin");

        Assert.Equal("http://tv.example:8080/timeshift/u%20s/p/90/2024-01-15:21-00/42.ts", sources[0].Url);
    }

    /// <summary>Answers every request with the same JSON body.</summary>
    sealed class Reply(string json) : HttpMessageHandler
    {
        /// <summary>
        /// Ignores the request, so every endpoint the client calls gets the same body.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage { Content = new StringContent(json) });
    }

    [Fact]
    public async Task Authenticate_RefusesAnEndedAccountWhateverTheCaseOfItsStatus()
    {
        // Builds a new client over the canned reply on each call; auth is 1, so only the status
        // text decides the outcome.
        static async Task<AppError?> Status(string status) => (await new XtreamClient(new HttpClient(
            new Reply($$$"""{"user_info":{"auth":1,"status":"{{{status}}}"}}"""))).AuthenticateAsync(Account)).ErrorOrNull;

        Assert.IsType<AppError.AccountExpired>(await Status("expired"));
        // Upper-case BANNED still maps to AccountDisabled, so status matching ignores case.
        Assert.IsType<AppError.AccountDisabled>(await Status("BANNED"));
        Assert.Null(await Status("active"));
    }

    [Fact]
    public void CurrentAccount_SwitchingAccountDropsItsAuth()
    {
        var current = new CurrentAccount();
        current.Set(Account);
        current.SetAuth(new XtreamAuth(
            new AccountInfo("u", "Active", null, false, null, null, null, []),
            new ServerInfo("", "", "", "", "", "")));

        // Changing only the username counts as a different account.
        current.Set(Account with { Username = "other" });

        Assert.Null(current.Auth.Value);
    }
}
