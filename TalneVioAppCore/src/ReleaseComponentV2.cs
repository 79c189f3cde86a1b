using System.Text.Json.Serialization;

namespace TalneVio.App.Core;

/// <summary>
/// Schema-3 component payload — distinct from v2
/// <see cref="ReleaseComponent"/> which uses a flat <c>url</c>/<c>sha256</c> shape:
/// transport metadata (<c>url</c>/<c>size</c>/<c>sha256</c>/<c>compression</c>) is now
/// nested under <c>transport</c>, and the unpacked-payload data lives under
/// <c>payload</c>.
///
/// <para>
/// Used for the product payload AND for the <c>externalInstallers</c> dictionary.
/// </para>
/// </summary>
public sealed record ReleaseComponentV2(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("transport")] ReleaseTransport Transport,
    [property: JsonPropertyName("payload")] ReleasePayload Payload,
    [property: JsonPropertyName("minimumLauncherVersion")] string MinimumLauncherVersion,
    [property: JsonPropertyName("revoked")] bool Revoked
);

/// <summary>
/// Transport-side descriptor for the wire bytes (the bytes actually downloaded):
/// address, size, digest and compression kind.
/// </summary>
public sealed record ReleaseTransport(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("compression")] string Compression
);
