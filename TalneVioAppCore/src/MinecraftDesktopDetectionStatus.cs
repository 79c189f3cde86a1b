/*
 * An enum of detection outcomes plus two immutable records: a registration entry, and a result
 * pairing a status with an executable path and source, either of which may be null.
 */
namespace TalneVio.App.Core;

public enum MinecraftDesktopDetectionStatus
{
    NotInstalled,
    Installed,
    CorruptRegistration,
    Ambiguous,
    DetectionFailed
}

public sealed record MinecraftDesktopRegistration(string? DisplayName, string? Publisher, string? InstallLocation);

public sealed record MinecraftDesktopDetectionResult(
    MinecraftDesktopDetectionStatus Status,
    string? ExecutablePath,
    string? Source);
