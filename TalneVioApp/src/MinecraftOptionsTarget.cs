/*
 * Pairs a repair kind with a display name and file path.
 */
namespace TalneVio.App;

using TalneVio.App.Core;

internal sealed record MinecraftOptionsTarget(
    MinecraftRepairKind Kind,
    string DisplayName,
    string Path);
