/*
 * Unit tests that pin the expected results of the app's policy helpers: managed connection data,
 * the lesson desktop layout, the action gate, group drive paths, Roblox Studio version choice,
 * school session lifetime, Windows time repair, managed tree repair and uninstall shutdown. Each
 * class builds fixed inputs, calls static policy methods or small stateful objects directly, and
 * compares the results with exact expected values, so a changed rule fails a specific case.
 * Time-dependent checks drive a ManualTime so expiry boundaries can be stepped minute by minute.
 * File-system checks run inside a TempDir that is deleted afterward.
 */
using System.Text.Json;

namespace TalneVio.App.Core.Tests;

public class ManagedConnectPolicyTests
{
    /// <summary>
    /// A fixed instant keeps the expiry checks reproducible. Each record below is dated relative to
    /// it.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The value is sixteen lowercase hex characters. One case below swaps its last character for
    /// 'g' and expects the saved state to be refused.
    /// </summary>
    private const string NetworkId = "0123456789abcdef";

    [Fact]
    public void ChecksManagedConnectionData()
    {
        // The bootstrap expires five minutes after Now. The assertions below expect it to be valid
        // at Now and invalid at exactly Now plus five minutes, so the expiry instant itself
        // already counts as expired.
        var bootstrap = new ManagedConnectBootstrapResponse("bootstrap", "assignment-1", NetworkId, "10.147.17.0/24", "10.147.17.5", Now.AddMinutes(5));
        var pending = new ManagedConnectPendingState("bootstrap", "assignment-1", NetworkId, "10.147.17.0/24", "10.147.17.5", Now);
        var state = new ManagedConnectState("assignment-1", NetworkId, "device", Now.AddHours(1), "10.147.17.0/24", "10.147.17.5", "10.147.17.9");

        // Both the outer and inner spaces are removed, and the six digits come back as two groups
        // of three joined by a hyphen.
        Assert.True(ManagedConnectPolicy.TryFormatActivationCode(" 123 456 ", out var code));
        Assert.Equal("123-456", code);
        Assert.True(ManagedConnectPolicy.IsValid(bootstrap, Now));
        Assert.False(ManagedConnectPolicy.IsValid(bootstrap, Now.AddMinutes(5)));
        // Round-tripping through default JsonSerializer output shows that TryReadPending and
        // TryReadState accept exactly what default serialization writes. Record equality then
        // confirms that every field survived.
        Assert.True(ManagedConnectPolicy.TryReadPending(JsonSerializer.Serialize(pending), out var readPending));
        Assert.Equal(pending, readPending);
        Assert.True(ManagedConnectPolicy.TryReadState(JsonSerializer.Serialize(state), out var readState));
        Assert.Equal(state, readState);
        // Identical non-blank route text counts as preserved. Whitespace on both sides is expected
        // to return false even though the two values are equal.
        Assert.True(ManagedConnectPolicy.DefaultRoutePreserved("0.0.0.0/0 via 192.168.1.1", "0.0.0.0/0 via 192.168.1.1"));
        Assert.False(ManagedConnectPolicy.DefaultRoutePreserved(" ", " "));
    }

    /// <summary>
    /// Each case corrupts one part of otherwise valid saved state. The cases add an unknown
    /// property, make the network id non-hex, or give a prefix length of 33, which is beyond the
    /// IPv4 maximum of 32. TryReadState must refuse all three.
    /// </summary>
    [Theory]
    [InlineData("\"DeviceToken\":\"device\"", "\"DeviceToken\":\"device\",\"Extra\":1")]
    [InlineData(NetworkId, "0123456789abcdeg")]
    [InlineData("\"AssignedPrefix\":\"10.147.17.0/24\"", "\"AssignedPrefix\":\"10.147.17.0/33\"")]
    public void RefusesSavedStateThatIsNotExact(string find, string replacement)
    {
        var json = JsonSerializer.Serialize(new ManagedConnectState("assignment-1", NetworkId, "device", Now, "10.147.17.0/24", "10.147.17.5", "10.147.17.9"));
        Assert.False(ManagedConnectPolicy.TryReadState(json.Replace(find, replacement), out _));
    }

    [Theory]
    [InlineData("1234567", false, "")]
    [InlineData("12a456", false, "")]
    [InlineData("12", true, "12")]
    public void FormatsOnlyDigitActivationCodes(string input, bool accepted, string formatted)
    {
        // Comparing a tuple checks the return value and the out value together. A rejected input
        // must leave the result as an empty string, and "12" is expected to be accepted unchanged
        // without a hyphen.
        Assert.Equal((accepted, formatted), (ManagedConnectPolicy.TryFormatActivationCode(input, out var result), result));
    }
}

public class LessonLayoutTests
{
    [Fact]
    public void LaysOutTheLessonDesktop()
    {
        // With a session, a fresh profile and the starter project available, the first page is
        // expected to hold eight positions, and null marks an unfilled position. The remaining
        // actions go to the second page.
        var pages = LessonToolLayout.GetPages(hasSession: true, profileFresh: true, [3], null, showAllTools: false, starterAvailable: true);
        var following = new FollowingLessonTools(8, 4, [3], null, ["Minecraft"]);

        Assert.Equal([DesktopAction.MinecraftEducation, DesktopAction.MinecraftCodeBuilder, DesktopAction.RepairMinecraft, null,
            DesktopAction.StarterProject, DesktopAction.NetworkDrive, DesktopAction.StudentPanel, DesktopAction.AiPortal], pages.Page1);
        Assert.Equal([DesktopAction.ConnectVirtualMachine, DesktopAction.TechnicalSupport, DesktopAction.RemoteAccess], pages.Page2);
        Assert.Equal((true, false), (pages.CanPersonalize, pages.ShowingAllTools));
        // Lesson 8 of group 4 is a valid following lesson when the current lesson is 7 in group 4.
        // The theory below covers the refused combinations.
        Assert.True(following.IsValidFor(7, 4));
        // This traces the name handling. " Scratch " is trimmed, the empty entry is dropped, and
        // "Python" is dropped as a case-insensitive duplicate of "python", which keeps the first
        // spelling. The following lesson's tool names follow after a " | " separator.
        Assert.Equal("Na tych zajęciach używamy: Scratch, python | Na kolejnych zajęciach używamy: Minecraft",
            LessonToolLayout.FormatStatusText([" Scratch ", "python", "", "Python"], [2], following));
        // With every flag true, Minecraft is expected to import the assigned world.
        Assert.Equal(MinecraftLessonLaunchAction.ImportAssignedWorld, LessonApplicationLaunchPolicy.Minecraft(true, true, true, true));
        // Only web actions map to an allowed URL. An application action such as Minecraft
        // Education yields null.
        Assert.Equal(DesktopApplicationModel.StudentPanelUrl, DesktopApplicationModel.AllowedUrl(DesktopAction.StudentPanel));
        Assert.Null(DesktopApplicationModel.AllowedUrl(DesktopAction.MinecraftEducation));
    }

    [Fact]
    public void ChoosesPagesForEachKindOfLesson()
    {
        // Without a session, personalization is off and all tools are shown even though
        // showAllTools is false, with Minecraft Education still first.
        var anonymous = LessonToolLayout.GetPages(false, true, [3], null, false, false);
        var senior = LessonToolLayout.GetPages(true, true, [1, 2], "Wiek1315", false, false);
        // The optional followingToolIds argument takes part in choosing the first page. Here ids
        // 45 and 99 with following ids 1 and 2 are expected to give the two Scratch entries
        // followed by empty positions.
        var mixed = LessonToolLayout.GetPages(true, true, [45, 99], null, false, false, followingToolIds: [1, 2]);

        Assert.Equal((false, true, DesktopAction.MinecraftEducation), (anonymous.CanPersonalize, anonymous.ShowingAllTools, anonymous.Page1[0]));
        Assert.Equal([DesktopAction.VisualStudioCode, null, null, null], senior.Page1.Take(4));
        Assert.Equal([DesktopAction.ScratchCg, DesktopAction.ScratchJrCg, null, null], mixed.Page1.Take(4));
        // With this input only the current-lesson part is produced, and the following lesson's
        // "Scratch 3" is left out of the text.
        Assert.Equal("Na tych zajęciach używamy: Scratch",
            LessonToolLayout.FormatStatusText(["Scratch"], [45], new FollowingLessonTools(8, 4, [2], null, ["Scratch 3"])));
    }

    /// <summary>
    /// The cases cover the same lesson, a different group and no current lesson, and each is
    /// refused. Only a different lesson in the same group is accepted.
    /// </summary>
    [Theory]
    [InlineData(7L, 4L, 7L, 4L, false)]
    [InlineData(7L, 4L, 8L, 5L, false)]
    [InlineData(null, 4L, 8L, 4L, false)]
    [InlineData(7L, 4L, 8L, 4L, true)]
    public void AcceptsOnlyAnotherLessonOfTheSameGroup(long? currentLesson, long? currentGroup, long lesson, long group, bool valid) =>
        Assert.Equal(valid, new FollowingLessonTools(lesson, group, [3], null, ["Minecraft"]).IsValidFor(currentLesson, currentGroup));

    /// <summary>
    /// A stale profile with a session is rejected. A student whose world is unavailable, or a
    /// caller with no session even if the profile is stale, falls back to the default world.
    /// </summary>
    [Theory]
    [InlineData(true, false, true, true, MinecraftLessonLaunchAction.RejectStaleProfile)]
    [InlineData(true, true, false, true, MinecraftLessonLaunchAction.ImportDefaultWorld)]
    [InlineData(false, false, true, true, MinecraftLessonLaunchAction.ImportDefaultWorld)]
    public void LaunchesMinecraftWithTheRightWorld(bool hasSession, bool profileFresh, bool student, bool worldAvailable, MinecraftLessonLaunchAction action) =>
        Assert.Equal(action, LessonApplicationLaunchPolicy.Minecraft(hasSession, profileFresh, student, worldAvailable));
}

public class ActionGateTests
{
    [Fact]
    public void GatesConcurrentActions()
    {
        var gate = new ActionOperationGate();

        // The claim takes "minecraft" together with its related key "repair-minecraft". The
        // installation reservation has a single holder, so "scratch" can claim but cannot also
        // reserve.
        Assert.True(gate.TryClaim("minecraft", ["repair-minecraft"]));
        Assert.True(gate.TryReserveInstallation("minecraft"));
        Assert.True(gate.TryClaim("scratch", []));
        Assert.False(gate.TryReserveInstallation("scratch"));
        // While an installation is in progress, an action that needs installation is unavailable
        // and one that does not is still usable.
        Assert.False(ActionAvailabilityPolicy.CanUseInstallableAction(false, gate.InstallationInProgress, requiresInstallation: true, false));
        Assert.True(ActionAvailabilityPolicy.CanUseInstallableAction(false, gate.InstallationInProgress, requiresInstallation: false, false));

        // Release must name the same related keys and declare the reservation. Afterwards the
        // related key can be claimed again and no installation is in progress.
        gate.Release("minecraft", ["repair-minecraft"], installationReserved: true);

        Assert.True(gate.TryClaim("repair-minecraft", []));
        Assert.False(gate.InstallationInProgress);
    }

    /// <summary>
    /// An overlap occurs either through the action name itself or through any related key.
    /// </summary>
    [Theory]
    [InlineData("minecraft", new string[0])]
    [InlineData("optimize", new[] { "other", "minecraft" })]
    public void RefusesAnOverlappingClaimWholly(string action, string[] related)
    {
        var gate = new ActionOperationGate();
        gate.TryClaim("minecraft", ["repair-minecraft"]);

        Assert.False(gate.TryClaim(action, related));
        // Because "other" was listed before the clashing "minecraft", this check shows that a
        // refused claim leaves none of its keys behind.
        Assert.False(gate.IsClaimed("optimize") || gate.IsClaimed("other"));
    }

    [Fact]
    public void RefusesInstallationsAndReleasesItDoesNotOwn()
    {
        var gate = new ActionOperationGate();
        gate.TryClaim("minecraft", []);
        gate.TryClaim("scratch", []);
        gate.TryReserveInstallation("minecraft");

        // Reserving for an action that was never claimed throws. Releasing with
        // installationReserved set, when another action holds the reservation, also throws and
        // leaves that action's claim in place.
        Assert.Equal("ACTION_NOT_CLAIMED", Assert.Throws<InvalidOperationException>(() => gate.TryReserveInstallation("roblox")).Message);
        Assert.Equal("INSTALLATION_NOT_OWNED", Assert.Throws<InvalidOperationException>(() => gate.Release("scratch", [], true)).Message);
        Assert.True(gate.IsClaimed("scratch"));
        // A catalog block alone disables an installable action. Repair additionally requires
        // Minecraft to be installed.
        Assert.False(ActionAvailabilityPolicy.CanUseInstallableAction(isBusy: false, false, false, blockedByCatalog: true));
        Assert.False(ActionAvailabilityPolicy.CanRepairMinecraft(isBusy: false, minecraftInstalled: false));
    }
}

public class GroupDrivePathTests
{
    [Theory]
    [InlineData("https://dysk.school.example/talnevio-app/group-drive/dav/42/", false, @"\\dysk.school.example@SSL\DavWWWRoot\talnevio-app\group-drive\dav\42")]
    [InlineData("https://dysk.school.example/talnevio-app/group-drive/dev/dav/7/", true, @"\\dysk.school.example@SSL\DavWWWRoot\talnevio-app\group-drive\dev\dav\7")]
    [InlineData("https://dysk.school.example/talnevio-app/group-drive/dav/042/", false, null)]
    [InlineData("https://dysk.school.example/talnevio-app/group-drive/dav/42", false, null)]
    [InlineData("http://dysk.school.example/talnevio-app/group-drive/dav/42/", false, null)]
    public void MapsOnlyAGroupDriveAddress(string url, bool developmentChannel, string? expected)
    {
        Assert.Equal(expected is not null, GroupDrivePath.TryCreateUnc(url, developmentChannel, out var path));
        // A failed mapping must leave the out path as an empty string, not null.
        Assert.Equal(expected ?? "", path);
    }
}

public class RobloxStudioPolicyTests
{
    private const string Version = "version-0123456789abcdef";

    [Fact]
    public void DecidesHowToRunStudio()
    {
        // The installed version is compared with the published one case-insensitively, so an
        // upper-cased match still launches the installed copy.
        Assert.Equal(RobloxStudioAction.LaunchInstalled, RobloxStudioVersionPolicy.Decide(Version, true, Version.ToUpperInvariant(), false, false));
        Assert.True(RobloxStudioVersionPolicy.IsOfficialDownloadUri(new Uri($"https://setup.rbxcdn.com/{Version}-RobloxStudioInstaller.exe")));
        // The two hashes are 64 characters long and differ only in case, and they are expected to
        // match.
        Assert.True(RobloxStudioVersionPolicy.HashMatches(new string('a', 64), new string('A', 64)));
    }

    /// <summary>
    /// A specific published version that differs from the installed one prefers the cache, then a
    /// download. "latest" accepts whatever is installed, then the cache, and otherwise the action
    /// is unavailable.
    /// </summary>
    [Theory]
    [InlineData(Version, true, "version-ffffffffffffffff", true, RobloxStudioAction.RunCached)]
    [InlineData(Version, true, "version-ffffffffffffffff", false, RobloxStudioAction.DownloadAndRun)]
    [InlineData("latest", true, "version-ffffffffffffffff", false, RobloxStudioAction.LaunchInstalled)]
    [InlineData("latest", false, "", true, RobloxStudioAction.RunCached)]
    [InlineData("latest", false, "", false, RobloxStudioAction.Unavailable)]
    public void PrefersTheExactPublishedVersion(string published, bool installed, string installedVersion, bool cached, RobloxStudioAction action) =>
        Assert.Equal(action, RobloxStudioVersionPolicy.Decide(published, installed, installedVersion, cached, cachedFallback: cached));

    /// <summary>
    /// Only https addresses without a query string are trusted. A versioned installer name is
    /// trusted only with the full version form, so the short "version-0123" prefix is refused.
    /// </summary>
    [Theory]
    [InlineData("https://www.roblox.com/download/studio", true)]
    [InlineData("https://setup.rbxcdn.com/RobloxStudioInstaller.exe", true)]
    [InlineData("http://www.roblox.com/download/studio", false)]
    [InlineData("https://www.roblox.com/download/studio?redirect=1", false)]
    [InlineData("https://setup.rbxcdn.com/version-0123-RobloxStudioInstaller.exe", false)]
    public void TrustsOnlyOfficialDownloads(string uri, bool official) =>
        Assert.Equal(official, RobloxStudioVersionPolicy.IsOfficialDownloadUri(new Uri(uri)));

    [Fact]
    public void MatchesOnlyAFullHash() =>
        Assert.False(RobloxStudioVersionPolicy.HashMatches("abc", "abc"));
}

public class SchoolSessionTests
{
    private static readonly DateTimeOffset ServerNow = new(2026, 1, 1, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public void TimesAStudentSessionByTheServersLifetime()
    {
        // The local clock starts three hours before the server's time. The expiry is expected to
        // follow the 45-minute lifetime measured on the local clock from Apply, not the server's
        // absolute timestamps.
        var time = new ManualTime(ServerNow.AddHours(-3));
        var session = new SchoolSessionLifetime(time);

        // Before any metadata is applied, a student session counts as expired.
        Assert.True(session.IsExpired("student"));
        Assert.True(session.Apply("student", new SchoolSessionMetadata(ServerNow, ServerNow.AddMinutes(45))));
        // At 44 elapsed minutes the session is still live. At 45 it has expired, so the boundary
        // instant counts as expired. A trainer is never expired here.
        time.Advance(TimeSpan.FromMinutes(44));
        Assert.False(session.IsExpired("student"));
        time.Advance(TimeSpan.FromMinutes(1));
        Assert.True(session.IsExpired("student"));
        Assert.False(session.IsExpired("trainer"));
        Assert.True(SchoolComputerPolicy.HasSchoolScripts(@"C:\Scripts", path => path.EndsWith("mainScript.ps1")));
    }

    /// <summary>
    /// The refused metadata is a default server time, a non-UTC offset (even with the same
    /// 45-minute span), a missing expiry, or a role other than student.
    /// </summary>
    [Theory]
    [InlineData("student", "0001-01-01T00:00:00+00:00", "2026-01-01T10:45:00+00:00")]
    [InlineData("student", "2026-01-01T12:00:00+02:00", "2026-01-01T12:45:00+02:00")]
    [InlineData("student", "2026-01-01T10:00:00+00:00", null)]
    [InlineData("trainer", "2026-01-01T10:00:00+00:00", "2026-01-01T10:45:00+00:00")]
    public void RefusesSessionMetadataItCannotTrust(string role, string serverNow, string? expiresAt)
    {
        var time = new ManualTime(ServerNow);
        var session = new SchoolSessionLifetime(time);
        // Earlier metadata with a ten-minute lifetime is accepted first. The check after ten
        // minutes then shows that a refused Apply leaves that lifetime unchanged.
        session.Apply("student", new SchoolSessionMetadata(ServerNow, ServerNow.AddMinutes(10)));

        Assert.False(session.Apply(role, new SchoolSessionMetadata(DateTimeOffset.Parse(serverNow), expiresAt is null ? null : DateTimeOffset.Parse(expiresAt))));
        time.Advance(TimeSpan.FromMinutes(10));
        Assert.True(session.IsExpired("student"));
    }

    /// <summary>
    /// Only the startup script is not enough. Both the startup and shutdown scripts must be
    /// present.
    /// </summary>
    [Theory]
    [InlineData(new[] { "startupScript.ps1", "shutdownScript.ps1" }, true)]
    [InlineData(new[] { "startupScript.ps1" }, false)]
    public void RecognisesASchoolComputer(string[] scripts, bool school) =>
        Assert.Equal(school, SchoolComputerPolicy.HasSchoolScripts("scripts", path => scripts.Contains(Path.GetFileName(path))));
}

public class WindowsTimeRepairPolicyTests
{
    /// <summary>
    /// Five seconds of offset is tolerated and 31 in either direction is repaired. An unconfigured
    /// service needs repair. An unusable source needs repair when the machine is domain-joined or
    /// the offset is unknown, but not when it is non-domain with a zero offset. An unanswered query
    /// with no offset is left alone.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, false, 5, false)]
    [InlineData(false, true, true, false, 0, true)]
    [InlineData(true, true, true, false, 31, true)]
    [InlineData(true, true, true, false, -31, true)]
    [InlineData(true, true, false, true, 0, true)]
    [InlineData(true, true, false, false, null, true)]
    [InlineData(true, true, false, false, 0, false)]
    [InlineData(true, false, false, true, null, false)]
    public void RepairsOnlyAClockThatIsOffOrUnsourced(bool configured, bool queried, bool usable, bool domainJoined, int? offsetSeconds, bool repair) =>
        Assert.Equal(repair, WindowsTimeRepairPolicy.NeedsRepair(configured, queried, usable, domainJoined,
            offsetSeconds is { } seconds ? TimeSpan.FromSeconds(seconds) : null));
}

public class ManagedTreeRepairTests
{
    [Fact]
    public void RestoresMissingFilesOfThePrivateTree()
    {
        using var dir = new TempDir();
        dir.Write("source/bin/code.exe", "new");
        dir.Write("source/settings.json", "default");
        dir.Write("target/settings.json", "mine");

        // Existing target files are kept, so "mine" survives while the missing bin file is added.
        // A target that does not exist yet is created and filled from the source.
        ManagedTreeRepair.CopyMissingFiles(dir.Combine("source"), dir.Combine("target"));
        ManagedTreeRepair.CopyMissingFiles(dir.Combine("source"), dir.Combine("fresh"));

        Assert.Equal(("new", "mine"), (File.ReadAllText(dir.Combine("target/bin/code.exe")), File.ReadAllText(dir.Combine("target/settings.json"))));
        Assert.Equal("default", File.ReadAllText(dir.Combine("fresh/settings.json")));
        // After both calls the source directory is expected to be gone.
        Assert.False(Directory.Exists(dir.Combine("source")));
        // A project folder that was never created is expected to resolve to itself.
        Assert.Equal(dir.Combine("project"), ManagedVenvLocation.Resolve(dir.Combine("project"), dir.Combine("local")));
    }

    /// <summary>
    /// A marker file or an empty site-packages folder keeps the venv in the project. A foreign file
    /// inside site-packages, or any other folder, moves it to the local location.
    /// </summary>
    [Theory]
    [InlineData("project/talnevio-managed.txt", "project")]
    [InlineData("project/Lib/site-packages/", "project")]
    [InlineData("project/Lib/site-packages/foreign.py", "local")]
    [InlineData("project/Other/", "local")]
    public void KeepsTheVenvWhereItIsSafe(string entry, string expected)
    {
        using var dir = new TempDir();
        // Entries ending in a slash are created as directories. Others are written as empty files.
        if (entry.EndsWith('/')) Directory.CreateDirectory(dir.Combine(entry));
        else dir.Write(entry, "");

        Assert.Equal(dir.Combine(expected), ManagedVenvLocation.Resolve(dir.Combine("project"), dir.Combine("local")));
    }
}

public class UninstallShutdownTests
{
    [Theory]
    [InlineData(true, "codebuilder,connect,cleanup,launcher")]
    [InlineData(false, "codebuilder,connect,launcher")]
    public async Task StopsComponentsInOrder(bool cleanup, string expected)
    {
        var steps = new List<string>();
        Func<CancellationToken, Task> Step(string name) => _ => { steps.Add(name); return Task.CompletedTask; };

        // Steps are expected to run in the order codebuilder, connect, cleanup, launcher, and the
        // cleanup step is skipped when its flag is false.
        await UninstallShutdownCoordinator.ExecuteAsync(Step("codebuilder"), Step("connect"), Step("cleanup"), Step("launcher"), cleanup, CancellationToken.None);

        Assert.Equal(expected, string.Join(",", steps));
    }

    [Fact]
    public async Task AFailedStepStopsTheShutdown()
    {
        var launcherStopped = false;
        // The exception from the failing step propagates unchanged, and no later step runs, so the
        // launcher stays running.
        await Assert.ThrowsAsync<InvalidOperationException>(() => UninstallShutdownCoordinator.ExecuteAsync(
            _ => Task.CompletedTask, _ => throw new InvalidOperationException("UNINSTALL_COMPONENT_SHUTDOWN_FAILED"),
            _ => Task.CompletedTask, _ => { launcherStopped = true; return Task.CompletedTask; }, true, CancellationToken.None));
        Assert.False(launcherStopped);
    }

    /// <summary>
    /// Expected outcomes by case. "exits" returns its code at once. "exits-when-terminated" is
    /// terminated after the first wait times out and then returns 7. "exited-before-termination"
    /// reports an exit at the check, so it is never terminated. "stuck" times out after
    /// termination. A failing termination surfaces as its own error code.
    /// </summary>
    [Theory]
    [InlineData("exits", "3", false)]
    [InlineData("exits-when-terminated", "7", true)]
    [InlineData("exited-before-termination", "7", false)]
    [InlineData("stuck", "PARSEC_CLEANUP_TIMEOUT", true)]
    [InlineData("termination-fails", "PARSEC_CLEANUP_TERMINATION_FAILED", false)]
    public async Task WaitsForCleanupThenTerminates(string behaviour, string expected, bool terminated)
    {
        var wasTerminated = false;
        var waits = 0;
        // Task.Delay with an infinite timeout only ends when the token is cancelled, so a hanging
        // wait depends on the coordinator cancelling it after its timeout.
        async Task<int> WaitForExit(CancellationToken token)
        {
            waits++;
            if (behaviour == "exits") return 3;
            // The && operators bind tighter than ||. The 7 comes either after termination or on
            // the second wait of the "exited-before-termination" case.
            if (wasTerminated && behaviour == "exits-when-terminated" || waits == 2 && behaviour == "exited-before-termination") return 7;
            await Task.Delay(Timeout.Infinite, token);
            return -1;
        }

        string result;
        try
        {
            result = (await UninstallShutdownCoordinator.WaitForCleanupExitOrTerminateAsync(WaitForExit,
                () => behaviour == "exited-before-termination",
                () => { if (behaviour == "termination-fails") throw new InvalidOperationException(); wasTerminated = true; },
                TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(50), CancellationToken.None)).ToString();
        }
        catch (InvalidOperationException error) { result = error.Message; }

        Assert.Equal((expected, terminated), (result, wasTerminated));
    }
}
