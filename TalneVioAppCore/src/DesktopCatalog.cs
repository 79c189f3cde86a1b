/*
 * Declares the desktop actions the app can offer and the set of directories where it keeps its
 * files.
 */
namespace TalneVio.App.Core;

public enum DesktopAction { MinecraftEducation, MinecraftCodeBuilder, OptimizeMinecraft, RepairMinecraft, ScratchCg, ScratchJrCg, RobloxStudio, StarterProject, VisualStudioCode, NetworkDrive, RemoteAccess, ConnectVirtualMachine, StudentPanel, TechnicalSupport, AiPortal, MCreator, AppInventor }
/// <summary>
/// Implementations supply a root plus separate directories for state, components, downloads and
/// backups.
/// </summary>
public interface IApplicationPaths { string RootDirectory { get; } string StateDirectory { get; } string ComponentsDirectory { get; } string DownloadsDirectory { get; } string BackupsDirectory { get; } }
