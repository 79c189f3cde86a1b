/*
 * Records that System.Text.Json maps to and from a bundle manifest: a suite version plus
 * components keyed by string, each with version, file names, and transport and payload size and
 * SHA-256 entries.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TalneVio.App.Core;

/// <summary>
/// The property: target puts JsonPropertyName on the generated properties, which the serializer
/// reads, so JSON keys stay camelCase while C# names stay PascalCase.
/// </summary>
public sealed record BundleManifest(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("suiteVersion")] string SuiteVersion,
    [property: JsonPropertyName("components")] Dictionary<string, BundleComponent> Components);

public sealed record BundleComponent(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("sourceRevision")] string SourceRevision,
    [property: JsonPropertyName("fileName")] string FileName,
    [property: JsonPropertyName("resourceName")] string ResourceName,
    [property: JsonPropertyName("transport")] BundleTransport Transport,
    [property: JsonPropertyName("payload")] BundlePayload Payload);

public sealed record BundleTransport(
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("compression")] string Compression);

/// <summary>
/// AuthenticodePublisher is held as a plain string; these records perform no checks.
/// </summary>
public sealed record BundlePayload(
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("authenticodePublisher")] string AuthenticodePublisher);
