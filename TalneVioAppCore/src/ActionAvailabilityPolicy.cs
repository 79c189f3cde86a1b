/*
 * Pure yes/no rules that decide whether an action may start, given the busy, installation and
 * catalog flags.
 */
namespace TalneVio.App.Core;

public static class ActionAvailabilityPolicy
{
    /// <summary>
    /// An installation in progress blocks only actions that need installing; e.g. not busy, not
    /// blocked, installing, not requiring installation gives true.
    /// </summary>
    public static bool CanUseInstallableAction(
        bool isBusy,
        bool installationInProgress,
        bool requiresInstallation,
        bool blockedByCatalog)
        => !isBusy
           && !blockedByCatalog
           && (!installationInProgress || !requiresInstallation);

    public static bool CanOptimizeMinecraft(bool isBusy, bool minecraftInstalled)
        => !isBusy & minecraftInstalled;

    public static bool CanRepairMinecraft(bool isBusy, bool minecraftInstalled)
        => !isBusy & minecraftInstalled;
}
