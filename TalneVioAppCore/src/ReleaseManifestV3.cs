using System.Text.Json.Serialization;

namespace TalneVio.App.Core;

/// <summary>
/// Product manifest (schemaVersion=3). Carries the product payload and the external installers
/// as separate <see cref="ReleaseComponentV2"/> entries. The product payload uses a
/// transport.url + payload.sha256 wire format (no top-level <c>url</c> / <c>sha256</c>);
/// see <see cref="ReleaseComponentV2"/>.
/// </summary>
public sealed record ReleaseManifestV3(
    [property: JsonPropertyName("schemaVersion")]
    int SchemaVersion,
    [property: JsonPropertyName("sequence")]
    long Sequence,
    [property: JsonPropertyName("publishedAtUtc")]
    DateTimeOffset PublishedAtUtc,
    [property: JsonPropertyName("product")]
    ReleaseComponentV2 Product,
    [property: JsonPropertyName("externalInstallers")]
    Dictionary<string, ReleaseComponentV2> ExternalInstallers
);
