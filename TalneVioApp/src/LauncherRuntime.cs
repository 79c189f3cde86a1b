using System.IO;
using TalneVio.App.Core;

namespace TalneVio.App;

internal static class LauncherRuntime
{
    /// <summary>
    /// The managed connection lease is held while the saved connection state is valid and its lease
    /// has not yet expired.
    /// </summary>
    public static bool IsManagedParsecLeaseActive()
    {
        var path = Path.Combine(AppConfiguration.StateDirectory, "managed-connect-state.json");
        return File.Exists(path)
            && ManagedConnectPolicy.TryReadState(File.ReadAllText(path), out var state)
            && state!.LeaseExpiresAt > DateTimeOffset.UtcNow;
    }
}
