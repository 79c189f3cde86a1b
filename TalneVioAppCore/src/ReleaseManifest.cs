/*
 * Describes a JSON release manifest record: schema version, sequence number, UTC publication time
 * and components keyed by name.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TalneVio.App.Core;

public sealed record ReleaseManifest(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("sequence")] long Sequence,
    [property: JsonPropertyName("publishedAtUtc")] DateTimeOffset PublishedAtUtc,
    [property: JsonPropertyName("components")] Dictionary<string, ReleaseComponent> Components);
