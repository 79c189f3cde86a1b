/*
 * Tracks which named actions are running so that conflicting actions cannot run at the same time,
 * and lets one claimed action own the installation slot. A caller first claims an action and its
 * related names with TryClaim. It may then reserve installation. It must later pass the same names
 * and reservation flag to Release. One lock guards all state.
 */
namespace TalneVio.App.Core;

public sealed class ActionOperationGate
{
    private readonly object _sync = new();
    /// <summary>
    /// Holds claimed actions and their related names alike, compared case-sensitively. Any name
    /// held here blocks every later claim that mentions it.
    /// </summary>
    private readonly HashSet<string> _claimedActions = new(StringComparer.Ordinal);
    /// <summary>
    /// Name of the action that holds the installation slot, or null when the slot is free.
    /// </summary>
    private string? _installationOwner;

    public bool TryClaim(string action, IReadOnlyCollection<string> relatedActions)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(action);
        ArgumentNullException.ThrowIfNull(relatedActions);
        // Checks every related name before taking the lock, so a bad argument throws without
        // claiming anything.
        foreach (var relatedAction in relatedActions)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(relatedAction);
        }

        lock (_sync)
        {
            // All-or-nothing: if the action or any related name is already held, nothing is added.
            if (_claimedActions.Contains(action)
                || relatedActions.Any(_claimedActions.Contains))
            {
                return false;
            }

            _claimedActions.Add(action);
            foreach (var relatedAction in relatedActions)
            {
                _claimedActions.Add(relatedAction);
            }

            return true;
        }
    }

    public bool TryReserveInstallation(string action)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(action);
        lock (_sync)
        {
            // Only an action that is already claimed may reserve, so TryClaim must come first.
            if (!_claimedActions.Contains(action))
            {
                throw new InvalidOperationException("ACTION_NOT_CLAIMED");
            }

            if (_installationOwner is not null)
            {
                return false;
            }

            _installationOwner = action;
            return true;
        }
    }

    public void Release(
        string action,
        IReadOnlyCollection<string> relatedActions,
        bool installationReserved)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(action);
        ArgumentNullException.ThrowIfNull(relatedActions);

        lock (_sync)
        {
            if (installationReserved)
            {
                if (!string.Equals(_installationOwner, action, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("INSTALLATION_NOT_OWNED");
                }

                _installationOwner = null;
            }

            _claimedActions.Remove(action);
            foreach (var relatedAction in relatedActions)
            {
                _claimedActions.Remove(relatedAction);
            }
        }
    }

    public bool IsClaimed(string action)
    {
        lock (_sync)
        {
            return _claimedActions.Contains(action);
        }
    }

    public bool HasActiveOperations
    {
        get
        {
            lock (_sync)
            {
                return _claimedActions.Count != 0;
            }
        }
    }

    public bool InstallationInProgress
    {
        get
        {
            lock (_sync)
            {
                return _installationOwner is not null;
            }
        }
    }
}
