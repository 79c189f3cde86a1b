/*
 * Names two stages of an artifact transfer, decompression and verification.
 */
namespace TalneVio.App.Core;

public enum ArtifactTransferStage
{
    Decompressing,
    Verifying
}
