using System.Text.Json.Serialization;

namespace TalneVio.App.Core;

/// <summary>
/// JSON schema v2 для manifests. Имена полей в camelCase задаются через JsonPropertyName.
///
/// Включает поля: sequence (monotonic anti-rollback), publishedAtUtc
/// (timing analytics), components (отдельные секции для product + external installers — каждая
/// независимая по version / compat-gate / revocation).
/// </summary>
public sealed record ReleaseManifestV2(
    [property: JsonPropertyName("schemaVersion")]
    int SchemaVersion,
    [property: JsonPropertyName("sequence")]
    long Sequence,
    [property: JsonPropertyName("publishedAtUtc")]
    DateTimeOffset PublishedAtUtc,
    [property: JsonPropertyName("components")]
    Dictionary<string, ReleaseComponentV2> Components
);

/// <summary>
/// Компонент с плоской формой url / sha256. Каждый независимый по version / compat-gate / revocation.
/// </summary>
public sealed record ReleaseComponent(
    [property: JsonPropertyName("version")]
    string Version,
    [property: JsonPropertyName("url")]
    string Url,
    [property: JsonPropertyName("size")]
    long Size,
    [property: JsonPropertyName("sha256")]
    string Sha256,
    [property: JsonPropertyName("authenticodePublisher")]
    string AuthenticodePublisher,
    [property: JsonPropertyName("minimumLauncherVersion")]
    string MinimumLauncherVersion,
    [property: JsonPropertyName("revoked")]
    bool Revoked
);
