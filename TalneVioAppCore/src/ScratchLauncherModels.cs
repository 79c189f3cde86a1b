/*
 * Three enums giving the launch mode, launch action and target application for Scratch launches.
 */
namespace TalneVio.App.Core;

public enum ScratchLaunchMode
{
    Login,
    Starter,
    LoginAndStarter
}

public enum ScratchLaunchAction
{
    OpenAnonymous,
    MintAuthenticated,
    BlockOffline
}

public enum ScratchLaunchTarget
{
    Scratch,
    ScratchJr
}
