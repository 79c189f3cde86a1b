/*
 * Blocks on UninstallService.HandleAsync(args); if that returns false, registers this process's
 * executable path.
 */
namespace TalneVio.App;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        if (!UninstallService.HandleAsync(args).GetAwaiter().GetResult())
        {
            UninstallService.Register(Environment.ProcessPath!);
        }
    }
}
