/*
 * Holds the input and output of a repair: the kind, the roots to use and whether identity caches
 * are cleared (true by default), the backup directory and whether worlds were restored, and an
 * exception that carries a code, which is also its message, plus the stage and an optional backup
 * directory.
 */
namespace TalneVio.App.Core;

public sealed record MinecraftRepairRequest(
    MinecraftRepairKind Kind,
    string ProfileRoot,
    string BackupRoot,
    string IdentityCacheRoot,
    string OneAuthRoot,
    bool ClearIdentityCaches = true);

public sealed record MinecraftRepairResult(
    string BackupDirectory,
    bool WorldsRestored);

public sealed class MinecraftRepairException(
    string code,
    string stage,
    string? backupDirectory = null,
    Exception? cause = null) : Exception(code, cause)
{
    public string Code { get; } = code;
    public string Stage { get; } = stage;
    public string? BackupDirectory { get; } = backupDirectory;
}
