/*
 * Decides whether Minecraft processes that have no visible window are still starting up or have
 * been left running in the background. Begin stamps a start time. Each Evaluate call passes the
 * current process observations and gets back a state. Any visible window, or an empty observation
 * list once protection has ended, clears the tracking fields. Those fields live only in this
 * instance. Before Begin, or after a reset, Evaluate reports only from the observation count.
 */
namespace TalneVio.App.Core;

/// <summary>
/// Pairing the process id with its start time means that a reused id is treated as a different
/// process when confirmation sets are compared.
/// </summary>
public readonly record struct MinecraftProcessIdentity(int ProcessId, long StartTimeUtcTicks);

public readonly record struct MinecraftProcessObservation(
    MinecraftProcessIdentity Identity,
    bool HasVisibleWindow);

public sealed class MinecraftStartupProtection
{
    public static readonly TimeSpan ProtectionTimeout = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan ProcessDiscoveryTimeout = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan ZombieConfirmationDelay = TimeSpan.FromSeconds(1);

    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Null means protection is inactive. Begin sets it, and Reset clears it.
    /// </summary>
    private long? _startedTimestamp;
    /// <summary>
    /// Once any process has been observed, an empty observation list ends protection right away
    /// instead of waiting for ProcessDiscoveryTimeout.
    /// </summary>
    private bool _sawProcess;
    private long? _confirmationStartedTimestamp;
    /// <summary>
    /// Holds the exact identity set seen when confirmation began. Any change to that set restarts
    /// the one-second wait.
    /// </summary>
    private HashSet<MinecraftProcessIdentity>? _confirmationIdentities;

    public MinecraftStartupProtection(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public void Begin()
    {
        _startedTimestamp = _timeProvider.GetTimestamp();
        _sawProcess = false;
        ResetConfirmation();
    }

    public void Cancel()
    {
        Reset();
    }

    public MinecraftRuntimeState Evaluate(
        IReadOnlyCollection<MinecraftProcessObservation> observations)
    {
        if (observations.Any(observation => observation.HasVisibleWindow))
        {
            Reset();
            return MinecraftRuntimeState.WindowVisible;
        }

        if (_startedTimestamp is not { } started)
        {
            return observations.Count == 0
                ? MinecraftRuntimeState.Stopped
                : MinecraftRuntimeState.BackgroundOnly;
        }

        long now = _timeProvider.GetTimestamp();
        TimeSpan elapsed = _timeProvider.GetElapsedTime(started, now);
        if (observations.Count > 0)
        {
            _sawProcess = true;
        }

        // With a start at 0 s: no processes at 5 s and none seen yet gives StartingProtected;
        // still none at 12 s gives Stopped.
        if (elapsed < ProtectionTimeout)
        {
            ResetConfirmation();
            if (observations.Count == 0 &&
                (_sawProcess || elapsed >= ProcessDiscoveryTimeout))
            {
                Reset();
                return MinecraftRuntimeState.Stopped;
            }

            return MinecraftRuntimeState.StartingProtected;
        }

        if (observations.Count == 0)
        {
            Reset();
            return MinecraftRuntimeState.Stopped;
        }

        var identities = observations
            .Select(observation => observation.Identity)
            .ToHashSet();

        // After the timeout, a set {A} first seen at 61 s gives StartingProtected. The same {A} at
        // 61.5 s still gives StartingProtected. At 62.1 s it becomes BackgroundOnly.
        if (_confirmationStartedTimestamp is not { } confirmationStarted ||
            _confirmationIdentities is null ||
            !_confirmationIdentities.SetEquals(identities))
        {
            _confirmationStartedTimestamp = now;
            _confirmationIdentities = identities;
            return MinecraftRuntimeState.StartingProtected;
        }

        if (_timeProvider.GetElapsedTime(confirmationStarted, now) <
            ZombieConfirmationDelay)
        {
            return MinecraftRuntimeState.StartingProtected;
        }

        Reset();
        return MinecraftRuntimeState.BackgroundOnly;
    }

    private void Reset()
    {
        _startedTimestamp = null;
        _sawProcess = false;
        ResetConfirmation();
    }

    private void ResetConfirmation()
    {
        _confirmationStartedTimestamp = null;
        _confirmationIdentities = null;
    }
}
