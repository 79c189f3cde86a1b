/*
 * Two plain enums: the kinds of managed asset and the choices for running Roblox Studio.
 */
namespace TalneVio.App.Core;

public enum ManagedAssetKind
{
    Roblox,
    VsCode,
    MinecraftOptions,
    MinecraftWorld
}

public enum RobloxStudioAction
{
    LaunchInstalled,
    RunCached,
    DownloadAndRun,
    Unavailable
}
