/*
 * Tests for the game-side services: rewriting options files one at a time or as a batch with
 * rollback, profile repair that keeps worlds, desktop install detection from registrations,
 * startup protection timing, and lesson world downloads and import watching. File tests run in a
 * TempDir and check the exact text afterwards. Repair uses a stub store resetter and an injected
 * free-space function, protection uses ManualTime so each timeout boundary can be stepped to the
 * millisecond, and the world client gets a StubHandler with a fixed status and body.
 */
using System.IO.Compression;
using System.Net;

namespace TalneVio.App.Core.Tests;

public class MinecraftOptionsTests
{
    [Fact]
    public async Task OptimizesOptionsKeepingTheFilesOwnShape()
    {
        using var dir = new TempDir();
        // CRLF endings and a repeated gfx_viewdistance key show whether line endings and order
        // survive and what happens to the repeat.
        const string original = "gfx_viewdistance:200\r\nmouse_sensitivity:0.5\r\ngfx_raytracing:1\r\ngfx_viewdistance:10\r\n";
        var path = dir.Write("options.txt", original);

        var result = await MinecraftOptionsOptimizer.OptimizeAsync(path);

        var text = File.ReadAllText(path);
        // Trace: 200 becomes 80, mouse_sensitivity keeps 0.5, raytracing 1 becomes 0, the later
        // duplicate line is gone, and gfx_particleviewdistance:0 follows as the first added key;
        // added keys run through to gfx_debug_trace, all with CRLF.
        Assert.StartsWith("gfx_viewdistance:80\r\nmouse_sensitivity:0.5\r\ngfx_raytracing:0\r\ngfx_particleviewdistance:0\r\n", text);
        Assert.EndsWith("gfx_debug_trace:0\r\n", text);
        Assert.Contains("gfx_raytracing", result.ChangedKeys);
        Assert.DoesNotContain("mouse_sensitivity", result.ChangedKeys);
        // The backup next to the file holds the exact original text, and a second run finds
        // nothing to change.
        Assert.Equal(original, File.ReadAllText(path + ".talnevio.bak"));
        Assert.Empty((await MinecraftOptionsOptimizer.OptimizeAsync(path)).ChangedKeys);

        // LF endings, a repeated key and no final newline: the result keeps one line set to 0,
        // leaves the other line alone, and adds no final newline.
        var cloud = dir.Write("cloud.txt", "toggle_edu_cloud_backup:1\nx:y\ntoggle_edu_cloud_backup:1");
        await MinecraftOptionsOptimizer.EnsureCloudBackupDisabledAsync(cloud);
        Assert.Equal("toggle_edu_cloud_backup:0\nx:y", File.ReadAllText(cloud));

        var profile = dir.Combine("fresh", "options.txt");
        // The profile folder does not exist yet; the default profile ends with the language and
        // disabled cloud backup after the graphics keys.
        await MinecraftOptionsOptimizer.WriteDefaultProfileAsync(profile);
        Assert.EndsWith("gfx_debug_trace:0\r\ngame_language:pl_PL\r\ntoggle_edu_cloud_backup:0\r\n", File.ReadAllText(profile));
    }

    /// <summary>
    /// The valid row also has a blank line and a game_language entry, yet the result holds only the
    /// other two keys. Rejected rows leave cloud backup at 1, capitalise a key, or leave a value
    /// empty.
    /// </summary>
    [Theory]
    [InlineData("gfx_viewdistance:48\n\ngame_language:en_US\ntoggle_edu_cloud_backup:0", true)]
    [InlineData("gfx_viewdistance:48\ntoggle_edu_cloud_backup:1", false)]
    [InlineData("Gfx_viewdistance:48\ntoggle_edu_cloud_backup:0", false)]
    [InlineData("gfx_viewdistance:\ntoggle_edu_cloud_backup:0", false)]
    public void ReadsOnlyTemplatesThatDisableCloudBackup(string template, bool valid)
    {
        using var dir = new TempDir();
        var path = dir.Write("template.txt", template);

        // The equality assertion runs inside Record.Exception, so a wrong dictionary would also
        // produce an error; the next check accepts an error only as InvalidDataException, which
        // keeps the two cases apart.
        var error = Record.Exception(() =>
            Assert.Equal(new Dictionary<string, string> { ["gfx_viewdistance"] = "48", ["toggle_edu_cloud_backup"] = "0" }, MinecraftOptionsTemplate.Read(path)));

        Assert.Equal(valid, error is null);
        Assert.True(valid || error is InvalidDataException);
    }

    [Fact]
    public async Task OptimizesABatchOfFiles()
    {
        using var dir = new TempDir();
        var first = dir.Write("a/options.txt", "gfx_viewdistance:200\n");
        var second = dir.Write("b/options.txt", "gfx_msaa:4\n");

        var batch = await new MinecraftOptionsBatchOptimizer().OptimizeAsync([first, second]);

        Assert.Equal(36, batch.ChangedKeyCount);
        Assert.Equal([first, second], batch.Results.Select(result => result.Path));
        // Results come back in input order, and the second file keeps its LF ending with gfx_msaa
        // lowered from 4 to 1.
        Assert.StartsWith("gfx_msaa:1\n", File.ReadAllText(second));
    }

    [Fact]
    public async Task AFailingFileRollsTheWholeBatchBack()
    {
        using var dir = new TempDir();
        var first = dir.Write("a/options.txt", "gfx_viewdistance:200\n");
        var second = dir.Write("b/options.txt", "gfx_msaa:4\n");
        var optimizer = new MinecraftOptionsBatchOptimizer();

        // A missing second path fails the batch, and the first file, though valid, keeps its
        // original text.
        var missing = await Assert.ThrowsAsync<MinecraftOptionsBatchException>(() => optimizer.OptimizeAsync([first, dir.Combine("c", "options.txt")]));
        Assert.Equal("MINECRAFT_OPTIONS_NOT_FOUND", missing.Code);
        Assert.Equal("gfx_viewdistance:200\n", File.ReadAllText(first));

        // The optimizer cannot move its backup over a folder, so the second file fails after the first was rewritten.
        Directory.CreateDirectory(second + ".talnevio.bak");
        var failed = await Assert.ThrowsAsync<MinecraftOptionsBatchException>(() => optimizer.OptimizeAsync([first, second]));

        // The failure names the second file, while the first, already rewritten, is put back and
        // loses its backup file.
        Assert.Equal(("MINECRAFT_OPTIONS_BATCH_FAILED", second), (failed.Code, failed.Path));
        Assert.Equal("gfx_viewdistance:200\n", File.ReadAllText(first));
        Assert.False(File.Exists(first + ".talnevio.bak"));
        Assert.Equal("gfx_msaa:4\n", File.ReadAllText(second));
    }
}

public class MinecraftRepairTests
{
    /// <summary>
    /// Stub resetter: it fires the optional cancellation source first, then acts out the configured
    /// result and returns it.
    /// </summary>
    private sealed class Resetter(MinecraftStoreResetResult result, string profileRoot, CancellationTokenSource? cancel = null) : IMinecraftStoreResetter
    {
        public Task<MinecraftStoreResetResult> ResetExactPackageAsync(CancellationToken cancellationToken)
        {
            cancel?.Cancel();
            // A native reset replaces the package's profile; otherwise the service resets it itself.
            if (result == MinecraftStoreResetResult.NativeResetCompleted) Directory.Delete(profileRoot, true);
            return Task.FromResult(result);
        }
    }

    /// <summary>
    /// Builds a profile with a world, an options file at view distance 200 and a stray file, plus
    /// an identity token and an empty oneauth folder that every profile in the same TempDir shares.
    /// </summary>
    private static MinecraftRepairRequest Profile(TempDir dir, string name, MinecraftRepairKind kind)
    {
        dir.Write($"{name}/games/com.mojang/minecraftWorlds/w1/level.dat", "world");
        dir.Write($"{name}/games/com.mojang/minecraftpe/options.txt", "gfx_viewdistance:200");
        dir.Write($"{name}/games/com.mojang/broken.bin", "x");
        dir.Write("identity/token", "t");
        Directory.CreateDirectory(dir.Combine("oneauth"));
        return new MinecraftRepairRequest(kind, dir.Combine(name), dir.Combine("backup"), dir.Combine("identity"), dir.Combine("oneauth"));
    }

    [Theory]
    [InlineData(MinecraftStoreResetResult.NativeResetCompleted)]
    [InlineData(MinecraftStoreResetResult.LocalProfileResetRequired)]
    public async Task RepairsDesktopAndStoreKeepingWorlds(MinecraftStoreResetResult storeReset)
    {
        using var dir = new TempDir();
        var desktop = Profile(dir, "desktop", MinecraftRepairKind.Desktop);
        var store = Profile(dir, "store", MinecraftRepairKind.Store);

        var results = await new MinecraftRepairService(new Resetter(storeReset, store.ProfileRoot), availableFreeSpace: _ => long.MaxValue).RepairAllAsync([desktop, store]);

        // For each profile the worlds are restored, the stray file is gone, the options are
        // rewritten from 200 to 80, and the backup holds a copy of the worlds under content.
        foreach (var (request, result) in new[] { desktop, store }.Zip(results))
        {
            var mojang = Path.Combine(request.ProfileRoot, "games", "com.mojang");
            Assert.True(result.WorldsRestored);
            Assert.Equal("world", File.ReadAllText(Path.Combine(mojang, "minecraftWorlds", "w1", "level.dat")));
            Assert.False(File.Exists(Path.Combine(mojang, "broken.bin")));
            Assert.StartsWith("gfx_viewdistance:80\r\n", File.ReadAllText(Path.Combine(mojang, "minecraftpe", "options.txt")));
            Assert.True(File.Exists(Path.Combine(result.BackupDirectory, "content", "minecraftWorlds", "w1", "level.dat")));
        }
        Assert.Empty(Directory.EnumerateFileSystemEntries(dir.Combine("identity")));
        // Only these five top-level folders remain, so no working or temporary folder is left
        // behind.
        Assert.Equal(["backup", "desktop", "identity", "oneauth", "store"], Directory.GetDirectories(dir.Path).Select(Path.GetFileName).Order());
    }

    /// <summary>
    /// Each fault must be caught in the preflight stage: a file held open with no sharing, an
    /// identity cache nested inside the profile, and 64 MiB free (64L &lt;&lt; 20 = 67,108,864
    /// bytes), which must count as too little for the backup. Nothing moves: options unchanged, no
    /// backup folder, token still there.
    /// </summary>
    [Theory]
    [InlineData("locked", "MINECRAFT_REPAIR_LOCKED_FILE")]
    [InlineData("nested", "MINECRAFT_REPAIR_INVALID_PATH")]
    [InlineData("full", "MINECRAFT_REPAIR_BACKUP_SPACE")]
    public async Task StopsBeforeChangingAnything(string fault, string code)
    {
        using var dir = new TempDir();
        var request = Profile(dir, "desktop", MinecraftRepairKind.Desktop);
        if (fault == "nested") request = request with { IdentityCacheRoot = Path.Combine(request.ProfileRoot, "identity") };
        using var held = fault == "locked"
            ? new FileStream(dir.Combine("desktop/games/com.mojang/broken.bin"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)
            : null;

        var error = await Assert.ThrowsAsync<MinecraftRepairException>(() =>
            new MinecraftRepairService(new Resetter(MinecraftStoreResetResult.NativeResetCompleted, request.ProfileRoot), availableFreeSpace: _ => fault == "full" ? 64L << 20 : long.MaxValue).RepairAsync(request));

        Assert.Equal((code, "preflight"), (error.Code, error.Stage));
        Assert.Equal("gfx_viewdistance:200", File.ReadAllText(dir.Combine("desktop/games/com.mojang/minecraftpe/options.txt")));
        Assert.False(Directory.Exists(dir.Combine("backup")));
        Assert.True(File.Exists(dir.Combine("identity", "token")));
    }

    [Fact]
    public async Task CancellingBeforeTheProfileMovesKeepsIt()
    {
        using var dir = new TempDir();
        var request = Profile(dir, "store", MinecraftRepairKind.Store);
        using var cancel = new CancellationTokenSource();

        // The resetter cancels the token while it runs and reports that a local reset is needed;
        // the service must then stop with a cancellation and leave the profile's options file as
        // it was.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new MinecraftRepairService(new Resetter(MinecraftStoreResetResult.LocalProfileResetRequired, request.ProfileRoot, cancel), availableFreeSpace: _ => long.MaxValue).RepairAsync(request, cancel.Token));

        Assert.Equal("gfx_viewdistance:200", File.ReadAllText(dir.Combine("store/games/com.mojang/minecraftpe/options.txt")));
    }
}

public class MinecraftDetectionTests
{
    private static readonly HashSet<string> Files = [@"C:\Games\Edu\Minecraft.Windows.exe", @"D:\Edu\Minecraft.Windows.exe", @"C:\Legacy\Minecraft.Windows.exe"];

    /// <summary>
    /// Every requested location is registered under one fixed publisher, and an extra registration
    /// for the D:\Edu folder, which does hold the executable, is added under a different publisher;
    /// the first test passes only if that extra one is ignored.
    /// </summary>
    private static MinecraftDesktopDetectionResult Detect(string[] locations, string[] legacy, bool registryAvailable = true) =>
        MinecraftDesktopInstallationPolicy.Detect(
            [
                .. locations.Select(location => new MinecraftDesktopRegistration("Minecraft Education", "Microsoft Studios", location)),
                new MinecraftDesktopRegistration("Minecraft Education", "Someone Else", @"D:\Edu")
            ],
            location => MinecraftDesktopPathPolicy.ResolveExecutable(location, Files.Contains),
            legacy, Files.Contains, registryAvailable);

    /// <summary>
    /// A location written as " c:/Games/Edu/ ", with padding, forward slashes, a lowercase drive
    /// and a trailing slash, still resolves to the canonical executable path, reported as found in
    /// the registry.
    /// </summary>
    [Fact]
    public void DetectsTheRegisteredDesktopInstall() =>
        Assert.Equal(new MinecraftDesktopDetectionResult(MinecraftDesktopDetectionStatus.Installed, @"C:\Games\Edu\Minecraft.Windows.exe", "registry"),
            Detect([" c:/Games/Edu/ "], []));

    /// <summary>
    /// Rows: two valid registrations give Ambiguous; a registration with no executable falls back
    /// to the legacy list, whose first candidate is missing and second exists; missing,
    /// network-share and dot-dot locations give CorruptRegistration; an unavailable registry gives
    /// DetectionFailed; nothing registered gives NotInstalled.
    /// </summary>
    [Theory]
    [InlineData(new[] { @"C:\Games\Edu", @"D:\Edu" }, new string[0], true, MinecraftDesktopDetectionStatus.Ambiguous, null)]
    [InlineData(new[] { @"C:\Missing" }, new[] { @"C:\Nowhere\Minecraft.Windows.exe", @"C:\Legacy\Minecraft.Windows.exe" }, true, MinecraftDesktopDetectionStatus.Installed, @"C:\Legacy\Minecraft.Windows.exe")]
    [InlineData(new[] { @"C:\Missing", @"\\server\share\Edu", @"C:\Games\..\Games\Edu" }, new string[0], true, MinecraftDesktopDetectionStatus.CorruptRegistration, null)]
    [InlineData(new string[0], new string[0], false, MinecraftDesktopDetectionStatus.DetectionFailed, null)]
    [InlineData(new string[0], new string[0], true, MinecraftDesktopDetectionStatus.NotInstalled, null)]
    public void NeverGuessesAnUnclearInstall(string[] locations, string[] legacy, bool registryAvailable, MinecraftDesktopDetectionStatus status, string? executable)
    {
        var result = Detect(locations, legacy, registryAvailable);
        Assert.Equal((status, executable), (result.Status, result.ExecutablePath));
    }
}

public class MinecraftStartupProtectionTests
{
    private static readonly MinecraftProcessObservation Windowless = new(new MinecraftProcessIdentity(10, 1), false);

    /// <summary>
    /// Protected before any process appears and while it has no window, WindowVisible once it shows
    /// one, and BackgroundOnly when the same process later loses its window.
    /// </summary>
    [Fact]
    public void ProtectsAStartingGameUntilItsWindowShows()
    {
        var time = new ManualTime(DateTimeOffset.UnixEpoch);
        var protection = new MinecraftStartupProtection(time);

        protection.Begin();
        Assert.Equal(MinecraftRuntimeState.StartingProtected, protection.Evaluate([]));
        time.Advance(TimeSpan.FromSeconds(5));
        Assert.Equal(MinecraftRuntimeState.StartingProtected, protection.Evaluate([Windowless]));
        Assert.Equal(MinecraftRuntimeState.WindowVisible, protection.Evaluate([Windowless with { HasVisibleWindow = true }]));
        Assert.Equal(MinecraftRuntimeState.BackgroundOnly, protection.Evaluate([Windowless]));
    }

    /// <summary>
    /// Three runs: no process within ProcessDiscoveryTimeout ends as Stopped; a process seen and
    /// then gone is Stopped at once; a windowless process is still protected at exactly
    /// ProtectionTimeout.
    /// </summary>
    [Fact]
    public void EndsProtectionForAGameThatNeverShowsOrLeaves()
    {
        var time = new ManualTime(DateTimeOffset.UnixEpoch);
        var protection = new MinecraftStartupProtection(time);

        protection.Begin();
        time.Advance(MinecraftStartupProtection.ProcessDiscoveryTimeout);
        Assert.Equal(MinecraftRuntimeState.Stopped, protection.Evaluate([]));

        protection.Begin();
        Assert.Equal(MinecraftRuntimeState.StartingProtected, protection.Evaluate([Windowless]));
        Assert.Equal(MinecraftRuntimeState.Stopped, protection.Evaluate([]));

        protection.Begin();
        time.Advance(MinecraftStartupProtection.ProtectionTimeout);
        Assert.Equal(MinecraftRuntimeState.StartingProtected, protection.Evaluate([Windowless]));
        // One second later a new identity with second number 2 appears and is protected; it stays
        // protected 999 ms after that and becomes BackgroundOnly exactly 1000 ms after it was
        // first seen.
        time.Advance(TimeSpan.FromSeconds(1));
        var restarted = Windowless with { Identity = new MinecraftProcessIdentity(10, 2) };
        Assert.Equal(MinecraftRuntimeState.StartingProtected, protection.Evaluate([restarted]));
        time.Advance(TimeSpan.FromMilliseconds(999));
        Assert.Equal(MinecraftRuntimeState.StartingProtected, protection.Evaluate([restarted]));
        time.Advance(TimeSpan.FromMilliseconds(1));
        Assert.Equal(MinecraftRuntimeState.BackgroundOnly, protection.Evaluate([restarted]));
    }
}

public class MinecraftWorldStarterTests
{
    private static readonly string Token = new('t', 43);

    private static (MinecraftWorldStarterClient Client, StubHandler Handler) Client(TempDir dir, HttpStatusCode status, byte[] body)
    {
        var handler = new StubHandler(_ => new HttpResponseMessage(status) { Content = new ByteArrayContent(body) });
        return (new MinecraftWorldStarterClient(new HttpClient(handler), new Uri(CandidateBackendAddress.PublicBase), dir.Combine("cache")), handler);
    }

    [Fact]
    public async Task FetchesAValidatedLessonWorld()
    {
        using var dir = new TempDir();
        var archive = Bytes.Zip("level.dat", "db/CURRENT", "db/");
        var (client, handler) = Client(dir, HttpStatusCode.OK, archive);

        var path = await client.DownloadAsync(Token, 7, CancellationToken.None);

        Assert.Equal(archive, File.ReadAllBytes(path));
        Assert.Equal(".mcworld", Path.GetExtension(path));
        var request = handler.Requests.Single().Request;
        Assert.Equal(CandidateBackendAddress.PublicBase + "minecraft-world?lessonId=7", request.RequestUri!.AbsoluteUri);
        Assert.Equal("Bearer " + Token, request.Headers.Authorization!.ToString());
    }

    /// <summary>
    /// Rows: an archive entry escaping with .. and a body that is not a zip are both unsupported;
    /// 401 maps to SESSION_EXPIRED and 404 to STARTER_UNAVAILABLE.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, "../escape.txt", "STARTER_UNSUPPORTED")]
    [InlineData(HttpStatusCode.OK, null, "STARTER_UNSUPPORTED")]
    [InlineData(HttpStatusCode.Unauthorized, "level.dat", "SESSION_EXPIRED")]
    [InlineData(HttpStatusCode.NotFound, "level.dat", "STARTER_UNAVAILABLE")]
    public async Task RefusesAnArchiveItCannotTrust(HttpStatusCode status, string? entry, string code)
    {
        using var dir = new TempDir();
        var (client, _) = Client(dir, status, entry is null ? "not a zip"u8.ToArray() : Bytes.Zip("level.dat", entry));

        var error = await Assert.ThrowsAsync<MinecraftWorldStarterException>(() => client.DownloadAsync(Token, 7, CancellationToken.None));

        Assert.Equal(code, error.Code);
        // GetFiles throws on a missing folder, so the cache folder must exist yet hold no file
        // after any failure.
        Assert.Empty(Directory.GetFiles(dir.Combine("cache")));
    }

    [Fact]
    public async Task WatchesForTheImportedWorld()
    {
        using var dir = new TempDir();
        string[] roots = [dir.Combine("worlds")];
        Directory.CreateDirectory(dir.Combine("worlds", "old"));
        // The snapshot is taken while only old exists; then an empty half-written folder and a new
        // folder holding level.dat appear, and the expected result is the one with level.dat.
        var before = MinecraftWorldImportMonitor.Snapshot(roots);
        Directory.CreateDirectory(dir.Combine("worlds", "half-written"));
        var world = Path.GetDirectoryName(dir.Write("worlds/new/level.dat", ""))!;

        Assert.Equal(world, await MinecraftWorldImportMonitor.WaitForNewWorldAsync(roots, before, TimeSpan.FromSeconds(5), CancellationToken.None, TimeSpan.FromMilliseconds(10)));
        // With a snapshot taken after all folders exist, nothing is new, so the wait ends with
        // null once its 50 ms timeout passes.
        Assert.Null(await MinecraftWorldImportMonitor.WaitForNewWorldAsync(roots, MinecraftWorldImportMonitor.Snapshot(roots), TimeSpan.FromMilliseconds(50), CancellationToken.None, TimeSpan.FromMilliseconds(10)));
    }
}
