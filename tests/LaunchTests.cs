/*
 * Tests the launch paths that reach the backend and the browser: ScratchLaunchPolicy's decision
 * table, ScratchLaunchClient's request shape and its checks on the response, and
 * StudentPanelBrowserBridge's loopback hand-off page and address allow-list. HTTP goes through a
 * StubHandler that records requests, and time is pinned to one instant so expiry checks are exact.
 */
using System.Net;
using System.Text;

namespace TalneVio.App.Core.Tests;

public class ScratchLaunchTests
{
    private static readonly string Token = new('t', 43);
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly string Launch = "https://scratch.school.example/#v=1&launch=" + new string('L', 43);

    /// <summary>
    /// The stub always answers with the given status and a JSON body of launchUrl and expiresAt;
    /// the client's clock always returns Now, and target picks the endpoint.
    /// </summary>
    private static (ScratchLaunchClient Client, StubHandler Handler) Client(HttpStatusCode status, string launchUrl, string expiresAt, ScratchLaunchTarget target = ScratchLaunchTarget.Scratch)
    {
        var handler = new StubHandler(_ => new HttpResponseMessage(status)
        {
            Content = new StringContent($$"""{"launchUrl":"{{launchUrl}}","expiresAt":"{{expiresAt}}"}""", Encoding.UTF8, "application/json")
        });
        return (new ScratchLaunchClient(new HttpClient(handler), new Uri(CandidateBackendAddress.PublicBase), new Uri("https://scratch.school.example/"), () => Now, target), handler);
    }

    [Fact]
    public async Task LaunchesScratchWithTheLessonStarter()
    {
        // A session, a fresh profile, the student role, lesson 7 and an available starter give an
        // authenticated mint in LoginAndStarter mode for lesson 7.
        var decision = ScratchLaunchPolicy.Decide(hasSession: true, profileFresh: true, "student", 7, scratchStarterAvailable: true);
        var (client, handler) = Client(HttpStatusCode.Created, Launch, "2026-01-01T12:05:00Z", ScratchLaunchTarget.ScratchJr);

        var result = await client.CreateAsync(Token, decision.Mode!.Value, decision.LessonId, CancellationToken.None);

        Assert.Equal(new ScratchLaunchDecision(ScratchLaunchAction.MintAuthenticated, ScratchLaunchMode.LoginAndStarter, 7), decision);
        // An expiresAt of 12:05 is five minutes after the pinned 12:00, and the launch URL comes
        // back unchanged.
        Assert.Equal((new Uri(Launch), Now.AddMinutes(5)), (result.LaunchUri, result.ExpiresAt));
        // With ScratchJr as target the request goes to scratchjr/launch under the backend base,
        // carries a snake_case mode in its JSON body, and uses a bearer token.
        Assert.Equal(CandidateBackendAddress.PublicBase + "scratchjr/launch", handler.Requests[0].Request.RequestUri!.AbsoluteUri);
        Assert.Equal("""{"mode":"login_and_starter","lessonId":7}""", handler.Requests[0].Body);
        Assert.Equal("Bearer " + Token, handler.Requests[0].Request.Headers.Authorization!.ToString());
    }

    /// <summary>
    /// No session opens anonymously; a session with a stale profile is blocked; a student without a
    /// starter is still minted, in Login mode.
    /// </summary>
    [Theory]
    [InlineData(false, true, "student", true, ScratchLaunchAction.OpenAnonymous, null)]
    [InlineData(true, false, "student", true, ScratchLaunchAction.BlockOffline, null)]
    [InlineData(true, true, "student", false, ScratchLaunchAction.MintAuthenticated, ScratchLaunchMode.Login)]
    public void DecidesHowToOpenScratch(bool hasSession, bool profileFresh, string role, bool starter, ScratchLaunchAction action, ScratchLaunchMode? mode)
    {
        var decision = ScratchLaunchPolicy.Decide(hasSession, profileFresh, role, 7, starter);
        Assert.Equal((action, mode), (decision.Action, decision.Mode));
    }

    /// <summary>
    /// Rows: a 403 maps to SCRATCH_LAUNCH_FORBIDDEN, while an expiry 30 minutes out, an expiry with
    /// fractional seconds and a launch URL on another host are all refused as an invalid response.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Forbidden, "2026-01-01T12:05:00Z", "", "SCRATCH_LAUNCH_FORBIDDEN")]
    [InlineData(HttpStatusCode.Created, "2026-01-01T12:30:00Z", "", "SCRATCH_LAUNCH_RESPONSE_INVALID")]
    [InlineData(HttpStatusCode.Created, "2026-01-01T12:05:00.5Z", "", "SCRATCH_LAUNCH_RESPONSE_INVALID")]
    [InlineData(HttpStatusCode.Created, "2026-01-01T12:05:00Z", "https://other.school.example/#v=1&launch=", "SCRATCH_LAUNCH_RESPONSE_INVALID")]
    public async Task RefusesAnUntrustedLaunch(HttpStatusCode status, string expiresAt, string launchPrefix, string code)
    {
        var launch = launchPrefix.Length == 0 ? Launch : launchPrefix + new string('L', 43);
        var (client, _) = Client(status, launch, expiresAt);

        var error = await Assert.ThrowsAsync<ScratchLaunchException>(() => client.CreateAsync(Token, ScratchLaunchMode.Login, null, CancellationToken.None));

        Assert.Equal(code, error.Code);
    }
}

public class StudentPanelBridgeTests
{
    [Fact]
    public async Task HandsTheTicketToTheBrowserThroughALoopbackPage()
    {
        var target = StudentPanelBrowserBridge.ResolveHandoffUri(candidate: false);
        var ticket = new string('T', 43);
        using var browser = new HttpClient();
        Task<(HttpStatusCode Stray, string Page)>? visit = null;

        // The opener callback gets the loopback address and starts the browser visit in the
        // background, returning at once while OpenAsync serves the page.
        await StudentPanelBrowserBridge.OpenAsync(ticket, target, local =>
        {
            visit = Task.Run(async () =>
            {
                // A request for any other path must get 404; only the root returns the page.
                using var stray = await browser.GetAsync(new Uri(local, "/elsewhere"));
                return (stray.StatusCode, await browser.GetStringAsync(local));
            });
            return Task.CompletedTask;
        }, CancellationToken.None);

        var (strayStatus, page) = await visit!;
        Assert.Equal(HttpStatusCode.NotFound, strayStatus);
        // The page is a form that posts the ticket, in a field named ticket, to the production
        // hand-off address.
        Assert.Contains($"action=\"{StudentPanelBrowserBridge.ProductionHandoffUrl}\" method=\"post\"", page);
        Assert.Contains($"name=\"ticket\" value=\"{ticket}\"", page);
    }

    /// <summary>
    /// Production resolves to its own address and ignores any override; a candidate build defaults
    /// to the devtest address, accepts the devbox override, and rejects any other override with
    /// PANEL_HANDOFF_ORIGIN_INVALID.
    /// </summary>
    [Theory]
    [InlineData(true, null, StudentPanelBrowserBridge.DevtestHandoffUrl)]
    [InlineData(true, StudentPanelBrowserBridge.DevboxHandoffUrl, StudentPanelBrowserBridge.DevboxHandoffUrl)]
    [InlineData(false, "https://evil.example/api/Auth/CgaHandoff", StudentPanelBrowserBridge.ProductionHandoffUrl)]
    [InlineData(true, "https://evil.example/api/Auth/CgaHandoff", null)]
    public void ResolvesOnlyAllowedHandoffAddresses(bool candidate, string? candidateOverride, string? expected)
    {
        Uri? resolved = null;
        var error = Record.Exception(() => resolved = StudentPanelBrowserBridge.ResolveHandoffUri(candidate, candidateOverride));
        Assert.Equal(expected, resolved?.AbsoluteUri);
        Assert.Equal(expected is null ? "PANEL_HANDOFF_ORIGIN_INVALID" : null, error?.Message);
    }

    /// <summary>
    /// A double quote in the ticket could break the generated form markup, so OpenAsync must throw
    /// before it calls the opener.
    /// </summary>
    [Fact]
    public async Task RefusesATicketThatCouldBreakThePage()
    {
        var opened = false;
        await Assert.ThrowsAsync<ArgumentException>(() => StudentPanelBrowserBridge.OpenAsync(
            new string('T', 42) + "\"", StudentPanelBrowserBridge.ResolveHandoffUri(false), _ => { opened = true; return Task.CompletedTask; }, CancellationToken.None));
        Assert.False(opened);
    }
}
