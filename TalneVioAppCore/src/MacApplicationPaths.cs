/*
 * Builds the per-user data folder layout on macOS under Application Support. The development
 * channel gets its own folder, so its state, components, downloads and backups stay apart from the
 * release build.
 */
namespace TalneVio.App.Core;

public sealed class MacApplicationPaths : IApplicationPaths
{
    public MacApplicationPaths(string homeDirectory, bool developmentChannel = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDirectory);
        var appName = developmentChannel ? "TalneVioApp-Candidate" : "TalneVioApp";
        // Yields e.g. ~/Library/Application Support/TalneVio/TalneVioApp; all other folders hang off
        // this root.
        RootDirectory = Path.Combine(
            homeDirectory,
            "Library",
            "Application Support",
            "TalneVio",
            appName);
    }

    public string RootDirectory { get; }
    /// <summary>
    /// Subfolder paths are rebuilt from the root on each access and are not created on disk here.
    /// </summary>
    public string StateDirectory => Path.Combine(RootDirectory, "state");
    public string ComponentsDirectory => Path.Combine(RootDirectory, "components");
    public string DownloadsDirectory => Path.Combine(RootDirectory, "downloads");
    public string BackupsDirectory => Path.Combine(RootDirectory, "backups");
}
