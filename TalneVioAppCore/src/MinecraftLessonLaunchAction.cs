/*
 * A single enum of three possible actions when starting a lesson.
 */
namespace TalneVio.App.Core;

public enum MinecraftLessonLaunchAction
{
    ImportDefaultWorld,
    ImportAssignedWorld,
    RejectStaleProfile
}
