/*
 * Builds the lesson desktop: lesson tool ids are mapped to desktop actions and laid out into two
 * pages of slots, and a status line names the current tools and, when they differ, the next
 * lesson's. FullPage1 and FullPage2 serve both as the fallback layout and as the display order of
 * selected tools. Ids 38 and 45 count as 2 when tool sets are compared.
 */
namespace TalneVio.App.Core;

public static class LessonToolLayout
{
    /// <summary>
    /// Drops blank names, trims the rest and removes duplicates ignoring case, keeping the first
    /// spelling; null gives an empty string.
    /// </summary>
    public static string FormatToolNames(IReadOnlyList<string>? toolNames) =>
        toolNames is null
            ? string.Empty
            : string.Join(", ", toolNames
                .Where(static name => !string.IsNullOrWhiteSpace(name))
                .Select(static name => name.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// False when either list is null or empty; otherwise ids are compared as sets after Canonical,
    /// so [2, 38] and [45] count as the same tools.
    /// </summary>
    public static bool HaveDifferentTools(
        IReadOnlyList<int>? current,
        IReadOnlyList<int>? following) =>
        current is { Count: > 0 } &&
        following is { Count: > 0 } &&
        !current
            .Select(Canonical)
            .ToHashSet()
            .SetEquals(following.Select(Canonical));

    public static string FormatStatusText(
        IReadOnlyList<string>? toolNames,
        IReadOnlyList<int>? toolIds = null,
        FollowingLessonTools? following = null)
    {
        // Without current tool names there is no status at all, even when next-lesson names exist.
        var current = FormatToolNames(toolNames);
        if (current.Length == 0)
            return string.Empty;
        var result = "Na tych zajęciach używamy: " + current;
        var next = FormatToolNames(following?.ToolNames);
        return next.Length > 0 &&
               HaveDifferentTools(toolIds, following?.ToolIds)
            ? result + " | Na kolejnych zajęciach używamy: " + next
            : result;
    }

    public static LessonToolPages GetPages(
        bool hasSession,
        bool profileFresh,
        IReadOnlyList<int>? toolIds,
        string? courseLevel,
        bool showAllTools,
        bool starterAvailable,
        IReadOnlyList<int>? followingToolIds = null,
        string? followingCourseLevel = null)
    {
        // No session, a stale profile or null ids gives the full layout; CanPersonalize is then
        // false, and true only when tools were selected.
        var selected = hasSession && profileFresh && toolIds is not null
            ? SelectTools(toolIds, courseLevel)
            : null;
        if (selected is null || showAllTools)
            return new(ToPage(FullPage1), ToPage(FullPage2),
                selected is not null, true);

        var tools = selected.ToList();
        // Next-lesson tools are appended after the current ones, skipping duplicates; the guard
        // ensures followingToolIds is non-null and non-empty here.
        if (HaveDifferentTools(toolIds, followingToolIds))
        {
            var following = SelectTools(followingToolIds!, followingCourseLevel);
            if (following is not null)
                tools.AddRange(following.Where(a => !tools.Contains(a)));
        }

        // Selected tools are padded with nulls to four slots, then starter, drive, panel and AI
        // portal follow; padding to eight pushes the last three onto Page2. Example: two tools
        // plus starter give 2 tools, 2 nulls and 4 actions, exactly 8. With six tools the list
        // reaches 10, so two of the fixed actions spill onto Page2.
        var visible = tools.Select(a => (DesktopAction?)a).ToList();
        while (visible.Count < 4) visible.Add(null);
        if (starterAvailable) visible.Add(DesktopAction.StarterProject);
        visible.AddRange([
            DesktopAction.NetworkDrive,
            DesktopAction.StudentPanel,
            DesktopAction.AiPortal
        ]);
        while (visible.Count < 8) visible.Add(null);
        visible.AddRange([
            DesktopAction.ConnectVirtualMachine,
            DesktopAction.TechnicalSupport,
            DesktopAction.RemoteAccess
        ]);
        return new LessonToolPages(
            Array.AsReadOnly(visible.Take(8).ToArray()),
            Array.AsReadOnly(visible.Skip(8).ToArray()), true, false);
    }

    private static DesktopAction[]? SelectTools(
        IReadOnlyList<int> toolIds,
        string? courseLevel)
    {
        // These course levels ignore the ids and show only Visual Studio Code.
        if (courseLevel is "Wiek1315" or "Wiek1318" or "Wiek1618")
            return [DesktopAction.VisualStudioCode];

        var actions = new HashSet<DesktopAction>();
        foreach (var toolId in toolIds)
        {
            // Unknown ids map to nothing; if no id maps, null is returned and the caller falls
            // back to the full layout.
            DesktopAction[]? mapped = toolId switch
            {
                1 => [DesktopAction.ScratchJrCg],
                2 or 38 or 45 => [DesktopAction.ScratchCg],
                3 => [
                    DesktopAction.MinecraftEducation,
                    DesktopAction.MinecraftCodeBuilder,
                    DesktopAction.RepairMinecraft
                ],
                8 => [DesktopAction.RobloxStudio],
                44 => [DesktopAction.VisualStudioCode],
                5 => [DesktopAction.MCreator],
                7 => [DesktopAction.AppInventor],
                _ => null
            };
            if (mapped is not null) actions.UnionWith(mapped);
        }
        // Output follows the full-page order, not id order: ids [44, 1] give ScratchJrCg before
        // VisualStudioCode.
        return actions.Count == 0
            ? null
            : FullPage1.Concat(FullPage2).Where(actions.Contains).ToArray();
    }

    /// <summary>
    /// Used only for set comparison, matching the ids that map to the same Scratch action.
    /// </summary>
    private static int Canonical(int id) =>
        id is 38 or 45 ? 2 : id;

    private static IReadOnlyList<DesktopAction?> ToPage(
        IEnumerable<DesktopAction> actions) =>
        Array.AsReadOnly(actions.Select(static a => (DesktopAction?)a).ToArray());

    private static readonly DesktopAction[] FullPage1 =
    [
        DesktopAction.MinecraftEducation,
        DesktopAction.MinecraftCodeBuilder,
        DesktopAction.ScratchCg,
        DesktopAction.ScratchJrCg,
        DesktopAction.MCreator,
        DesktopAction.AppInventor,
        DesktopAction.RobloxStudio,
        DesktopAction.VisualStudioCode
    ];
    private static readonly DesktopAction[] FullPage2 =
    [
        DesktopAction.RepairMinecraft,
        DesktopAction.StarterProject,
        DesktopAction.NetworkDrive,
        DesktopAction.StudentPanel,
        DesktopAction.AiPortal,
        DesktopAction.ConnectVirtualMachine,
        DesktopAction.TechnicalSupport,
        DesktopAction.RemoteAccess
    ];
}
