/*
 * Orders the shutdown steps run before an uninstall and bounds the wait for a cleanup process to
 * exit. ExecuteAsync awaits each caller-supplied stop step in turn, so a step that throws skips
 * the ones after it. WaitForCleanupExitOrTerminateAsync waits for the process, terminates it if
 * the first timeout lapses, then waits once more.
 */
namespace TalneVio.App.Core;

public static class UninstallShutdownCoordinator
{
    public static async Task ExecuteAsync(
        Func<CancellationToken, Task> stopMinecraftCodeBuilder,
        Func<CancellationToken, Task> stopParsecLauncher,
        Func<CancellationToken, Task> cleanupManagedConnection,
        Func<CancellationToken, Task> stopLauncher,
        bool cleanupManagedConnectionEnabled,
        CancellationToken cancellationToken)
    {
        await stopMinecraftCodeBuilder(cancellationToken).ConfigureAwait(false);
        await stopParsecLauncher(cancellationToken).ConfigureAwait(false);
        // Managed-connection cleanup runs only when enabled, and in that case before the launcher
        // stops.
        if (cleanupManagedConnectionEnabled)
        {
            await cleanupManagedConnection(cancellationToken).ConfigureAwait(false);
        }
        await stopLauncher(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<int> WaitForCleanupExitOrTerminateAsync(
        Func<CancellationToken, Task<int>> waitForExit,
        Func<bool> hasExited,
        Action terminate,
        TimeSpan cleanupTimeout,
        TimeSpan terminationTimeout,
        CancellationToken cancellationToken)
    {
        // Both timeouts must be positive; either failure is reported under cleanupTimeout's name.
        if (cleanupTimeout <= TimeSpan.Zero || terminationTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(cleanupTimeout));
        try
        {
            // A cancellation caused only by the timeout is swallowed so termination follows, while
            // a caller cancellation propagates.
            return await WaitWithTimeoutAsync(waitForExit, cleanupTimeout, cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
        }
        try
        {
            // Terminates only if the process hasn't exited in the meantime; failures from these
            // calls are wrapped with a termination-failed code.
            if (!hasExited())
                terminate();
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            throw new InvalidOperationException("PARSEC_CLEANUP_TERMINATION_FAILED", exception);
        }
        try
        {
            // Second wait after termination; running out of time here reports a timeout code.
            return await WaitWithTimeoutAsync(waitForExit, terminationTimeout, cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new InvalidOperationException("PARSEC_CLEANUP_TIMEOUT");
        }
    }

    private static async Task<int> WaitWithTimeoutAsync(
        Func<CancellationToken, Task<int>> waitForExit,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // The linked source fires on either the caller's token or the timeout and is disposed
        // after the wait.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        return await waitForExit(timeoutSource.Token);
    }
}
