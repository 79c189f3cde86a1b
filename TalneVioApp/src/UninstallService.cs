/*
 * Uninstalls the product in two processes. With --uninstall, the interactive run shows the choice
 * dialog, writes the choices to a JSON handoff file named by a random nonce, copies its own
 * executable into a per-nonce temp directory and starts that copy with --uninstall-worker, the
 * nonce and its own PID. The worker checks it runs from exactly that copy, loads the handoff,
 * waits for the launching process to exit, stops managed processes, can run the connection
 * cleanup, then deletes data, the product root, shortcuts and the registry entry. Stage markers go
 * to stage.txt, and the result is shown in a message box and returned as exit code 0, 31 or 32.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using TalneVio.App.Core;
using Microsoft.Win32;

namespace TalneVio.App;

internal static partial class UninstallService
{
    /// <summary>
    /// Between attempts there are 39 waits of 250 ms, so the root gets about 9.75 seconds for locks
    /// to clear before the last error propagates.
    /// </summary>
    private static readonly TimeSpan ProductRootDeleteRetryDelay = TimeSpan.FromMilliseconds(250);
    private const int ProductRootDeleteAttempts = 40;

    /// <summary>
    /// An owned process gets 5 s after CloseMainWindow and another 5 s after Kill before its
    /// shutdown counts as failed.
    /// </summary>
    private static readonly TimeSpan GracefulShutdownTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ForcedShutdownTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The parent-exit wait polls every 100 ms for at most 30 s.
    /// </summary>
    private static readonly TimeSpan ParentExitTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ParentExitPollDelay = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan ManagedConnectionCleanupTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Accepts exactly 32 lowercase hex digits, the form produced from 16 random bytes in
    /// StartInteractiveAsync; the nonce goes into file and directory paths, so separators or dots
    /// are rejected before any path is built.
    /// </summary>
    private static readonly Regex NoncePattern = new("^[a-f0-9]{32}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Serialized by the interactive side and deserialized by the worker, so its property names
    /// make up the handoff file format.
    /// </summary>
    private sealed record UninstallHandoff(bool RemoveMinecraftCodeBuilderData, bool CleanupManagedConnection);

    /// <summary>
    /// Returns true when the arguments were one of the two uninstall forms and were handled here; a
    /// malformed nonce, a non-integer PID or any other argument count returns false.
    /// </summary>
    public static async Task<bool> HandleAsync(string[] arguments)
    {
        if (arguments.Length == 1 && arguments[0] == "--uninstall")
        {
            await StartInteractiveAsync();
            return true;
        }

        if (arguments.Length == 3
            && arguments[0] == "--uninstall-worker"
            && NoncePattern.IsMatch(arguments[1])
            && int.TryParse(arguments[2], out var ownerPid))
        {
            // 0 means success, 31 that the process is not the expected worker copy, 32 any failure
            // after that check.
            Environment.ExitCode = await RunWorkerAsync(arguments[1], ownerPid);
            return true;
        }

        return false;
    }

    public static void Register(string executablePath)
    {
        // Opens or creates a writable key under the current user; the key name depends on the
        // channel, so candidate and regular builds register separate entries.
        using var key = Registry.CurrentUser.CreateSubKey($@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{ProductKey}", true);
        key.SetValue("DisplayName", "TeldaRo");
        // ToString(3) keeps major.minor.build, for example 1.4.2 from version 1.4.2.0.
        key.SetValue("DisplayVersion", AppConfiguration.CurrentVersion.ToString(3));
        key.SetValue("Publisher", "TalneVio");
        key.SetValue("InstallLocation", AppConfiguration.RootDirectory);
        key.SetValue("DisplayIcon", executablePath);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // The quoted path keeps spaces intact, and --uninstall leads HandleAsync into
        // StartInteractiveAsync.
        key.SetValue("UninstallString", $"\"{executablePath}\" --uninstall");
    }

    private static string ProductKey => AppConfiguration.DevelopmentChannel ? "TeldaRo-Candidate" : "TeldaRo";

    private static async Task StartInteractiveAsync()
    {
        var dialog = new UninstallWindow();
        // Any result other than true ends here before a handoff file or worker copy is created.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var removeData = dialog.RemoveMinecraftCodeBuilderData;
        var cleanupConnection = dialog.CleanupManagedConnection;
        // 16 random bytes give 32 hex characters, lowercased so that NoncePattern accepts them in
        // the worker.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var handoffDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalneVio", "Uninstall");
        Directory.CreateDirectory(handoffDir);
        await File.WriteAllTextAsync(Path.Combine(handoffDir, nonce + ".json"), JsonSerializer.Serialize(new UninstallHandoff(removeData, cleanupConnection)));

        // The worker runs from a copy under the temp directory, so the process doing the deletion
        // is not executing the installed file.
        var workerDir = Path.Combine(Path.GetTempPath(), "TeldaRo-Uninstall-" + nonce);
        Directory.CreateDirectory(workerDir);
        var worker = Path.Combine(workerDir, "TeldaRo.exe");
        File.Copy(Environment.ProcessPath ?? throw new InvalidOperationException("PROCESS_PATH_UNAVAILABLE"), worker, true);

        // This process's PID is passed so that the worker waits for it to exit before stopping or
        // deleting anything.
        Process.Start(new ProcessStartInfo(worker)
        {
            UseShellExecute = false,
            WorkingDirectory = workerDir,
            ArgumentList = { "--uninstall-worker", nonce, Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture) }
        });
    }

    private static async Task<int> RunWorkerAsync(string nonce, int parentPid)
    {
        var expectedWorkerDirectory = Path.Combine(Path.GetTempPath(), "TeldaRo-Uninstall-" + nonce);
        var expectedWorker = Path.Combine(expectedWorkerDirectory, "TeldaRo.exe");
        // Fails with 31 before reading the handoff or showing any message if this executable is
        // not the copy inside the directory derived from the nonce.
        if (!PathsEqual(Environment.ProcessPath, expectedWorker)) return 31;

        var handoffDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalneVio", "Uninstall");
        var handoffPath = Path.Combine(handoffDirectory, nonce + ".json");
        // Any exception from here on is reported by TryShowUninstallFailure and becomes exit code
        // 32, leaving the handoff file and worker directory in place.
        try
        {
            WriteWorkerStage(expectedWorkerDirectory, "worker_started");
            // Both directories are checked for reparse points before the handoff file is read from
            // one of them.
            RejectReparsePoints(new DirectoryInfo(expectedWorkerDirectory));
            RejectReparsePoints(new DirectoryInfo(handoffDirectory));
            var json = await File.ReadAllTextAsync(handoffPath);
            // A JSON literal null deserializes to null and is turned into a failure here.
            var handoff = JsonSerializer.Deserialize<UninstallHandoff>(json) ?? throw new JsonException();
            WriteWorkerStage(expectedWorkerDirectory, "handoff_loaded");

            await WaitForExitAsync(parentPid);
            WriteWorkerStage(expectedWorkerDirectory, "parent_exited");
            // The suite must list both components; their ExecutablePath values decide which
            // running processes count as managed.
            var suite = await ReadRequiredSuiteAsync();
            WriteWorkerStage(expectedWorkerDirectory, "suite_loaded");

            // Each delegate records its stage name before it runs, so stage.txt shows the last
            // stage started if the coordinator throws; the connection-cleanup delegate ignores the
            // token it is given.
            await UninstallShutdownCoordinator.ExecuteAsync(
                async token => await RunWorkerStageAsync(expectedWorkerDirectory, "stopping_mcb", () =>
                    StopExactManagedProcessesAsync("MinecraftCodeBuilderBridge", suite.Components["minecraft-codebuilder"].ExecutablePath, token)),
                async token => await RunWorkerStageAsync(expectedWorkerDirectory, "stopping_connect", () =>
                    StopExactManagedProcessesAsync(
                        Path.GetFileNameWithoutExtension(suite.Components["parsec-zerotier"].ExecutablePath),
                        suite.Components["parsec-zerotier"].ExecutablePath,
                        token)),
                async _ => await RunWorkerStageAsync(expectedWorkerDirectory, "cleaning_connection", () =>
                    CleanupManagedConnectionAsync(suite.Components["parsec-zerotier"].ExecutablePath, expectedWorkerDirectory)),
                async token => await RunWorkerStageAsync(expectedWorkerDirectory, "stopping_launcher", () =>
                    StopManagedProcessesInRootAsync("TalneVioApp", AppConfiguration.RootDirectory, token)),
                handoff.CleanupManagedConnection,
                CancellationToken.None);
            // Reached only when the coordinator returns without throwing.
            WriteWorkerStage(expectedWorkerDirectory, "runtime_shutdown_complete");

            // If connection cleanup was requested and a lease is still active, deletion is
            // abandoned with the same message as a failed component shutdown.
            if (handoff.CleanupManagedConnection && LauncherRuntime.IsManagedParsecLeaseActive())
            {
                throw new InvalidOperationException("UNINSTALL_COMPONENT_SHUTDOWN_FAILED");
            }

            // Only when the user ticked the option; DeleteFixedTree scans for reparse points
            // before deleting.
            if (handoff.RemoveMinecraftCodeBuilderData)
            {
                DeleteFixedTree(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MinecraftCodeBuilder"));
            }

            // Runs after all process stops so that open files are less likely to block the
            // recursive delete.
            await DeleteProductRootWithRetryAsync();

            DeleteShortcuts();
            // The false argument makes a missing key no error.
            Registry.CurrentUser.DeleteSubKeyTree($@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{ProductKey}", false);
            // The handoff directory is removed only if empty, so files for other nonces stay.
            File.Delete(handoffPath);
            DeleteEmptyFixedDirectory(handoffDirectory);
            // The running worker cannot delete its own directory, so a detached command shell does
            // it afterwards.
            ScheduleWorkerCleanup(expectedWorkerDirectory);
            TryShowUninstallSuccess();
            return 0;
        }
        catch (Exception error)
        {
            TryShowUninstallFailure(error);
            return 32;
        }
    }

    private static async Task<SuiteState> ReadRequiredSuiteAsync()
    {
        // ReadAsync may yield null; null or a missing component key both end in
        // UNINSTALL_SUITE_INVALID, which gets the generic failure message.
        var suite = await new SuiteStore(AppConfiguration.ComponentsDirectory).ReadAsync(CancellationToken.None);
        if (suite is null || !suite.Components.ContainsKey("minecraft-codebuilder") || !suite.Components.ContainsKey("parsec-zerotier"))
        {
            throw new InvalidOperationException("UNINSTALL_SUITE_INVALID");
        }

        return suite;
    }

    /// <summary>
    /// Owns a process only if its main module path equals the expected path, compared as full paths
    /// ignoring case.
    /// </summary>
    private static Task StopExactManagedProcessesAsync(string processName, string expectedExecutablePath, CancellationToken cancellationToken) =>
        StopManagedProcessesAsync(processName, path => PathsEqual(path, expectedExecutablePath), cancellationToken);

    private static Task StopManagedProcessesInRootAsync(string processName, string expectedRoot, CancellationToken cancellationToken)
    {
        // The trailing separator stops prefix matches on sibling folders: with root C:\App,
        // C:\AppData\x.exe does not match but C:\App\bin\x.exe does.
        var normalizedRoot = Path.GetFullPath(expectedRoot) + Path.DirectorySeparatorChar;
        return StopManagedProcessesAsync(
            processName,
            path => Path.GetFullPath(path).StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase),
            cancellationToken);
    }

    private static async Task StopManagedProcessesAsync(
        string processName,
        Func<string, bool> ownsPath,
        CancellationToken cancellationToken)
    {
        // Every process with this name is inspected, and owned ones are stopped one after another.
        foreach (var process in Process.GetProcessesByName(processName))
        {
            using (process)
            {
                string? path;
                try
                {
                    // Never treat an access or query failure as "not ours".
                    path = process.MainModule?.FileName;
                }
                catch (InvalidOperationException) when (HasExited(process))
                {
                    // A process that exited between listing and the module query is skipped.
                    continue;
                }
                catch (Exception error) when (error is Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    // Any other query failure aborts the whole uninstall with
                    // UNINSTALL_PROCESS_OWNERSHIP_UNKNOWN.
                    throw new InvalidOperationException("UNINSTALL_PROCESS_OWNERSHIP_UNKNOWN", error);
                }

                // A process without a main module path, or one outside the owned set, is left
                // running.
                if (path is null || !ownsPath(path)) continue;

                await StopOwnedProcessAsync(process, cancellationToken);
            }
        }
    }

    private static async Task StopOwnedProcessAsync(Process process, CancellationToken cancellationToken)
    {
        // The return value of CloseMainWindow is ignored, so a process without a main window
        // simply waits out the 5 s and is then killed with its whole process tree.
        process.CloseMainWindow();
        if (await WaitForExitAsync(process, GracefulShutdownTimeout, cancellationToken)) return;
        process.Kill(entireProcessTree: true);
        if (await WaitForExitAsync(process, ForcedShutdownTimeout, cancellationToken)) return;
        throw new InvalidOperationException("UNINSTALL_COMPONENT_SHUTDOWN_FAILED");
    }

    /// <summary>
    /// A process object with no associated process counts as exited; this is used only in the
    /// exception filter above.
    /// </summary>
    private static bool HasExited(Process process)
    {
        try
        {
            return process.HasExited;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }

    /// <summary>
    /// Returns true once the process exits within the timeout, and after the timeout returns
    /// HasExited; cancellation by the caller's token is not caught and propagates.
    /// </summary>
    private static async Task<bool> WaitForExitAsync(Process process, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (process.HasExited) return true;
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(timeoutSource.Token);
            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return process.HasExited;
        }
    }

    /// <summary>
    /// Attempts run from 1 to 40; on attempt 40 the filter no longer matches and the error
    /// propagates, while other exception types propagate at once. The IOException from
    /// RejectReparsePoints matches the filter too and is retried.
    /// </summary>
    private static async Task DeleteProductRootWithRetryAsync()
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                DeleteFixedTree(AppConfiguration.RootDirectory);
                return;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                               && attempt < ProductRootDeleteAttempts)
            {
                await Task.Delay(ProductRootDeleteRetryDelay);
            }
        }
    }

    /// <summary>
    /// Writes the stage marker first, so a hang or failure inside the action is attributed to this
    /// stage.
    /// </summary>
    private static async Task RunWorkerStageAsync(string workerDirectory, string stage, Func<Task> action)
    {
        WriteWorkerStage(workerDirectory, stage);
        await action().ConfigureAwait(false);
    }

    /// <summary>
    /// Overwrites stage.txt each time, so only the latest stage remains.
    /// </summary>
    private static void WriteWorkerStage(string workerDirectory, string stage)
    {
        try
        {
            File.WriteAllText(Path.Combine(workerDirectory, "stage.txt"), stage);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Diagnostics must not change the uninstall outcome.
        }
    }

    /// <summary>
    /// Maps the exception message to a Polish user message; codes without a case, such as
    /// UNINSTALL_SUITE_INVALID or exit codes outside 41 to 50, get the generic text.
    /// </summary>
    private static void TryShowUninstallFailure(Exception error)
    {
        try
        {
            var message = error.Message switch
            {
                "UNINSTALL_COMPONENT_SHUTDOWN_FAILED" or "UNINSTALL_PROCESS_OWNERSHIP_UNKNOWN" or "UNINSTALL_PARENT_EXIT_TIMEOUT" =>
                    "Nie udało się automatycznie zamknąć uruchomionych komponentów TeldaRo. Zamknij blokujący proces i ponów deinstalację.",
                "PARSEC_CLEANUP_TIMEOUT" or "PARSEC_CLEANUP_TERMINATION_FAILED" =>
                    "Nie udało się zakończyć sesji VM ani usunąć klienta ZeroTier w wymaganym czasie. TeldaRo nie została usunięta. Uruchom deinstalację ponownie.",
                "PARSEC_CLEANUP_FAILED_41" =>
                    "Stan połączenia GP jest nieprawidłowy lub nieczytelny. Nie usunięto klienta ZeroTier ani TeldaRo. Napraw stan aplikacji i ponów deinstalację.",
                "PARSEC_CLEANUP_FAILED_42" or "PARSEC_CLEANUP_FAILED_43" or "PARSEC_CLEANUP_FAILED_45" =>
                    "Nie udało się potwierdzić lokalnego cleanupu GP/Parsec i zarządzanej sieci. Klient ZeroTier i TeldaRo nie zostały usunięte. Ponów deinstalację.",
                "PARSEC_CLEANUP_FAILED_44" =>
                    "Anulowano wymagane uprawnienia administratora. Klient ZeroTier i TeldaRo nie zostały usunięte.",
                "PARSEC_CLEANUP_FAILED_46" =>
                    "Stan klienta ZeroTier jest niejednoznaczny, dlatego nie został zmieniony. Napraw lub usuń ręcznie istniejącą instalację ZeroTier i ponów deinstalację TeldaRo.",
                "PARSEC_CLEANUP_FAILED_47" =>
                    "Nie udało się bezpiecznie odinstalować klienta ZeroTier. Jego tożsamość i konfiguracje nie zostały usunięte. Ponów deinstalację TeldaRo.",
                "PARSEC_CLEANUP_FAILED_48" or "PARSEC_CLEANUP_FAILED_49" =>
                    "Serwer nie potwierdził zakończenia dzierżawy VM lub lokalnego cleanupu. Klient ZeroTier i TeldaRo nie zostały usunięte. Ponów deinstalację.",
                "PARSEC_CLEANUP_FAILED_50" =>
                    "Windows wymaga ponownego uruchomienia po zmianie klienta ZeroTier. Uruchom ponownie komputer, a następnie ponów deinstalację TeldaRo.",
                _ => "Nie udało się całkowicie odinstalować TeldaRo. Uruchom deinstalację ponownie."
            };
            // Exceptions from showing the box are swallowed so the exit code stays 32.
            MessageBox.Show(
                message,
                "TeldaRo",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch
        {
        }
    }

    private static void TryShowUninstallSuccess()
    {
        try
        {
            // Exceptions are swallowed here too, and the worker still returns 0.
            MessageBox.Show(
                "TeldaRo została pomyślnie odinstalowana.",
                "TeldaRo",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs the connection component with --cleanup-for-uninstall in its own directory; a nonzero
    /// exit code becomes PARSEC_CLEANUP_FAILED_ plus the code, for example exit 44 becomes
    /// PARSEC_CLEANUP_FAILED_44, which the failure dialog maps to a specific message.
    /// </summary>
    private static async Task CleanupManagedConnectionAsync(string executablePath, string workerDirectory)
    {
        if (!File.Exists(executablePath))
        {
            throw new InvalidOperationException("PARSEC_CLEANUP_COMPONENT_MISSING");
        }

        var startInfo = new ProcessStartInfo(executablePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executablePath)
        };
        startInfo.ArgumentList.Add("--cleanup-for-uninstall");
        // A null result from Process.Start is reported as a start failure.
        var process = Process.Start(startInfo) ?? throw new InvalidOperationException("PARSEC_CLEANUP_START_FAILED");
        try
        {
            WriteWorkerStage(workerDirectory, "connection_started");
            // The coordinator receives callbacks to await the exit code, check for exit and kill
            // the process tree, together with the 5-minute cleanup limit and the 5-second
            // forced-shutdown limit.
            var exitCode = await UninstallShutdownCoordinator.WaitForCleanupExitOrTerminateAsync(
                token => WaitForProcessExitCodeAsync(process, token),
                () => process.HasExited,
                () => process.Kill(true),
                ManagedConnectionCleanupTimeout,
                ForcedShutdownTimeout,
                CancellationToken.None);
            WriteWorkerStage(workerDirectory, "connection_exited");
            if (exitCode != 0) throw new InvalidOperationException($"PARSEC_CLEANUP_FAILED_{exitCode}");
        }
        finally
        {
            // Disposed on every path, including timeout and a nonzero exit code.
            process.Dispose();
        }
    }

    /// <summary>
    /// Polls WaitForExit every 250 ms on a pool thread and checks the token between polls, so
    /// cancellation is noticed within about 250 ms; Task.Run receives CancellationToken.None so the
    /// delegate always starts and any cancellation surfaces from ThrowIfCancellationRequested.
    /// </summary>
    private static Task<int> WaitForProcessExitCodeAsync(Process process, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            while (!process.WaitForExit(250)) cancellationToken.ThrowIfCancellationRequested();
            return process.ExitCode;
        }, CancellationToken.None);

    /// <summary>
    /// A missing directory is a no-op; the recursive delete runs only after the scan found no
    /// reparse points in the tree.
    /// </summary>
    private static void DeleteFixedTree(string path)
    {
        if (!Directory.Exists(path)) return;
        var root = new DirectoryInfo(Path.GetFullPath(path));
        RejectReparsePoints(root);
        root.Delete(true);
    }

    /// <summary>
    /// Deletes the directory only if it is empty, without recursion.
    /// </summary>
    private static void DeleteEmptyFixedDirectory(string path)
    {
        if (!Directory.Exists(path)) return;
        var directory = new DirectoryInfo(Path.GetFullPath(path));
        RejectReparsePoints(directory);
        if (!directory.EnumerateFileSystemInfos().Any())
        {
            directory.Delete(false);
        }
    }

    private static void ScheduleWorkerCleanup(string workerDirectory)
    {
        var systemDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
        var cmd = Path.Combine(systemDirectory, "cmd.exe");
        // This script is constant; the temporary directory is supplied through an
        // environment variable and never interpolated into command syntax.
        const string script = "for /L %G in (1,1,60) do @(rmdir /s /q \"%CGA_UNINSTALL_WORKER_DIRECTORY%\" 2>nul & if not exist \"%CGA_UNINSTALL_WORKER_DIRECTORY%\" exit /b 0 & ping.exe -n 2 127.0.0.1 >nul) & exit /b 1";
        if (!File.Exists(cmd)) throw new IOException("UNINSTALL_CLEANUP_COMMAND_MISSING");
        var startInfo = new ProcessStartInfo(cmd)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = systemDirectory
        };
        // /d skips AutoRun commands, /q turns echo off and /c runs the script then exits.
        startInfo.ArgumentList.Add("/d");
        startInfo.ArgumentList.Add("/q");
        startInfo.ArgumentList.Add("/c");
        startInfo.ArgumentList.Add(script);
        startInfo.Environment["CGA_UNINSTALL_WORKER_DIRECTORY"] = workerDirectory;
        // The Process handle is disposed at once; the shell keeps running detached and its result
        // is never awaited.
        using var cleanup = Process.Start(startInfo)
            ?? throw new IOException("UNINSTALL_CLEANUP_START_FAILED");
    }

    /// <summary>
    /// Checks the directory itself and then recurses depth-first, throwing IOException at the first
    /// reparse point found.
    /// </summary>
    private static void RejectReparsePoints(DirectoryInfo directory)
    {
        if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("UNINSTALL_REPARSE_POINT");
        foreach (var entry in directory.EnumerateFileSystemInfos())
        {
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("UNINSTALL_REPARSE_POINT");
            if (entry is DirectoryInfo child) RejectReparsePoints(child);
        }
    }

    private static void DeleteShortcuts()
    {
        // Only the current user's Start Menu Programs folder and desktop are checked; a missing
        // shortcut is skipped.
        string[] paths =
        [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "TeldaRo.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TeldaRo.lnk")
        ];
        foreach (var path in paths) if (File.Exists(path)) File.Delete(path);
    }

    private static async Task WaitForExitAsync(int pid)
    {
        Process process;
        try
        {
            process = Process.GetProcessById(pid);
        }
        catch (ArgumentException)
        {
            // Only a definitely absent PID is equivalent to an exited process.
            return;
        }
        using (process)
        {
            // Polls every 100 ms; after 30 s it throws UNINSTALL_PARENT_EXIT_TIMEOUT, which the
            // failure dialog maps to the component-shutdown message.
            var deadline = DateTime.UtcNow + ParentExitTimeout;
            while (!process.HasExited)
            {
                if (DateTime.UtcNow >= deadline)
                {
                    throw new InvalidOperationException("UNINSTALL_PARENT_EXIT_TIMEOUT");
                }
                await Task.Delay(ParentExitPollDelay).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// A null left path never matches; both paths are made full and compared ignoring case.
    /// </summary>
    private static bool PathsEqual(string? left, string right) =>
        left is not null && Path.GetFullPath(left).Equals(Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
}
