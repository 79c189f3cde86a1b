/*
 * Holds the tools planned for the next lesson and accepts them only for the same group and a
 * different, positive lesson, with bounded, well-formed ids, names and level.
 */
namespace TalneVio.App.Core;

public sealed record FollowingLessonTools(
    long LessonId,
    long GroupId,
    int[]? ToolIds = null,
    string? CourseLevel = null,
    string[]? ToolNames = null)
{
    /// <summary>
    /// A null current group becomes 0 and fails, since GroupId must be positive; null tool arrays
    /// or level pass.
    /// </summary>
    public bool IsValidFor(
        long? currentLessonId,
        long? currentGroupId) =>
        currentLessonId is > 0 &&
        LessonId > 0 &&
        LessonId != currentLessonId.GetValueOrDefault() &&
        GroupId > 0 &&
        GroupId == currentGroupId.GetValueOrDefault() &&
        CourseLevel?.Length is null or <= 50 &&
        (ToolIds is null ||
            (ToolIds.Length <= 128 &&
             ToolIds.All(static id => id > 0))) &&
        (ToolNames is null ||
            (ToolNames.Length <= 128 &&
             ToolNames.All(static name =>
                !string.IsNullOrWhiteSpace(name) &&
                name.Length <= 160 &&
                !name.Any(char.IsControl))));
}
