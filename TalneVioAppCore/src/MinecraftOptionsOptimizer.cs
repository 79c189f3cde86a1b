/*
 * Rewrites an options.txt of key:value lines in three ways: EnsureCloudBackupDisabledAsync forces
 * a single toggle_edu_cloud_backup:0 line and creates the file if needed; WriteDefaultProfileAsync
 * replaces the whole file with a fixed profile; OptimizeAsync rewrites chosen keys and keeps a
 * backup. Each writer builds the new text in memory, writes it to a GUID-named temporary file in
 * the same directory, then moves or replaces it over the target and reads it back to confirm.
 * OptimizeAsync also keeps a recovery copy of the original and puts it back if anything fails
 * after the replacement.
 */
using System.Text;

namespace TalneVio.App.Core;

/// <summary>
/// ChangedKeys holds the keys that were rewritten, appended or de-duplicated, sorted ordinally, and
/// is empty when the file needed no change.
/// </summary>
public sealed record OptimizationResult(
    string Path,
    IReadOnlyList<string> ChangedKeys);

public static class MinecraftOptionsOptimizer
{
    /// <summary>
    /// Keeps the file's line-ending style and every other line, rewrites the first
    /// toggle_edu_cloud_backup line to 0 and drops any later ones, and appends the line when none
    /// exists.
    /// </summary>
    public static async Task EnsureCloudBackupDisabledAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var directory = System.IO.Path.GetDirectoryName(path)
            ?? throw new InvalidOperationException("Nieprawidłowa ścieżka options.txt.");
        Directory.CreateDirectory(directory);
        var existed = File.Exists(path);
        var current = existed
            ? await File.ReadAllTextAsync(path, cancellationToken)
            : string.Empty;
        // A single CRLF anywhere makes CRLF the separator for the whole output; an empty or
        // missing file falls back to LF.
        var newline = current.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var hasTrailingLineBreak = current.EndsWith("\n", StringComparison.Ordinal);
        var lines = current.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').ToList();
        // Splitting "a:1\n" yields ["a:1", ""], so the trailing empty element is dropped; content
        // of just "\n" leaves [""], which the next line clears.
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        if (lines.Count == 1 && lines[0].Length == 0) lines.Clear();
        var written = false;
        // Decrementing the index after a removal makes the loop re-check the line that moved into
        // that slot.
        for (var index = 0; index < lines.Count; index++)
        {
            if (!lines[index].StartsWith("toggle_edu_cloud_backup:", StringComparison.Ordinal)) continue;
            if (!written)
            {
                lines[index] = "toggle_edu_cloud_backup:0";
                written = true;
            }
            else lines.RemoveAt(index--);
        }
        if (!written) lines.Add("toggle_edu_cloud_backup:0");
        // A missing file always ends with a newline: it becomes "toggle_edu_cloud_backup:0\n",
        // while an existing "a:1" with no final newline becomes "a:1\ntoggle_edu_cloud_backup:0".
        var updated = string.Join(newline, lines) + (hasTrailingLineBreak || !existed ? newline : string.Empty);
        // Identical text skips the write, but the read-back below still runs against the existing
        // file.
        if (!updated.Equals(current, StringComparison.Ordinal))
        {
            var temporary = System.IO.Path.Combine(
                directory,
                $".options-cloud.{Guid.NewGuid():N}.tmp");
            try
            {
                await File.WriteAllTextAsync(temporary, updated, new UTF8Encoding(false), cancellationToken);
                // ReplaceExistingFile needs the destination to exist, because on Unix it reads
                // that file's mode, so a new file is moved into place instead.
                if (existed) ReplaceExistingFile(temporary, path);
                else File.Move(temporary, path);
            }
            finally
            {
                // After a successful move the temporary name is gone, so this only removes a
                // leftover from a failed write or move.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
        // The check compares the text that was read back with the intended text; any difference
        // raises an IOException.
        if (!(await File.ReadAllTextAsync(path, cancellationToken)).Equals(updated, StringComparison.Ordinal))
            throw new IOException("Nie potwierdzono wyłączenia kopii chmurowej w options.txt.");
    }

    /// <summary>
    /// Discards any existing content and writes RequiredValues followed by DefaultProfileValues as
    /// CRLF-terminated key:value lines in UTF-8 without a byte-order mark.
    /// </summary>
    public static async Task WriteDefaultProfileAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var directory = System.IO.Path.GetDirectoryName(path)
            ?? throw new InvalidOperationException("Nieprawidłowa ścieżka options.txt.");
        Directory.CreateDirectory(directory);
        var content = string.Join("\r\n", RequiredValues.Concat(DefaultProfileValues)
            .Select(static entry => entry.Key + ":" + entry.Value)) + "\r\n";
        var encoding = new UTF8Encoding(false);
        // The exact bytes are kept so that the read-back can compare them byte for byte.
        var expected = encoding.GetBytes(content);
        var temporary = System.IO.Path.Combine(
            directory,
            $".options-default.{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllBytesAsync(temporary, expected, cancellationToken);
            File.Move(temporary, path, overwrite: true);
            if (!((await File.ReadAllBytesAsync(path, cancellationToken)).AsSpan()
                .SequenceEqual(expected)))
                throw new IOException("Readback domyślnego options.txt nie odpowiada zapisanym ustawieniom.");
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Values written by the one-argument OptimizeAsync, which appends any that are missing, and
    /// always included by WriteDefaultProfileAsync.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RequiredValues =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["gfx_viewdistance"] = "80",
            ["gfx_particleviewdistance"] = "0",
            ["gfx_transparentleaves"] = "0",
            ["gfx_smoothlighting"] = "0",
            ["gfx_fancyskies"] = "0",
            ["gfx_toggleclouds"] = "0",
            ["gfx_bubble_particles"] = "0",
            ["gfx_msaa"] = "1",
            ["gfx_texel_aa_2"] = "0",
            ["graphics_mode"] = "0",
            ["gfx_multithreaded_renderer"] = "1",
            ["gfx_upscaling"] = "1",
            ["gpu_validation_enabled"] = "0",
            ["gpu_validation_verbose"] = "0",
            ["gpu_validation_outputmanager_enabled"] = "0",
            ["gpu_validation_disable_errorsupress"] = "0",
            ["load_renderdocdll"] = "0",
            ["gfx_debug_trace"] = "0"
        };

    /// <summary>
    /// Applied by both OptimizeAsync overloads, but only to keys already present in the file; these
    /// keys are never appended.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ExistingOnlyValues =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["gfx_fancygraphics"] = "0",
            ["gfx_raytracing"] = "0",
            ["gfx_vr_transparentleaves"] = "0",
            ["gfx_vr_smoothlighting"] = "0",
            ["vr_renderdistance"] = "64",
            ["vr_msaa"] = "1",
            ["raytracing_viewdistance"] = "4",
            ["deferred_viewdistance"] = "4",
            ["deferred_upscaling"] = "1",
            ["shadow_quality"] = "0",
            ["point_light_shadow_quality"] = "0",
            ["point_light_loding_quality"] = "0",
            ["volumetric_fog_quality"] = "0",
            ["reflections_quality"] = "0",
            ["bloom_strength"] = "0",
            ["graphics_mode_switch"] = "0",
            ["graphics_quality_preset_mode"] = "0"
        };

    /// <summary>
    /// Used only by WriteDefaultProfileAsync, after RequiredValues.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DefaultProfileValues =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["game_language"] = "pl_PL",
            ["toggle_edu_cloud_backup"] = "0"
        };

    public static async Task<OptimizationResult> OptimizeAsync(
        string path,
        CancellationToken cancellationToken = default) =>
        await OptimizeAsync(path, RequiredValues, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Rewrites keys found in requiredValues or ExistingOnlyValues, appends required keys that are
    /// missing, and writes only when the text actually changes.
    /// </summary>
    public static async Task<OptimizationResult> OptimizeAsync(
        string path,
        IReadOnlyDictionary<string, string> requiredValues,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(requiredValues);
        if (!File.Exists(path))
            throw new FileNotFoundException("Nie znaleziono options.txt.", path);
        var current = await File.ReadAllTextAsync(path, cancellationToken);
        var newline = current.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var hasTrailingLineBreak = current.EndsWith("\n", StringComparison.Ordinal);
        var lines = current.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').ToList();
        // The last empty element is dropped only when the file ends with a newline, so that
        // newline can be added back exactly.
        if (hasTrailingLineBreak && lines.Count > 0 && lines[^1].Length == 0)
            lines.RemoveAt(lines.Count - 1);
        var written = new HashSet<string>(StringComparer.Ordinal);
        var changed = new HashSet<string>(StringComparer.Ordinal);
        var output = new List<string>(lines.Count + requiredValues.Count);
        foreach (var line in lines)
        {
            var separator = line.IndexOf(':');
            // Lines with no colon, or with a colon at position 0, are copied unchanged.
            if (separator <= 0)
            {
                output.Add(line);
                continue;
            }
            // The key is the text before the first colon, so a value may itself contain colons.
            var key = line[..separator];
            var requiredFound = requiredValues.TryGetValue(key, out var requiredValue);
            var existingOnlyFound = ExistingOnlyValues.TryGetValue(key, out var existingOnlyValue);
            if (!requiredFound && !existingOnlyFound)
            {
                output.Add(line);
                continue;
            }
            // A repeated key line is dropped and counted as a change, so only the first occurrence
            // survives.
            if (!written.Add(key))
            {
                changed.Add(key);
                continue;
            }
            // When a key is in both tables, the required value wins.
            var selectedValue = requiredFound ? requiredValue! : existingOnlyValue!;
            var updatedLine = key + ":" + selectedValue;
            output.Add(updatedLine);
            // For example, "gfx_msaa:4" becomes "gfx_msaa:1" and counts as changed, while an
            // existing "gfx_msaa:1" does not.
            if (!line.Equals(updatedLine, StringComparison.Ordinal)) changed.Add(key);
        }
        // Required keys never seen in the file are appended at the end.
        foreach (var (key, value) in requiredValues)
        {
            if (!written.Add(key)) continue;
            output.Add(key + ":" + value);
            changed.Add(key);
        }
        var updated = string.Join(newline, output) + (hasTrailingLineBreak ? newline : string.Empty);
        // No backup or recovery files are made when nothing changes.
        if (updated.Equals(current, StringComparison.Ordinal))
            return new OptimizationResult(path, []);
        var directory = System.IO.Path.GetDirectoryName(path)
            ?? throw new InvalidOperationException("Nieprawidłowa ścieżka options.txt.");
        var temporary = System.IO.Path.Combine(
            directory,
            $".options.{Guid.NewGuid():N}.tmp");
        var backup = path + ".talnevio.bak";
        var recovery = path + ".talnevio.recovery";
        var backupTemporary = System.IO.Path.Combine(
            directory,
            $".options-backup.{Guid.NewGuid():N}.tmp");
        var replaced = false;
        try
        {
            await File.WriteAllTextAsync(temporary, updated, new UTF8Encoding(false), cancellationToken);
            // The original is copied before the replacement, so a recovery copy already exists by
            // the time the target is overwritten.
            File.Copy(path, backupTemporary, overwrite: true);
            File.Copy(backupTemporary, recovery, overwrite: true);
            ReplaceExistingFile(temporary, path);
            replaced = true;
            var read = await File.ReadAllTextAsync(path, cancellationToken);
            if (!read.Equals(updated, StringComparison.Ordinal))
                throw new IOException("Readback options.txt nie odpowiada zapisanym ustawieniom.");
            // Only after a verified read-back does the original become the .talnevio.bak file,
            // overwriting any earlier one; the recovery copy is then removed.
            File.Move(backupTemporary, backup, overwrite: true);
            File.Delete(recovery);
        }
        catch
        {
            // After a replacement, the original is restored from the recovery copy through its own
            // temporary file, and the recovery copy is deleted only if restoring succeeds; if
            // restoring throws, that exception propagates instead of the original one and the
            // recovery file stays.
            if (replaced && File.Exists(recovery))
            {
                var restoreTemporary = System.IO.Path.Combine(
                    directory,
                    $".options-restore.{Guid.NewGuid():N}.tmp");
                try
                {
                    File.Copy(recovery, restoreTemporary, overwrite: true);
                    ReplaceExistingFile(restoreTemporary, path);
                    File.Delete(recovery);
                }
                finally
                {
                    if (File.Exists(restoreTemporary)) File.Delete(restoreTemporary);
                }
            }
            else if (!replaced && File.Exists(recovery)) File.Delete(recovery);
            throw;
        }
        finally
        {
            // Runs on both success and failure, so leftover temporary files are removed.
            if (File.Exists(temporary)) File.Delete(temporary);
            if (File.Exists(backupTemporary)) File.Delete(backupTemporary);
        }
        return new OptimizationResult(
            path,
            changed.Order(StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// On Windows, File.Replace swaps the file in place with no backup name and ignores metadata
    /// errors; elsewhere the destination's Unix permission bits are copied onto the source before
    /// an overwriting move, so the replaced file keeps its mode.
    /// </summary>
    private static void ReplaceExistingFile(string source, string destination)
    {
        if (OperatingSystem.IsWindows())
        {
            File.Replace(source, destination, null, true);
            return;
        }
        var mode = File.GetUnixFileMode(destination);
        File.SetUnixFileMode(source, mode);
        File.Move(source, destination, overwrite: true);
    }
}
