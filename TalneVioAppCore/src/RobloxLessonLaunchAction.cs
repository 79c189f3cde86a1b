namespace TalneVio.App.Core;

public enum RobloxLessonLaunchAction
{
    /// <summary>
    /// As the first member, valued zero, this is the default.
    /// </summary>
    OpenStudio,
    OpenAssignedStarter
}
