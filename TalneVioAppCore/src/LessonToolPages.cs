namespace TalneVio.App.Core;

/// <summary>
/// Two pages of desktop slots, null marking an empty slot, with layout flags.
/// </summary>
public sealed record LessonToolPages(
    IReadOnlyList<DesktopAction?> Page1,
    IReadOnlyList<DesktopAction?> Page2,
    bool CanPersonalize,
    bool ShowingAllTools);
