/*
 * Records that give the JSON shapes for a managed connection exchange: enrolling a node,
 * bootstrapping an assignment, polling its status, fetching login credentials, releasing the
 * assignment and acknowledging cleanup of a network. Each property carries a snake_case
 * JsonPropertyName, so the C# names can differ from the wire names. The last record holds the
 * bootstrap values and has no JSON attributes.
 */
using System;
using System.Text.Json.Serialization;

namespace TalneVio.App.Core;

public sealed record ManagedConnectEnrollRequest(
    [property: JsonPropertyName("node_id")] string NodeId);

public sealed record ManagedConnectEnrollResponse(
    [property: JsonPropertyName("device_token")] string DeviceToken,
    [property: JsonPropertyName("assignment_id")] string AssignmentId,
    [property: JsonPropertyName("guest_ip")] string GuestIp,
    [property: JsonPropertyName("lease_expires_at")] DateTimeOffset LeaseExpiresAt);

public sealed record ManagedConnectBootstrapResponse(
    [property: JsonPropertyName("bootstrap_token")] string BootstrapToken,
    [property: JsonPropertyName("assignment_id")] string AssignmentId,
    [property: JsonPropertyName("network_id")] string NetworkId,
    [property: JsonPropertyName("assigned_prefix")] string AssignedPrefix,
    [property: JsonPropertyName("vm_ip")] string VmIp,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);

/// <summary>
/// Only status and assignment_id have no default. The other parameters default to null, so a reply
/// that leaves those fields out still deserializes.
/// </summary>
public sealed record ManagedConnectStatusResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("assignment_id")] string AssignmentId,
    [property: JsonPropertyName("lease_expires_at")] DateTimeOffset? LeaseExpiresAt = null,
    [property: JsonPropertyName("network_id")] string NetworkId = null,
    [property: JsonPropertyName("assigned_prefix")] string AssignedPrefix = null,
    [property: JsonPropertyName("vm_ip")] string VmIp = null,
    [property: JsonPropertyName("guest_ip")] string GuestIp = null);

/// <summary>
/// The wire names keep a prefix that the property names drop, so renaming Login or Password does
/// not change the JSON.
/// </summary>
public sealed record ManagedConnectCredentials(
    [property: JsonPropertyName("parsec_login")] string Login,
    [property: JsonPropertyName("parsec_password")] string Password);

public sealed record ManagedConnectReleaseResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("assignment_id")] string AssignmentId,
    [property: JsonPropertyName("status")] string Status);

public sealed record ManagedConnectCleanupAckRequest(
    [property: JsonPropertyName("network_id")] string NetworkId,
    [property: JsonPropertyName("result")] string Result);

/// <summary>
/// Carries the same six values as ManagedConnectBootstrapResponse. With no JsonPropertyName
/// attributes, its JSON uses the property names as written unless the serializer options set a
/// naming policy.
/// </summary>
public sealed record ManagedConnectPendingState(
    string BootstrapToken,
    string AssignmentId,
    string NetworkId,
    string AssignedPrefix,
    string VmIp,
    DateTimeOffset ExpiresAt);
