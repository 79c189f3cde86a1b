/*
 * Immutable record of an asset's URL, size and SHA-256 string.
 */
namespace TalneVio.App.Core;

public sealed record MCreatorAsset(string Url, long Size, string Sha256);
