/*
 * Defines the JSON shape of an uploaded telemetry batch: one batch record holds the schema
 * version, installation id, send time and a list of event records. The System.Text.Json attributes
 * fix each property's camelCase name on the wire, so renaming a C# member leaves the JSON
 * unchanged. Properties marked WhenWritingNull are left out of the output when null, not written
 * as null.
 */
using System.Text.Json.Serialization;

namespace TalneVio.App.Core;

/// <summary>
/// The seven trailing optional parameters default to null, so callers outside an update flow can
/// omit them, and they then vanish from the JSON. DurationMs is nullable but has no ignore
/// attribute, so an unset value is written as "durationMs": null. WindowsVersion is left out
/// whenever it holds null.
/// </summary>
public sealed record TelemetryEventV2(
    [property: JsonPropertyName("eventId")]
    Guid EventId,
    [property: JsonPropertyName("occurredAtUtc")]
    DateTimeOffset OccurredAtUtc,
    [property: JsonPropertyName("sessionId")]
    Guid SessionId,
    [property: JsonPropertyName("eventName")]
    string EventName,
    [property: JsonPropertyName("component")]
    string Component,
    [property: JsonPropertyName("launcherVersion")]
    string LauncherVersion,
    [property: JsonPropertyName("componentVersion")]
    string ComponentVersion,
    [property: JsonPropertyName("channel")]
    string Channel,
    [property: JsonPropertyName("environment")]
    string Environment,
    [property: JsonPropertyName("result")]
    string Result,
    [property: JsonPropertyName("errorCode")]
    string ErrorCode,
    [property: JsonPropertyName("stage")]
    string Stage,
    [property: JsonPropertyName("trigger")]
    string Trigger,
    [property: JsonPropertyName("durationMs")]
    long? DurationMs,
    [property: JsonPropertyName("windowsVersion")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string WindowsVersion,
    [property: JsonPropertyName("architecture")]
    string Architecture,
    [property: JsonPropertyName("platform")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Platform = null,
    [property: JsonPropertyName("osVersion")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? OsVersion = null,
    [property: JsonPropertyName("updateAttemptId")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? UpdateAttemptId = null,
    [property: JsonPropertyName("previousVersion")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? PreviousVersion = null,
    [property: JsonPropertyName("targetVersion")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? TargetVersion = null,
    [property: JsonPropertyName("healthWaitMs")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    long? HealthWaitMs = null,
    [property: JsonPropertyName("updateOutcome")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? UpdateOutcome = null);

/// <summary>
/// SchemaVersion is whatever the caller passes; nothing here ties it to the V2 event shape. Events
/// serializes as a JSON array, so an empty list becomes "events": [].
/// </summary>
public sealed record TelemetryBatchV2(
    [property: JsonPropertyName("schemaVersion")]
    int SchemaVersion,
    [property: JsonPropertyName("installationId")]
    Guid InstallationId,
    [property: JsonPropertyName("sentAtUtc")]
    DateTimeOffset SentAtUtc,
    [property: JsonPropertyName("events")]
    IReadOnlyList<TelemetryEventV2> Events);
