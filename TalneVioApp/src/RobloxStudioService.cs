/*
 * Finds an installed Roblox Studio build on disk, launches it either plain or with a local place
 * file, and reports whether its processes are absent, visible or running only in the background.
 * Process observations (process id, start time and whether a visible window was found) are
 * gathered without holding a lock, then passed to one shared startup-protection object under
 * _stateLock. Both launch methods call Begin on that object just before starting the process and
 * Cancel if the start throws. Background shutdown re-checks each process's start time before
 * killing it, so a reused process id is not killed.
 */
using System.Diagnostics;
using System.IO;
using System.Security;
using System.ComponentModel;
using System.Runtime.InteropServices;
using TalneVio.App.Core;
using Microsoft.Win32;

namespace TalneVio.App;

internal sealed class RobloxStudioService
{
    /// <summary>
    /// Limits how long one shutdown pass waits for killed processes to exit; it is combined with
    /// the caller's token through a linked source.
    /// </summary>
    private static readonly TimeSpan ExitTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Shared by every method that evaluates or starts protection, and every access below is inside
    /// lock (_stateLock).
    /// </summary>
    private readonly MinecraftStartupProtection _startupProtection = new(null);
    private readonly object _stateLock = new();

    /// <summary>
    /// These roots serve two purposes: locating installs, and letting IsStudioProcess accept a
    /// running executable only if its version folder sits directly under one of them.
    /// </summary>
    private static IEnumerable<string> VersionRoots()
    {
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Roblox", "Versions");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Roblox", "Versions");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Roblox", "Versions");
    }

    /// <summary>
    /// Reads Studio versions from both hives and both registry views, keeping only strings that
    /// pass IsValidVersion. Duplicates are possible and are removed by the caller's HashSet, and
    /// the result only breaks ties when ranking installs.
    /// </summary>
    private static IEnumerable<string> RegisteredVersions()
    {
        var versions = new List<string>();
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            foreach (var keyPath in new[]
                     {
                         @"SOFTWARE\ROBLOX Corporation\Environments\roblox-studio",
                         @"SOFTWARE\WOW6432Node\ROBLOX Corporation\Environments\roblox-studio"
                     })
            {
                try
                {
                    // OpenSubKey yields null for a missing key, and the key?. check then skips
                    // that path without throwing.
                    using var key = root.OpenSubKey(keyPath);
                    foreach (var valueName in new[] { "curQTStudioVer", "version" })
                    {
                        if (key?.GetValue(valueName) is string version &&
                            RobloxStudioVersionPolicy.IsValidVersion(version))
                            versions.Add(version);
                    }
                }
                catch (SecurityException)
                {
                    // Registry is only an additional signal.
                }
                catch (UnauthorizedAccessException)
                {
                    // Registry is only an additional signal.
                }
            }
        }

        return versions;
    }

    /// <summary>
    /// Returns null when no root holds a valid version folder containing the executable. Ranking: a
    /// folder matching publishedVersion first, then a registry-listed version, then the newest
    /// executable write time. Example: A is registered and older, B is newer and unregistered, and
    /// publishedVersion is null; every candidate ties on the first key, so A wins.
    /// </summary>
    public RobloxStudioInstallation? DetectInstallation(string? publishedVersion = null)
    {
        var registered = RegisteredVersions().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var candidates = new List<RobloxStudioInstallation>();
        foreach (var root in VersionRoots())
        {
            if (!Directory.Exists(root)) continue;
            try
            {
                foreach (var directory in Directory.EnumerateDirectories(root))
                {
                    // The folder name itself is treated as the version, and folders whose name
                    // fails validation are ignored.
                    var version = Path.GetFileName(directory);
                    if (!RobloxStudioVersionPolicy.IsValidVersion(version)) continue;
                    var executable = Path.Combine(directory, "RobloxStudioBeta.exe");
                    if (File.Exists(executable))
                        candidates.Add(new RobloxStudioInstallation(executable, version));
                }
            }
            catch (IOException)
            {
                // A root may disappear between initialization and enumeration.
            }
            catch (UnauthorizedAccessException)
            {
                // Detection remains fail-closed for an inaccessible root.
            }
        }

        // Sorting descending on a bool puts true before false, so each key promotes matching
        // candidates.
        return candidates
            .OrderByDescending(candidate => candidate.Version.Equals(publishedVersion, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(candidate => registered.Contains(candidate.Version))
            .ThenByDescending(candidate => File.GetLastWriteTimeUtc(candidate.ExecutablePath))
            .FirstOrDefault();
    }

    public MinecraftRuntimeState GetRuntimeState()
    {
        // Process and window queries run outside the lock so slow lookups do not block other
        // callers; only Evaluate is serialized.
        var observations = ObserveProcesses(out _);
        lock (_stateLock)
        {
            return _startupProtection.Evaluate(observations);
        }
    }

    public bool TryActivateRunning()
    {
        // The evaluation result is discarded here; the call only keeps the protection state
        // current with the latest observations.
        var observations = ObserveProcesses(out var processWindows);
        lock (_stateLock)
        {
            _startupProtection.Evaluate(observations);
        }
        // Distinct avoids activating one handle twice, and Any stops at the first handle that
        // activates; the result is false when no window was found.
        return processWindows.Values.Distinct().Any(WindowActivation.ActivateHandle);
    }

    /// <summary>
    /// Makes at most two passes; a pass returns early with a fresh reading whenever the state is no
    /// longer RunningInBackground.
    /// </summary>
    public async Task<MinecraftRuntimeState> StopBackgroundProcessesAsync(CancellationToken cancellationToken)
    {
        for (var pass = 0; pass < 2; ++pass)
        {
            if (GetRuntimeState() != MinecraftRuntimeState.RunningInBackground)
                return GetRuntimeState();

            var processes = GetStudioProcesses();
            Dictionary<int, long> snapshot;
            try
            {
                // Start times are captured per id before anything is killed; long.MinValue marks a
                // start time that could not be read.
                snapshot = processes.ToDictionary(process => process.Id, ReadStartTimeUtcTicks);
                // If any Studio process has a visible window, nothing is killed and Visible is
                // reported instead.
                if (MinecraftWindowLocator.FindVisibleWindows(snapshot.Keys.ToHashSet()).Count > 0)
                    return MinecraftRuntimeState.Visible;
                foreach (var process in processes)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Without a readable start time the identity cannot be re-checked before
                    // killing, so the whole operation aborts.
                    if (snapshot[process.Id] == long.MinValue)
                        throw new CatalogException("ROBLOX_PROCESS_IDENTITY_UNKNOWN",
                            "Nie udało się bezpiecznie sprawdzić Roblox Studio działającego w tle.");
                    // A differing start time means the id now belongs to a different process,
                    // which is skipped.
                    if (process.HasExited || ReadStartTimeUtcTicks(process) != snapshot[process.Id]) continue;
                    if (MinecraftWindowLocator.FindVisibleWindows(new HashSet<int> { process.Id }).Count > 0)
                        return MinecraftRuntimeState.Visible;
                    if (IsStudioProcess(process))
                        process.Kill(entireProcessTree: true);
                }

                // The linked token cancels either when the caller cancels or when ExitTimeout
                // elapses.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(ExitTimeout);
                await Task.WhenAll(processes.Select(async process =>
                {
                    try { await process.WaitForExitAsync(timeout.Token); }
                    catch (InvalidOperationException)
                    {
                        // The process may have exited after the identity check.
                    }
                }));
            }
            catch (Exception exception)
                when (exception is Win32Exception or InvalidOperationException ||
                      (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
                // A timeout reaches here as OperationCanceledException while the caller's token is
                // not cancelled and becomes this error; a genuine caller cancellation propagates
                // unchanged.
                throw new CatalogException(
                    "ROBLOX_BACKGROUND_SHUTDOWN_FAILED",
                    "Nie udało się zamknąć Roblox Studio działającego w tle.");
            }
            finally
            {
                // Process objects are disposed after every pass; the next pass fetches new ones.
                foreach (var process in processes)
                    process.Dispose();
            }

            // A short pause lets exits settle before the next pass re-reads the state.
            await Task.Delay(100, cancellationToken);
        }

        // Still RunningInBackground after both passes is reported as a failure rather than
        // returned.
        var state = GetRuntimeState();
        if (state == MinecraftRuntimeState.RunningInBackground)
            throw new CatalogException(
                "ROBLOX_BACKGROUND_SHUTDOWN_FAILED",
                "Roblox Studio nadal działa w tle.");
        return state;
    }

    public async Task LaunchInstalledAsync(
        RobloxStudioInstallation installation,
        CancellationToken cancellationToken)
    {
        // Verification runs before Begin, so a verification failure leaves the protection state
        // untouched.
        await RobloxStudioInstaller.VerifyAsync(installation.ExecutablePath, cancellationToken);
        lock (_stateLock)
            _startupProtection.Begin();
        try
        {
            var startInfo = new ProcessStartInfo(installation.ExecutablePath) { UseShellExecute = true };
            // Only a successful start matters here; the Process object is released immediately.
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("ROBLOX_START_FAILED");
        }
        catch
        {
            // Undoes the earlier Begin so a failed start does not leave protection active, then
            // rethrows the original exception.
            lock (_stateLock)
                _startupProtection.Cancel();
            throw;
        }
    }

    public async Task LaunchEditFileAsync(
        RobloxStudioInstallation installation,
        string starterPath,
        CancellationToken cancellationToken)
    {
        await RobloxStudioInstaller.VerifyAsync(installation.ExecutablePath, cancellationToken);
        // Example: an absolute path ending in .rbxl passes; a relative "lesson.rbxl" or a ".rbxlx"
        // file is rejected.
        if (string.IsNullOrWhiteSpace(starterPath) || !Path.IsPathFullyQualified(starterPath) ||
            !Path.GetExtension(starterPath).Equals(".rbxl", StringComparison.OrdinalIgnoreCase))
        {
            throw new CatalogException("ROBLOX_STARTER_INVALID", "Projekt startowy Roblox jest nieprawidłowy.");
        }

        RobloxLessonStarterClient.ValidateCachedFile(starterPath);
        // UseShellExecute must be false for ArgumentList to be used; the working directory is the
        // version folder.
        var startInfo = new ProcessStartInfo(installation.ExecutablePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(installation.ExecutablePath)!
        };
        startInfo.ArgumentList.Add("--task");
        startInfo.ArgumentList.Add("EditFile");
        startInfo.ArgumentList.Add("--localPlaceFile");
        startInfo.ArgumentList.Add(Path.GetFullPath(starterPath));
        // Begin comes after all validation, so the throws above never need a matching Cancel.
        lock (_stateLock)
            _startupProtection.Begin();
        try
        {
            using var process = Process.Start(startInfo) ??
                                throw new InvalidOperationException("ROBLOX_START_FAILED");
        }
        catch
        {
            lock (_stateLock)
                _startupProtection.Cancel();
            throw;
        }
    }

    /// <summary>
    /// Starts protection for a launch performed elsewhere; no Cancel is paired with it here.
    /// </summary>
    public void BeginStartupProtection()
    {
        lock (_stateLock)
            _startupProtection.Begin();
    }

    /// <summary>
    /// Polls every 250 ms for up to 10 seconds and returns as soon as the state is NotRunning or
    /// Visible; otherwise it returns one final reading, such as RunningInBackground. Cancellation
    /// surfaces from Task.Delay.
    /// </summary>
    public async Task<MinecraftRuntimeState> WaitForWindowAsync(CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();
        while (Stopwatch.GetElapsedTime(started) < TimeSpan.FromSeconds(10))
        {
            var state = GetRuntimeState();
            if (state is MinecraftRuntimeState.NotRunning or MinecraftRuntimeState.Visible)
                return state;
            await Task.Delay(250, cancellationToken);
        }

        return GetRuntimeState();
    }

    /// <summary>
    /// Produces one observation per Studio process, and the out map links process ids to window
    /// handles.
    /// </summary>
    private static IReadOnlyList<MinecraftProcessObservation> ObserveProcesses(
        out IReadOnlyDictionary<int, nint> windows)
    {
        var processes = GetStudioProcesses();
        try
        {
            var ids = processes.Select(process => process.Id).ToHashSet();
            var windowLookupFailed = false;
            // Example: with two processes and a failed lookup, both observations are flagged as
            // having a window while the map stays empty, so TryActivateRunning activates nothing.
            try { windows = MinecraftWindowLocator.FindVisibleWindows(ids); }
            catch (Win32Exception)
            {
                windows = new Dictionary<int, nint>();
                // An unknown lookup result must suppress fail-open duplicate
                // launches; per-process subsequent attempts still use their timeout.
                windowLookupFailed = ids.Count > 0;
            }

            // An out parameter cannot be captured inside a lambda, so it is copied to a local
            // first.
            var visibleWindows = windows;
            return processes
                .Select(process => new MinecraftProcessObservation(
                    new MinecraftProcessIdentity(process.Id, ReadStartTimeUtcTicks(process)),
                    windowLookupFailed || visibleWindows.ContainsKey(process.Id)))
                .ToArray();
        }
        finally
        {
            // Observations keep only id and start ticks, so the Process objects can be disposed
            // here.
            foreach (var process in processes)
                process.Dispose();
        }
    }

    private static Process[] GetStudioProcesses()
    {
        // Matching by name alone is not enough; each candidate is filtered, and rejected ones are
        // disposed at once.
        var candidates = Process.GetProcessesByName("RobloxStudioBeta");
        var result = new List<Process>();
        foreach (var candidate in candidates)
        {
            if (IsStudioProcess(candidate))
                result.Add(candidate);
            else
                candidate.Dispose();
        }
        return result.ToArray();
    }

    /// <summary>
    /// Accepts a process only if it is in this app's session, runs RobloxStudioBeta.exe from a
    /// validly named version folder, and that folder sits directly under a VersionRoots root. Any
    /// access error yields false, so unreadable processes are excluded rather than thrown.
    /// </summary>
    private static bool IsStudioProcess(Process process)
    {
        try
        {
            using var current = Process.GetCurrentProcess();
            if (process.SessionId != current.SessionId) return false;
            var executable = process.MainModule?.FileName;
            if (executable is null ||
                !Path.GetFileName(executable).Equals("RobloxStudioBeta.exe", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var versionDirectory = Path.GetDirectoryName(executable);
            if (versionDirectory is null ||
                !RobloxStudioVersionPolicy.IsValidVersion(Path.GetFileName(versionDirectory)))
            {
                return false;
            }

            return VersionRoots().Any(root => Path.GetDirectoryName(versionDirectory)!
                .Equals(root, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception exception)
            when (exception is Win32Exception or InvalidOperationException or SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// long.MinValue is the sentinel for an unreadable start time, which callers treat as an
    /// unknown identity.
    /// </summary>
    private static long ReadStartTimeUtcTicks(Process process)
    {
        try { return process.StartTime.ToUniversalTime().Ticks; }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException
                                                      or NotSupportedException)
        {
            return long.MinValue;
        }
    }

}
