using TalneVio.App.Core;

namespace TalneVio.App;

internal static class AppConfiguration
{
#if DEVELOPMENT_CHANNEL
    public static readonly bool DevelopmentChannel = true;
#else
    public static readonly bool DevelopmentChannel = false;
#endif

    private static readonly WindowsApplicationPaths Paths = new(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        DevelopmentChannel);

    public static Version CurrentVersion { get; } = typeof(AppConfiguration).Assembly.GetName().Version!;

    public static string RootDirectory => Paths.RootDirectory;
    public static string StateDirectory => Paths.StateDirectory;
    public static string ComponentsDirectory => Paths.ComponentsDirectory;
}
