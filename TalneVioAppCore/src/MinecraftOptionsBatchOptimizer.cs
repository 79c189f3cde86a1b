/*
 * Optimizes several options.txt files as one unit. Either every file is optimized, or each touched
 * file and its .talnevio.bak and .talnevio.recovery companions get back their preflight bytes.
 * OptimizeAsync checks the path list, snapshots everything, then runs the optimizer on each path
 * in order. On a failure it calls RollBackAsync, which restores files in reverse order through the
 * restore delegate and RestoreOptionalAsync. Failures surface as MinecraftOptionsBatchException
 * with a code and path. A cancellation whose rollback succeeds is rethrown unchanged.
 */
namespace TalneVio.App.Core;

public sealed record MinecraftOptionsBatchResult(
    IReadOnlyList<OptimizationResult> Results,
    int ChangedKeyCount);

/// <summary>
/// Carries a code, which also serves as the message, and the path being processed when it was
/// raised, if any.
/// </summary>
public sealed class MinecraftOptionsBatchException : Exception
{
    public MinecraftOptionsBatchException(string code, string? path = null, Exception? innerException = null)
        : base(code, innerException)
    {
        Code = code;
        Path = path;
    }

    public string Code { get; }
    public string? Path { get; }
}

/// <summary>
/// Orkiestruje optymalizacje all-or-nothing dla wielu plików options.txt.
/// </summary>
public sealed class MinecraftOptionsBatchOptimizer
{
    /// <summary>
    /// _optimize changes one file and reports its changed keys. _restore writes saved bytes back
    /// during rollback.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<OptimizationResult>> _optimize;
    private readonly Func<string, byte[], CancellationToken, Task> _restore;

    public MinecraftOptionsBatchOptimizer() : this(MinecraftOptionsOptimizer.OptimizeAsync, RestoreBytesAsync)
    {
    }

    public MinecraftOptionsBatchOptimizer(IReadOnlyDictionary<string, string> requiredValues) : this(
        (path, cancellationToken) => MinecraftOptionsOptimizer.OptimizeAsync(path, requiredValues, cancellationToken),
        RestoreBytesAsync)
    {
        // This check runs after the chained constructor, but the lambda reads requiredValues only
        // when a file is optimized, so a null still fails before any work.
        ArgumentNullException.ThrowIfNull(requiredValues);
    }

    /// <summary>
    /// Lets callers inject both steps. If restore is omitted, the temp-file byte restore is used.
    /// </summary>
    internal MinecraftOptionsBatchOptimizer(
        Func<string, CancellationToken, Task<OptimizationResult>> optimize,
        Func<string, byte[], CancellationToken, Task>? restore = null)
    {
        _optimize = optimize;
        _restore = restore ?? RestoreBytesAsync;
    }

    public async Task<MinecraftOptionsBatchResult> OptimizeAsync(
        IReadOnlyList<string> paths,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (paths.Count == 0)
        {
            throw new MinecraftOptionsBatchException("MINECRAFT_OPTIONS_NOT_FOUND");
        }
        // Blank paths and duplicates under PathComparer are rejected. A file listed twice would be
        // optimized twice but snapshotted only once.
        if (paths.Any(string.IsNullOrWhiteSpace)
            || paths.Distinct(PathComparer).Count() != paths.Count)
        {
            throw new MinecraftOptionsBatchException("MINECRAFT_OPTIONS_INVALID_TARGET");
        }

        // Preflight snapshots every target, plus its .talnevio.bak and .talnevio.recovery
        // companions, before any file is changed, so a missing or unreadable file fails the batch
        // with nothing written.
        var originals = new Dictionary<string, TargetSnapshot>(PathComparer);
        foreach (var path in paths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!File.Exists(path))
            {
                throw new MinecraftOptionsBatchException("MINECRAFT_OPTIONS_NOT_FOUND", path);
            }
            try
            {
                originals.Add(path, new(
                    await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false),
                    await ReadOptionalAsync(path + ".talnevio.bak", cancellationToken).ConfigureAwait(false),
                    await ReadOptionalAsync(path + ".talnevio.recovery", cancellationToken).ConfigureAwait(false)));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception error)
            {
                throw new MinecraftOptionsBatchException("MINECRAFT_OPTIONS_PREFLIGHT_FAILED", path, error);
            }
        }

        var touched = new List<string>(paths.Count);
        var results = new List<OptimizationResult>(paths.Count);
        try
        {
            foreach (var path in paths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The path is recorded before optimizing, so a file that fails partway is restored
                // as well.
                touched.Add(path);
                results.Add(await _optimize(path, cancellationToken).ConfigureAwait(false));
            }
        }
        catch (OperationCanceledException error)
        {
            // Rollback runs even on cancellation. If it succeeds the original cancellation
            // propagates, and if it fails both errors are wrapped together.
            try
            {
                await RollBackAsync(touched, originals).ConfigureAwait(false);
            }
            catch (Exception rollbackError)
            {
                throw new MinecraftOptionsBatchException(
                    "MINECRAFT_OPTIONS_ROLLBACK_FAILED",
                    touched.LastOrDefault(),
                    new AggregateException(error, rollbackError));
            }
            throw;
        }
        catch (Exception error)
        {
            try
            {
                await RollBackAsync(touched, originals).ConfigureAwait(false);
            }
            catch (Exception rollbackError)
            {
                throw new MinecraftOptionsBatchException(
                    "MINECRAFT_OPTIONS_ROLLBACK_FAILED",
                    touched.LastOrDefault(),
                    new AggregateException(error, rollbackError));
            }
            // After a clean rollback, the failure is reported with the last touched path, which is
            // the file whose optimization threw.
            throw new MinecraftOptionsBatchException(
                "MINECRAFT_OPTIONS_BATCH_FAILED",
                touched.LastOrDefault(),
                error);
        }

        // Example: two files with 3 and 2 changed keys give a ChangedKeyCount of 5.
        return new(results, results.Sum(result => result.ChangedKeys.Count));
    }

    /// <summary>
    /// Walks the touched paths from last to first and keeps going after errors, so one bad file
    /// does not leave the others unrestored. All errors are thrown together at the end.
    /// CancellationToken.None keeps a cancelled batch from also cancelling its own undo.
    /// </summary>
    private async Task RollBackAsync(
        IReadOnlyList<string> touched,
        IReadOnlyDictionary<string, TargetSnapshot> originals)
    {
        List<Exception>? errors = null;
        for (var index = touched.Count - 1; index >= 0; index--)
        {
            var path = touched[index];
            try
            {
                await _restore(path, originals[path].Content, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception error) { (errors ??= []).Add(error); }
            // Each file's companions are restored too, even when restoring the main file failed.
            foreach (var (optionalPath, snapshot) in new[]
            {
                (path + ".talnevio.bak", originals[path].Backup),
                (path + ".talnevio.recovery", originals[path].Recovery)
            })
            {
                try
                {
                    await RestoreOptionalAsync(optionalPath, snapshot).ConfigureAwait(false);
                }
                catch (Exception error) { (errors ??= []).Add(error); }
            }
        }
        if (errors is not null)
        {
            throw new AggregateException(errors);
        }
    }

    private static async Task<OptionalFileSnapshot> ReadOptionalAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            // A missing companion is recorded as absent with empty content, so rollback deletes it
            // instead of writing an empty file.
            return new(false, []);
        }
        var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        return new(true, bytes);
    }

    private static async Task RestoreOptionalAsync(string path, OptionalFileSnapshot snapshot)
    {
        // A companion that was absent at preflight but exists now is removed.
        if (!snapshot.Exists)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            return;
        }
        await RestoreBytesAsync(path, snapshot.Content, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes to a uniquely named temp file in the target's directory, then moves it over the
    /// target, so the target is replaced by a fully written file instead of being written in place.
    /// The readback then compares every byte with the snapshot.
    /// </summary>
    private static async Task RestoreBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(path)
            ?? throw new InvalidOperationException("Nieprawidłowa ścieżka options.txt.");
        var temporary = Path.Combine(directory, $".options-batch-restore.{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, cancellationToken).ConfigureAwait(false);
            File.Move(temporary, path, overwrite: true);
            var written = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            if (!written.AsSpan().SequenceEqual(bytes))
            {
                throw new IOException("Readback przywróconego options.txt nie odpowiada oryginałowi.");
            }
        }
        finally
        {
            // The temp file is only left behind when the write or the move failed, because a
            // successful move takes it away.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Windows paths compare ignoring case, and other platforms compare exactly. This comparer
    /// drives both the duplicate check and the snapshot lookup.
    /// </summary>
    private static StringComparer PathComparer => OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    /// <summary>
    /// Holds a target's bytes plus the state of both companions, as captured before any change.
    /// </summary>
    private sealed record TargetSnapshot(byte[] Content, OptionalFileSnapshot Backup, OptionalFileSnapshot Recovery);

    private sealed record OptionalFileSnapshot(bool Exists, byte[] Content);
}
