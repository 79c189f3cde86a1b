/*
 * Writes text to a hidden temporary file in the target's directory, then renames it over the
 * target, so readers see old or new contents.
 */
using System.Text;

namespace TalneVio.App.Core;

public static class AtomicFile
{
    public static async Task WriteTextAsync(string path, string contents, CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(path) ?? throw new ArgumentException("Path requires a directory.", nameof(path));
        Directory.CreateDirectory(directory);
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // UTF8Encoding(false) writes no byte order mark.
            await File.WriteAllTextAsync(temporaryPath, contents, new UTF8Encoding(false), cancellationToken);
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}
