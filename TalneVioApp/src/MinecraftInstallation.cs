/*
 * Describes a detected installation through a kind, an optional executable path and desktop and
 * store presence flags. WithoutStore and WithStorePresence rebuild the record for a new store flag
 * and keep the desktop path. In the records they return, Desktop outranks Store, a Store-only
 * result has no path, and None appears only when neither flag is set.
 */
namespace TalneVio.App;

internal sealed record MinecraftInstallation(
    MinecraftInstallationKind Kind,
    string? ExecutablePath,
    bool DesktopInstalled,
    bool StoreInstalled)
{
    public bool IsInstalled => Kind is not MinecraftInstallationKind.None;

    public MinecraftInstallation WithoutStore()
    {
        if (!DesktopInstalled)
        {
            return new MinecraftInstallation(
                MinecraftInstallationKind.None,
                null,
                false,
                false);
        }

        return new MinecraftInstallation(
            MinecraftInstallationKind.Desktop,
            ExecutablePath,
            true,
            false);
    }

    /// <summary>
    /// For example, a desktop record with store true stays Desktop with both flags set, while store
    /// false falls through to WithoutStore.
    /// </summary>
    public MinecraftInstallation WithStorePresence(bool storeInstalled)
    {
        if (!storeInstalled)
        {
            return WithoutStore();
        }

        if (!DesktopInstalled)
        {
            return new MinecraftInstallation(
                MinecraftInstallationKind.Store,
                null,
                false,
                true);
        }

        return new MinecraftInstallation(
            MinecraftInstallationKind.Desktop,
            ExecutablePath,
            true,
            true);
    }
}

internal enum MinecraftInstallationKind
{
    None,
    Desktop,
    Store
}
