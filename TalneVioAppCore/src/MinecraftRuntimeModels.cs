/*
 * Two enums naming the repair kinds and the runtime states.
 */
namespace TalneVio.App.Core;

public enum MinecraftRepairKind { Desktop, Store }

public enum MinecraftRuntimeState
{
    Stopped,
    StartingProtected,
    BackgroundOnly,
    WindowVisible
}
