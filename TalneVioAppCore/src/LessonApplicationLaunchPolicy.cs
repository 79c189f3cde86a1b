/*
 * Picks how a Minecraft lesson world is loaded: a stale session profile is refused, a fresh
 * student session with a world gets it, else default.
 */
namespace TalneVio.App.Core;

public static class LessonApplicationLaunchPolicy
{
    public static MinecraftLessonLaunchAction Minecraft(
        bool hasSession,
        bool profileFresh,
        bool student,
        bool worldAvailable)
    {
        if (hasSession && !profileFresh)
            return MinecraftLessonLaunchAction.RejectStaleProfile;
        return hasSession && profileFresh && student && worldAvailable
            ? MinecraftLessonLaunchAction.ImportAssignedWorld
            : MinecraftLessonLaunchAction.ImportDefaultWorld;
    }
}
