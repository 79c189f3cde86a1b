namespace TalneVio.App.Core;

/// <summary>
/// Ambiguous and DetectionFailed are separate from NotInstalled, so an unclear check is never
/// treated as absent.
/// </summary>
public enum MinecraftDesktopDetectionStatus
{
    NotInstalled,
    Installed,
    CorruptRegistration,
    Ambiguous,
    DetectionFailed
}
