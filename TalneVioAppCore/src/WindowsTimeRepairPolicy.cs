/*
 * Decides whether Windows time settings need repair from configuration, source-query results and
 * clock offset.
 */
namespace TalneVio.App.Core;

public static class WindowsTimeRepairPolicy
{
    /// <summary>
    /// An offset beyond 30 s in either direction triggers repair.
    /// </summary>
    public static bool NeedsRepair(bool configured, bool sourceQuerySucceeded, bool usableSource, bool domainJoined, TimeSpan? offset)
        => !configured
            || (offset?.Duration() is { } difference && difference > TimeSpan.FromSeconds(30))
            || (sourceQuerySucceeded && !usableSource && (domainJoined || offset is null));
}
