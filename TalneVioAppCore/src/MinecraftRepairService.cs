/*
 * Repairs one or more game installations in two phases. First, every request is validated,
 * preflighted and backed up, and no profile is touched until all backups have succeeded. Then each
 * repair runs in turn, and identity caches are cleared once at the end. Desktop and local store
 * resets move the current profile aside to a staging folder, build a fresh one, restore worlds
 * from the backup, write default options and then delete the staged original; on failure the
 * staged copy is moved back. Every tree walk rejects reparse points, and each copied file is
 * checked by length and SHA-256.
 */
using System.Security.Cryptography;
using System.Linq;

namespace TalneVio.App.Core;

/// <summary>Safely repairs Bedrock installations without writing outside the given profile/backup roots.</summary>
public sealed class MinecraftRepairService
{
    /// <summary>
    /// Smallest extra free space required beyond the size of the preserved data: 64 MiB, which is
    /// 67,108,864 bytes.
    /// </summary>
    private const long MinimumFreeSpaceReserve = 64L * 1024 * 1024;
    private readonly IMinecraftStoreResetter _storeResetter;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Produces the token embedded in backup and staging folder names. The default is the first 8
    /// hex characters of a new GUID. RepairAllAsync rejects blank values and values containing
    /// invalid file-name characters.
    /// </summary>
    private readonly Func<string> _operationId;
    /// <summary>
    /// Returns the free bytes available for a backup root; Preflight compares this against the
    /// required size.
    /// </summary>
    private readonly Func<string, long> _availableFreeSpace;
    private readonly Func<string, CancellationToken, Task> _writeDefaultOptions;
    private readonly Func<string, CancellationToken, Task> _cleanupOldProfile;

    /// <summary>
    /// Each optional delegate is a test seam, and passing null selects the real default.
    /// storeResetter is not null-checked here; it is first used when a Store request reaches
    /// RepairStoreAsync.
    /// </summary>
    public MinecraftRepairService(IMinecraftStoreResetter storeResetter, Func<DateTimeOffset>? clock = null, Func<string>? operationId = null, Func<string, long>? availableFreeSpace = null, Func<string, CancellationToken, Task>? writeDefaultOptions = null, Func<string, CancellationToken, Task>? cleanupOldProfile = null)
    {
        _storeResetter = storeResetter;
        _clock = clock ?? (() => DateTimeOffset.Now);
        _operationId = operationId ?? (() => Guid.NewGuid().ToString("N")[..8]);
        _availableFreeSpace = availableFreeSpace ?? GetAvailableFreeSpace;
        _writeDefaultOptions = writeDefaultOptions ?? MinecraftOptionsOptimizer.WriteDefaultProfileAsync;
        // The default cleanup runs DeleteTree on a worker thread with the caller's token, so a
        // cancellation stops it between entries.
        _cleanupOldProfile = cleanupOldProfile ?? ((path, cancellationToken) => Task.Run(() => DeleteTree(path, cancellationToken), cancellationToken));
    }

    /// <summary>
    /// Folder names under games/com.mojang that are copied into every backup. After a reset, only
    /// minecraftWorlds is copied back by RestoreWorlds; the others remain only in the backup.
    /// </summary>
    public static readonly IReadOnlyList<string> PreservedDirectoryNames =
    [
        "minecraftWorlds","behavior_packs","resource_packs","skin_packs","custom_skins",
        "world_templates","development_behavior_packs","development_resource_packs","development_skin_packs"];

    /// <summary>
    /// RepairAllAsync returns one result per request in request order, so index 0 is the single
    /// request's result.
    /// </summary>
    public async Task<MinecraftRepairResult> RepairAsync(MinecraftRepairRequest request, CancellationToken cancellationToken = default) =>
        (await RepairAllAsync([request], cancellationToken).ConfigureAwait(false))[0];

    public async Task<IReadOnlyList<MinecraftRepairResult>> RepairAllAsync(IReadOnlyList<MinecraftRepairRequest> requests, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(requests);
        // An empty batch is rejected before any clock, id or file system call.
        if (requests.Count == 0) throw new MinecraftRepairException("MINECRAFT_REPAIR_NO_INSTALLATIONS", "preflight");
        // Normalization throws on the first invalid request, before any file system work begins.
        var normalized = requests.Select(ValidateAndNormalize).ToArray();
        // Each Kind may appear at most once per batch.
        if (normalized.Select(request => request.Kind).Distinct().Count() != normalized.Length)
            throw new MinecraftRepairException("MINECRAFT_REPAIR_DUPLICATE_INSTALLATION", "preflight");
        // The identity roots and the clear flag must match the first request, because
        // ClearIdentityCaches runs once with normalized[0] after all repairs.
        if (normalized.Skip(1).Any(request => !PathComparer.Equals(request.IdentityCacheRoot, normalized[0].IdentityCacheRoot) ||
            !PathComparer.Equals(request.OneAuthRoot, normalized[0].OneAuthRoot) ||
            request.ClearIdentityCaches != normalized[0].ClearIdentityCaches))
            throw new MinecraftRepairException("MINECRAFT_REPAIR_INVALID_PATH", "preflight");

        // Phase one: every request is preflighted and backed up before any profile is reset. A
        // failure here leaves all profiles untouched.
        var prepared = new List<PreparedRepair>(normalized.Length);
        foreach (var paths in normalized)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A fresh id per request keeps backup and staging names distinct within a batch.
            var operationId = _operationId();
            if (string.IsNullOrWhiteSpace(operationId) || operationId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new MinecraftRepairException("MINECRAFT_REPAIR_INVALID_PATH", "preflight");
            // The name is built from timestamp, id and lower-cased kind. For example, id
            // "a1b2c3d4" and Desktop give "yyyyMMdd-HHmmss-fff-a1b2c3d4-desktop" under BackupRoot.
            // A name that already exists is rejected by Preflight.
            var backupDirectory = Path.Combine(paths.BackupRoot, $"{_clock():yyyyMMdd-HHmmss-fff}-{operationId}-{paths.Kind.ToString().ToLowerInvariant()}");
            // Cancellations and already-coded repair exceptions pass through unchanged. Any other
            // error becomes PREFLIGHT_FAILED.
            try { await Task.Run(() => Preflight(paths, backupDirectory, cancellationToken), cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (MinecraftRepairException) { throw; }
            catch (Exception exception) { throw new MinecraftRepairException("MINECRAFT_REPAIR_PREFLIGHT_FAILED", "preflight", cause: exception); }
            // The backup folder is reported only if it was created, so the caller can find a
            // partial backup.
            try { await Task.Run(() => CreateVerifiedBackup(paths, backupDirectory, cancellationToken), cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (MinecraftRepairException) { throw; }
            catch (Exception exception) { throw new MinecraftRepairException("MINECRAFT_REPAIR_BACKUP_FAILED", "backup", Directory.Exists(backupDirectory) ? backupDirectory : null, exception); }
            prepared.Add(new(paths, backupDirectory, operationId));
        }

        // Phase two: repairs run one after another. A failure stops the batch, so earlier repairs
        // stay applied and their results are not returned.
        var results = new List<MinecraftRepairResult>(prepared.Count);
        foreach (var preparedRepair in prepared)
            results.Add(preparedRepair.Paths.Kind switch
            {
                MinecraftRepairKind.Desktop => await RepairDesktopAsync(preparedRepair.Paths, preparedRepair.BackupDirectory, preparedRepair.OperationId, cancellationToken).ConfigureAwait(false),
                MinecraftRepairKind.Store => await RepairStoreAsync(preparedRepair.Paths, preparedRepair.BackupDirectory, preparedRepair.OperationId, cancellationToken).ConfigureAwait(false),
                _ => throw new MinecraftRepairException("MINECRAFT_REPAIR_INVALID_KIND", "preflight", preparedRepair.BackupDirectory)
            });
        // Identity clearing runs only after every repair succeeded. Its failure is reported
        // against the first request's backup folder.
        if (normalized[0].ClearIdentityCaches)
        {
            // Only cancellation passes through here. A coded exception, such as a reparse-point
            // rejection, is re-wrapped as IDENTITY_FAILED.
            try { await Task.Run(() => ClearIdentityCaches(normalized[0], cancellationToken), cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) { throw new MinecraftRepairException("MINECRAFT_REPAIR_IDENTITY_FAILED", "identity", prepared[0].BackupDirectory, exception); }
        }
        return results;
    }

    /// <summary>
    /// Replaces the profile with a fresh one while keeping the original as a sibling staging folder
    /// until the new profile is fully configured.
    /// </summary>
    private async Task<MinecraftRepairResult> RepairDesktopAsync(NormalizedRequest paths, string backupDirectory, string operationId, CancellationToken cancellationToken)
    {
        // For example, ProfileRoot ".../Profile" with id "a1b2c3d4" stages to
        // ".../Profile.talnevio-repair-a1b2c3d4".
        var stagingDirectory = paths.ProfileRoot + ".talnevio-repair-" + operationId;
        // Refuses to reuse an existing staging path, so no leftover data is merged with or
        // replaced by the original profile.
        if (Directory.Exists(stagingDirectory) || File.Exists(stagingDirectory)) throw new MinecraftRepairException("MINECRAFT_REPAIR_STAGING_EXISTS", "reset", backupDirectory);
        // Recorded before the move, so rollback knows whether a profile folder at this path is new
        // and should be deleted.
        var originalExisted = Directory.Exists(paths.ProfileRoot);
        // profileMoved and stage are set inside the worker lambda and read by the catch blocks to
        // choose the rollback and the error code.
        var profileMoved = false;
        var stage = "reset";
        try
        {
            await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (originalExisted)
                {
                    // A rename keeps the original intact for rollback without copying it.
                    Directory.Move(paths.ProfileRoot, stagingDirectory);
                    profileMoved = true;
                }
                Directory.CreateDirectory(paths.ProfileRoot);
                stage = "restore-worlds";
                RestoreWorlds(paths.ProfileRoot, backupDirectory, cancellationToken);
            }, cancellationToken).ConfigureAwait(false);
            stage = "configure-profile";
            await ConfigureDefaultProfileAsync(paths, backupDirectory, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { RollBackDesktopControlled(paths.ProfileRoot, stagingDirectory, originalExisted, profileMoved, backupDirectory); throw; }
        catch (MinecraftRepairException) { RollBackDesktopControlled(paths.ProfileRoot, stagingDirectory, originalExisted, profileMoved, backupDirectory); throw; }
        catch (Exception exception)
        {
            // For uncoded errors, rollback runs first. If rollback itself fails, that error is
            // what gets thrown, with the rollback exception as cause.
            try { RollBackDesktop(paths.ProfileRoot, stagingDirectory, originalExisted, profileMoved, CancellationToken.None); }
            catch (Exception rollbackException) { throw new MinecraftRepairException("MINECRAFT_REPAIR_ROLLBACK_FAILED", "rollback", backupDirectory, rollbackException); }
            // Only "reset" or "restore-worlds" can reach here. ConfigureDefaultProfileAsync wraps
            // every non-cancellation error into a coded exception, which the earlier catch
            // handles.
            var code = stage == "restore-worlds" ? "MINECRAFT_REPAIR_WORLD_RESTORE_FAILED" : "MINECRAFT_REPAIR_RESET_FAILED";
            throw new MinecraftRepairException(code, stage, backupDirectory, exception);
        }
        // The staged original is deleted only after the new profile is complete. If cleanup fails,
        // the new profile stays in place and the staged folder remains on disk.
        try
        {
            if (profileMoved)
                await _cleanupOldProfile(stagingDirectory, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) { throw new MinecraftRepairException("MINECRAFT_REPAIR_OLD_PROFILE_CLEANUP_FAILED", "cleanup", backupDirectory, exception); }
        // The flag reports whether a worlds folder exists in the backup, not whether any world was
        // inside it.
        return new(backupDirectory, HasBackedUpWorlds(backupDirectory));
    }

    /// <summary>
    /// Asks the store resetter first. A native reset is followed by world restore and configuration
    /// without staging, LocalProfileResetRequired falls back to a staged local reset, and any other
    /// result is a failure.
    /// </summary>
    private async Task<MinecraftRepairResult> RepairStoreAsync(NormalizedRequest paths, string backupDirectory, string operationId, CancellationToken cancellationToken)
    {
        MinecraftStoreResetResult result;
        try { result = await _storeResetter.ResetExactPackageAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) { throw new MinecraftRepairException("MINECRAFT_STORE_RESET_FAILED", "reset", backupDirectory, exception); }
        if (result == MinecraftStoreResetResult.LocalProfileResetRequired)
            return await RepairStoreLocalProfileAsync(paths, backupDirectory, operationId, cancellationToken).ConfigureAwait(false);
        // Any outcome other than the two handled values counts as a failed reset.
        if (result != MinecraftStoreResetResult.NativeResetCompleted) throw new MinecraftRepairException("MINECRAFT_STORE_RESET_FAILED", "reset", backupDirectory);
        // There is no rollback on this path. CreateDirectory does nothing if the reset left the
        // profile folder, and File.Copy refuses existing files, so a world file left by the reset
        // fails as WORLD_RESTORE_FAILED.
        try
        {
            await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                Directory.CreateDirectory(paths.ProfileRoot);
                RestoreWorlds(paths.ProfileRoot, backupDirectory, cancellationToken);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) { throw new MinecraftRepairException("MINECRAFT_REPAIR_WORLD_RESTORE_FAILED", "restore-worlds", backupDirectory, exception); }
        // Configuration errors arrive already coded from ConfigureDefaultProfileAsync.
        await ConfigureDefaultProfileAsync(paths, backupDirectory, cancellationToken).ConfigureAwait(false);
        return new(backupDirectory, HasBackedUpWorlds(backupDirectory));
    }

    /// <summary>
    /// Follows the same staged sequence as RepairDesktopAsync, with its own staging suffix. Every
    /// failure is coded STORE_PROFILE_RESET_FAILED, with the stage where it happened.
    /// </summary>
    private async Task<MinecraftRepairResult> RepairStoreLocalProfileAsync(NormalizedRequest paths, string backupDirectory, string operationId, CancellationToken cancellationToken)
    {
        var stagingDirectory = paths.ProfileRoot + ".talnevio-store-repair-" + operationId;
        if (Directory.Exists(stagingDirectory) || File.Exists(stagingDirectory)) throw new MinecraftRepairException("MINECRAFT_STORE_PROFILE_RESET_FAILED", "reset", backupDirectory);
        var originalExisted = Directory.Exists(paths.ProfileRoot);
        var profileMoved = false;
        var stage = "reset";
        try
        {
            await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (originalExisted)
                {
                    Directory.Move(paths.ProfileRoot, stagingDirectory);
                    profileMoved = true;
                }
                Directory.CreateDirectory(paths.ProfileRoot);
                stage = "restore-worlds";
                RestoreWorlds(paths.ProfileRoot, backupDirectory, cancellationToken);
            }, cancellationToken).ConfigureAwait(false);
            stage = "configure-profile";
            await ConfigureDefaultProfileAsync(paths, backupDirectory, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { RollBackDesktopControlled(paths.ProfileRoot, stagingDirectory, originalExisted, profileMoved, backupDirectory); throw; }
        catch (MinecraftRepairException) { RollBackDesktopControlled(paths.ProfileRoot, stagingDirectory, originalExisted, profileMoved, backupDirectory); throw; }
        catch (Exception exception)
        {
            try { RollBackDesktop(paths.ProfileRoot, stagingDirectory, originalExisted, profileMoved, CancellationToken.None); }
            catch (Exception rollbackException) { throw new MinecraftRepairException("MINECRAFT_REPAIR_ROLLBACK_FAILED", "rollback", backupDirectory, rollbackException); }
            throw new MinecraftRepairException("MINECRAFT_STORE_PROFILE_RESET_FAILED", stage, backupDirectory, exception);
        }
        try
        {
            if (profileMoved)
                await _cleanupOldProfile(stagingDirectory, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) { throw new MinecraftRepairException("MINECRAFT_REPAIR_OLD_PROFILE_CLEANUP_FAILED", "cleanup", backupDirectory, exception); }
        return new(backupDirectory, HasBackedUpWorlds(backupDirectory));
    }

    /// <summary>Writes the default options profile into the repaired installation.</summary>
    private async Task ConfigureDefaultProfileAsync(NormalizedRequest paths, string backupDirectory, CancellationToken cancellationToken)
    {
        string optionsDirectory;
        try
        {
            // Options are written into the standard options folder inside the new profile,
            // games/com.mojang/minecraftpe.
            optionsDirectory = Path.Combine(paths.ProfileRoot, "games", "com.mojang", "minecraftpe");
            await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The check runs once before creation and again after it, so the full ancestor
                // chain, including folders just made, is verified right before options.txt is
                // written.
                EnsureNoReparseAncestors(optionsDirectory);
                Directory.CreateDirectory(optionsDirectory);
                EnsureNoReparseAncestors(optionsDirectory);
            }, cancellationToken).ConfigureAwait(false);
            await _writeDefaultOptions(Path.Combine(optionsDirectory, "options.txt"), cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) { throw new MinecraftRepairException("MINECRAFT_REPAIR_PROFILE_CONFIGURATION_FAILED", "configure-profile", backupDirectory, exception); }
    }

    /// <summary>
    /// Makes no changes to disk. In order, it checks that the backup name is new, rejects reparse
    /// points on root ancestors, requires every file to be openable exclusively, and checks free
    /// space.
    /// </summary>
    private void Preflight(NormalizedRequest paths, string backupDirectory, CancellationToken cancellationToken)
    {
        if (Directory.Exists(backupDirectory) || File.Exists(backupDirectory)) throw new MinecraftRepairException("MINECRAFT_REPAIR_BACKUP_EXISTS", "preflight");
        // Identity roots are checked only when they will actually be cleared.
        var roots = paths.ClearIdentityCaches
            ? new[]{ paths.ProfileRoot, paths.BackupRoot, paths.IdentityCacheRoot, paths.OneAuthRoot }
            : new[]{ paths.ProfileRoot, paths.BackupRoot };
        foreach (var root in roots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureNoReparseAncestors(root);
        }
        // The backup root is checked only for reparse ancestors. Its files are not opened, because
        // the backup never modifies existing files there.
        var inspectionRoots = paths.ClearIdentityCaches
            ? new[]{ paths.ProfileRoot, paths.IdentityCacheRoot, paths.OneAuthRoot }
            : new[]{ paths.ProfileRoot };
        foreach (var root in inspectionRoots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A file held open by another process fails this check with LOCKED_FILE, before
            // anything is copied.
            InspectTree(root, requireExclusiveFileAccess: true, cancellationToken);
        }
        // Missing preserved folders count as 0 bytes.
        var preservedSize = PreservedDirectoryNames.Sum(name => DirectorySize(Path.Combine(paths.ProfileRoot, "games", "com.mojang", name), cancellationToken));
        // The reserve is the larger of 64 MiB and a tenth of the data. With 2 GiB preserved, the
        // requirement is 2 GiB plus about 204.8 MiB; with 100 MiB preserved, it is 164 MiB. An
        // overflow throws and becomes PREFLIGHT_FAILED.
        var required = checked(preservedSize + Math.Max(MinimumFreeSpaceReserve, preservedSize / 10));
        if (_availableFreeSpace(paths.BackupRoot) < required) throw new MinecraftRepairException("MINECRAFT_REPAIR_BACKUP_SPACE", "preflight");
    }

    /// <summary>
    /// Copies each preserved folder to backupDirectory/content/&lt;name&gt;. A missing source
    /// folder is skipped, so the backup has no worlds folder when the profile had none.
    /// </summary>
    private static void CreateVerifiedBackup(NormalizedRequest paths, string backupDirectory, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(backupDirectory);
        var root = Path.Combine(paths.ProfileRoot, "games", "com.mojang");
        var destinationRoot = Path.Combine(backupDirectory, "content");
        Directory.CreateDirectory(destinationRoot);
        foreach (var name in PreservedDirectoryNames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var source = Path.Combine(root, name);
            if (Directory.Exists(source)) CopyTreeVerified(source, Path.Combine(destinationRoot, name), cancellationToken);
        }
    }

    /// <summary>
    /// Copies only the worlds back into the new profile; a backup without worlds is a silent no-op.
    /// </summary>
    private static void RestoreWorlds(string profileRoot, string backupDirectory, CancellationToken cancellationToken)
    {
        var source = Path.Combine(backupDirectory, "content", "minecraftWorlds");
        if (!Directory.Exists(source)) return;
        var destination = Path.Combine(profileRoot, "games", "com.mojang", "minecraftWorlds");
        CopyTreeVerified(source, destination, cancellationToken);
    }

    private static bool HasBackedUpWorlds(string backupDirectory) =>
        Directory.Exists(Path.Combine(backupDirectory, "content", "minecraftWorlds"));

    /// <summary>
    /// Empties both identity roots but keeps the root folders themselves.
    /// </summary>
    private static void ClearIdentityCaches(NormalizedRequest paths, CancellationToken cancellationToken)
    {
        DeleteDirectoryContents(paths.IdentityCacheRoot, cancellationToken);
        DeleteDirectoryContents(paths.OneAuthRoot, cancellationToken);
    }


    private static void RollBackDesktop(string profileRoot, string stagingDirectory, bool originalExisted, bool profileMoved, CancellationToken cancellationToken)
    {
        // Once the original is staged, whatever the failed repair built at the profile path is
        // deleted first, so the staged original can be moved back into an empty place; an
        // original that never moved is left where it is.
        if (profileMoved && Directory.Exists(profileRoot)) DeleteTree(profileRoot, cancellationToken);
        // This branch covers a profile that did not exist before the repair but now has a folder
        // created by it; that folder is removed.
        if (profileMoved && Directory.Exists(stagingDirectory)) Directory.Move(stagingDirectory, profileRoot);
        else if (!originalExisted && Directory.Exists(profileRoot)) DeleteTree(profileRoot, cancellationToken);
    }

    /// <summary>
    /// Turns any rollback error into ROLLBACK_FAILED. If rollback succeeds, the caller rethrows its
    /// original exception.
    /// </summary>
    private static void RollBackDesktopControlled(string profileRoot, string stagingDirectory, bool originalExisted, bool profileMoved, string backupDirectory)
    {
        try { RollBackDesktop(profileRoot, stagingDirectory, originalExisted, profileMoved, CancellationToken.None); }
        catch (Exception exception) { throw new MinecraftRepairException("MINECRAFT_REPAIR_ROLLBACK_FAILED", "rollback", backupDirectory, exception); }
    }

    /// <summary>
    /// Copies files first, then recurses into subfolders. Each copied file is re-read and compared
    /// with its source by length and SHA-256 digest. File.Copy is called without overwrite, so an
    /// existing destination file throws.
    /// </summary>
    private static void CopyTreeVerified(string sourceRoot, string destinationRoot, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EnsureNoReparsePoint(sourceRoot);
        Directory.CreateDirectory(destinationRoot);
        foreach (var source in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureNoReparsePoint(source);
            // Rejects any name that would resolve outside the destination folder.
            var destination = CombineWithin(destinationRoot, Path.GetFileName(source));
            File.Copy(source, destination, false);
            // Both digests are 32 bytes, which meets the equal-length requirement of
            // FixedTimeEquals.
            if (new FileInfo(source).Length != new FileInfo(destination).Length || !CryptographicOperations.FixedTimeEquals(HashFile(source), HashFile(destination))) throw new IOException("MINECRAFT_REPAIR_BACKUP_VERIFY_FAILED");
        }
        foreach (var source in Directory.EnumerateDirectories(sourceRoot, "*", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureNoReparsePoint(source);
            CopyTreeVerified(source, CombineWithin(destinationRoot, Path.GetFileName(source)), cancellationToken);
        }
    }

    /// <summary>
    /// FileShare.Read lets other readers keep the file open while it is hashed.
    /// </summary>
    private static byte[] HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return SHA256.HashData(stream);
    }

    /// <summary>
    /// Sums file lengths recursively; a missing root counts as 0. The checked additions throw on
    /// overflow rather than wrapping to a negative size.
    /// </summary>
    private static long DirectorySize(string root, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(root)) return 0;
        cancellationToken.ThrowIfCancellationRequested();
        EnsureNoReparsePoint(root);
        long size = 0;
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureNoReparsePoint(file);
            size = checked(size + new FileInfo(file).Length);
        }
        foreach (var directory in Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureNoReparsePoint(directory);
            size = checked(size + DirectorySize(directory, cancellationToken));
        }
        return size;
    }

    /// <summary>
    /// Walks the tree, rejecting reparse points. With requireExclusiveFileAccess, each file is
    /// opened with FileShare.None, which fails if any other handle is open. Only IOException maps
    /// to LOCKED_FILE; other errors propagate.
    /// </summary>
    private static void InspectTree(string root, bool requireExclusiveFileAccess, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(root)) return;
        EnsureNoReparsePoint(root);
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureNoReparsePoint(file);
            if (requireExclusiveFileAccess)
            {
                try { using var probe = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None); }
                catch (IOException exception) { throw new MinecraftRepairException("MINECRAFT_REPAIR_LOCKED_FILE", "preflight", cause: exception); }
            }
        }
        foreach (var directory in Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureNoReparsePoint(directory);
            InspectTree(directory, requireExclusiveFileAccess, cancellationToken);
        }
    }

    /// <summary>
    /// Files lose their read-only flag before deletion, because File.Delete refuses read-only
    /// files. Subfolders are removed entirely, while the root itself is kept.
    /// </summary>
    private static void DeleteDirectoryContents(string root, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(root)) return;
        EnsureNoReparsePoint(root);
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureNoReparsePoint(file);
            File.SetAttributes(file, FileAttributes.Normal);
            File.Delete(file);
        }
        foreach (var directory in Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            DeleteTree(directory, cancellationToken);
        }
    }

    /// <summary>
    /// Deletes bottom-up. The non-recursive Directory.Delete succeeds only after every file and
    /// subfolder below it is gone.
    /// </summary>
    private static void DeleteTree(string root, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(root)) return;
        EnsureNoReparsePoint(root);
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureNoReparsePoint(file);
            File.SetAttributes(file, FileAttributes.Normal);
            File.Delete(file);
        }
        foreach (var directory in Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly)) DeleteTree(directory, cancellationToken);
        Directory.Delete(root, false);
    }

    /// <summary>
    /// Rejects any symlink or junction. It always reports the "preflight" stage, even when called
    /// during backup, restore or deletion.
    /// </summary>
    private static void EnsureNoReparsePoint(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new MinecraftRepairException("MINECRAFT_REPAIR_REPARSE_POINT", "preflight");
    }


    /// <summary>Reject root ancestors so junctions cannot retarget every clear or delete.</summary>
    private static void EnsureNoReparseAncestors(string path)
    {
        // Walks from the path up to the drive root, skipping levels that do not exist yet, so it
        // can run before CreateDirectory.
        for (var directory = new DirectoryInfo(path); directory is not null; directory = directory.Parent)
            if (directory.Exists) EnsureNoReparsePoint(directory.FullName);
    }

    /// <summary>
    /// Normalizes the combined path and requires it to lie strictly inside root, so names
    /// containing "..", or rooted names, cannot escape.
    /// </summary>
    private static string CombineWithin(string root, string relative)
    {
        var combined = Path.GetFullPath(Path.Combine(root, relative));
        if (!IsWithin(combined, root)) throw new MinecraftRepairException("MINECRAFT_REPAIR_INVALID_PATH", "preflight");
        return combined;
    }

    /// <summary>
    /// All four roots must be distinct and none may lie inside another. For example, a profile at
    /// C:\A with a backup at C:\A\B is rejected, because a backup inside the profile would be reset
    /// with it.
    /// </summary>
    private static NormalizedRequest ValidateAndNormalize(MinecraftRepairRequest request)
    {
        var profile = NormalizeRoot(request.ProfileRoot);
        var backup = NormalizeRoot(request.BackupRoot);
        var identity = NormalizeRoot(request.IdentityCacheRoot);
        var oneAuth = NormalizeRoot(request.OneAuthRoot);
        var roots = new[] { profile, backup, identity, oneAuth };
        // Every one of the six unordered pairs is tested in both directions.
        var nested = roots.SelectMany((left, index) => roots.Skip(index + 1).Select(right => (left, right)))
            .Any(pair => IsWithin(pair.left, pair.right) || IsWithin(pair.right, pair.left));
        if (roots.Distinct(PathComparer).Count() != roots.Length || nested)
            throw new MinecraftRepairException("MINECRAFT_REPAIR_INVALID_PATH", "preflight");
        return new(request.Kind, profile, backup, identity, oneAuth, request.ClearIdentityCaches);
    }

    /// <summary>
    /// Requires a fully qualified path, resolves it and trims any trailing separator. For example,
    /// "C:\Games\" becomes "C:\Games". "C:\" keeps its root separator, so it equals its own root
    /// and is rejected.
    /// </summary>
    private static string NormalizeRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new MinecraftRepairException("MINECRAFT_REPAIR_INVALID_PATH", "preflight");
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (string.Equals(normalized, Path.GetPathRoot(normalized), PathComparison))
            throw new MinecraftRepairException("MINECRAFT_REPAIR_INVALID_PATH", "preflight");
        return normalized;
    }

    /// <summary>
    /// Tests strict containment. Root C:\A with candidate C:\A\B gives "B", which is true. C:\AB
    /// gives "..\AB", which is false. The same path gives ".", which is false. A path on another
    /// drive comes back fully qualified, which is also false.
    /// </summary>
    private static bool IsWithin(string candidate, string root)
    {
        var relative = Path.GetRelativePath(root, candidate);
        return relative is not "." and not ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, PathComparison) && !Path.IsPathFullyQualified(relative);
    }

    /// <summary>
    /// Reports the free space of the drive that holds the path's root.
    /// </summary>
    private static long GetAvailableFreeSpace(string path) =>
        new DriveInfo(Path.GetPathRoot(path) ?? throw new IOException("MINECRAFT_REPAIR_DRIVE_NOT_FOUND")).AvailableFreeSpace;
    /// <summary>
    /// Paths compare case-insensitively on Windows and case-sensitively elsewhere.
    /// </summary>
    private static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    private static StringComparer PathComparer => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>
    /// Holds the validated, full, trimmed roots that every later step uses.
    /// </summary>
    private sealed record NormalizedRequest(MinecraftRepairKind Kind, string ProfileRoot, string BackupRoot, string IdentityCacheRoot, string OneAuthRoot, bool ClearIdentityCaches);

    /// <summary>
    /// Carries what phase two needs from phase one: the paths, the verified backup folder and the
    /// id used for staging names.
    /// </summary>
    private sealed record PreparedRepair(NormalizedRequest Paths, string BackupDirectory, string OperationId);
}
