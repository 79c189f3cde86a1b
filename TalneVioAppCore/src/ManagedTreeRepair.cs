/*
 * Fills a managed directory tree from a source tree without overwriting anything. If the
 * destination is absent, the whole source is moved into place. Otherwise each file missing at the
 * destination is copied under a temporary name and then moved in, and existing files are kept.
 * Each directory on the way to a target, and each existing target file, is checked for reparse
 * points, and finding one stops the repair with an InvalidOperationException.
 */
using System.IO;
using System.Text.Json;

namespace TalneVio.App.Core;

public static class ManagedTreeRepair
{
    public static void CopyMissingFiles(string source, string destination)
    {
        if (!Directory.Exists(destination))
        {
            // Only the destination's parent is checked here. After Directory.Move the source
            // directory no longer exists.
            if (File.GetAttributes(Path.GetDirectoryName(destination)!).HasFlag(FileAttributes.ReparsePoint)) throw new InvalidOperationException("Prywatne środowisko VS Code zawiera dowiązanie; naprawa została zatrzymana.");
            Directory.Move(source, destination);
            return;
        }
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            var directory = Path.GetDirectoryName(target)!;
            var current = destination;
            foreach (var part in Path.GetRelativePath(destination, directory).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            {
                RejectReparsePoint(current);
                current = Path.Combine(current, part);
            }
            RejectReparsePoint(current);
            if (File.Exists(target))
            {
                // An existing file that is a link stops the repair; ordinary existing files are
                // left untouched.
                if (File.GetAttributes(target).HasFlag(FileAttributes.ReparsePoint)) throw new InvalidOperationException("Prywatne środowisko VS Code zawiera dowiązanie; naprawa została zatrzymana.");
                continue;
            }
            Directory.CreateDirectory(directory);
            // The copy lands under a random sibling name and is moved in afterwards. The finally
            // block removes that temporary file if the copy or move fails.
            var staged = target + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                File.Copy(file, staged);
                File.Move(staged, target);
            }
            finally { if (File.Exists(staged)) File.Delete(staged); }
        }
    }

    private static void RejectReparsePoint(string path)
    {
        if (Directory.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) throw new InvalidOperationException("Prywatne środowisko VS Code zawiera dowiązanie; naprawa została zatrzymana.");
    }
}

public static class ManagedVenvLocation
{
    /// <summary>
    /// The marker file is checked first and RecoverableVenvStub.IsSafeToRemove last. The project
    /// venv also wins when neither directory exists; otherwise the local venv is used.
    /// </summary>
    public static string Resolve(string projectVenv, string localVenv) =>
        File.Exists(Path.Combine(projectVenv, "talnevio-managed.txt")) || (!Directory.Exists(projectVenv) && !Directory.Exists(localVenv)) || RecoverableVenvStub.IsSafeToRemove(projectVenv) ? projectVenv : localVenv;
}
