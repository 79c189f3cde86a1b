/*
 * Two enums listing the launch modes and launch actions for a code builder.
 */
namespace TalneVio.App.Core;

public enum MinecraftCodeBuilderLaunchMode
{
    Login,
    LoginAndStarter
}

public enum MinecraftCodeBuilderLaunchAction
{
    OpenAnonymous,
    MintAuthenticated,
}
