/*
 * Immutable records that pair a portable artifact's path, version and SHA-256 hash with its launch
 * outcome.
 */
namespace TalneVio.App;

internal sealed record AnyDeskPortableArtifact(string Path, string Version, string Sha256);
internal sealed record AnyDeskPortableLaunchResult(AnyDeskPortableLaunchKind Kind, AnyDeskPortableArtifact Artifact);

internal enum AnyDeskPortableLaunchKind
{
    Launched
}
