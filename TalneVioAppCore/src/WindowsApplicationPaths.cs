/*
 * Builds the same folder layout as the macOS paths. It is rooted under the given local application
 * data folder with a TalneVio parent, and the development channel gets a separate candidate
 * folder.
 */
namespace TalneVio.App.Core;

public sealed class WindowsApplicationPaths : IApplicationPaths
{
    public WindowsApplicationPaths(string localApplicationData, bool developmentChannel = false)
    {
        // Rejects a null, empty or whitespace root before combining.
        ArgumentException.ThrowIfNullOrWhiteSpace(localApplicationData);
        RootDirectory = Path.Combine(
            localApplicationData,
            "TalneVio",
            developmentChannel ? "TalneVioApp-Candidate" : "TalneVioApp");
    }

    public string RootDirectory { get; }
    public string StateDirectory => Path.Combine(RootDirectory, "state");
    public string ComponentsDirectory => Path.Combine(RootDirectory, "components");
    public string DownloadsDirectory => Path.Combine(RootDirectory, "downloads");
    public string BackupsDirectory => Path.Combine(RootDirectory, "backups");
}
