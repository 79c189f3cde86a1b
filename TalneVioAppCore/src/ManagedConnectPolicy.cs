/*
 * Checks the formats of the values used in a managed connection: activation codes, hex network and
 * node IDs, assignment IDs, tokens, IPv4 addresses and CIDR-style prefixes. The small format
 * checks combine into IsValid overloads for the bootstrap response, the pending state and the
 * final state, and each overload requires every one of its fields to pass. TryReadPending and
 * TryReadState deserialize JSON strictly and then run the matching IsValid, so a true result means
 * a fully checked object. DefaultRoutePreserved compares route text captured before and after a
 * change.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TalneVio.App.Core;

public sealed record ManagedConnectState(
    string AssignmentId,
    string NetworkId,
    string DeviceToken,
    DateTimeOffset LeaseExpiresAt,
    string AssignedPrefix,
    string VmIp,
    string GuestIp);

public static partial class ManagedConnectPolicy
{
    /// <summary>
    /// IsToken rejects any token longer than this. It does not truncate it.
    /// </summary>
    public const int MaximumTokenLength = 8192;
    /// <summary>
    /// Three ASCII digits, a hyphen, then three more, e.g. "123-456".
    /// </summary>
    [GeneratedRegex("^[0-9]{3}-[0-9]{3}$", RegexOptions.CultureInvariant)]
    private static partial Regex ActivationCodePattern();
    /// <summary>
    /// The first character is a letter or digit, followed by up to 127 letters, digits, dots,
    /// underscores, colons or hyphens, so 1 to 128 characters in all.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._:-]{0,127}$", RegexOptions.CultureInvariant)]
    private static partial Regex AssignmentIdPattern();
    public static bool IsActivationCode(string? value) => value is not null && ActivationCodePattern().IsMatch(value);
    /// <summary>
    /// Keeps up to six ASCII digits, treats hyphens and whitespace as separators, and puts one
    /// hyphen after the third digit. Partial input succeeds: "12 3" gives "123" and "1234" gives
    /// "123-4". A true result is therefore not always a complete code; IsActivationCode tells that.
    /// </summary>
    public static bool TryFormatActivationCode(string input, out string formatted)
    {
        formatted = string.Empty;
        if (input is null) return false;
        var digits = new List<char>(6);
        foreach (var character in input)
        {
            if (char.IsAsciiDigit(character))
            {
                // A seventh digit fails the whole input instead of being dropped.
                if (digits.Count == 6) return false;
                digits.Add(character);
            }
            else if (character != '-' && !char.IsWhiteSpace(character)) return false;
        }
        formatted = digits.Count <= 3 ? new string(digits.ToArray()) : new string([.. digits.Take(3)]) + "-" + new string([.. digits.Skip(3)]);
        return true;
    }
    /// <summary>
    /// Exactly 16 hex characters in either case; IsNodeId below needs 10.
    /// </summary>
    public static bool IsNetworkId(string? value) => value is { Length: 16 } && value.All(Uri.IsHexDigit);
    public static bool IsNodeId(string? value) => value is { Length: 10 } && value.All(Uri.IsHexDigit);
    public static bool IsAssignmentId(string? value) => value is not null && AssignmentIdPattern().IsMatch(value);
    public static bool IsToken(string? value) => !string.IsNullOrWhiteSpace(value) && value.Length <= MaximumTokenLength;
    public static bool IsIpv4(string? value) => IPAddress.TryParse(value, out var address) && address.AddressFamily == AddressFamily.InterNetwork;
    public static bool IsPrefix(string? value)
    {
        if (value is null) return false;
        try
        {
            var parts = value.Split('/', StringSplitOptions.TrimEntries);
            return parts.Length == 2 && IsIpv4(parts[0]) && int.TryParse(parts[1], out var length) && length is >= 0 and <= 32;
        }
        catch (FormatException) { return false; }
    }
    /// <summary>
    /// The response's expiry is compared with now. The pending check below only requires ExpiresAt
    /// to be set.
    /// </summary>
    public static bool IsValid(ManagedConnectBootstrapResponse? value, DateTimeOffset now) =>
        value is not null && value.ExpiresAt > now && IsToken(value.BootstrapToken) && IsAssignmentId(value.AssignmentId) &&
        IsNetworkId(value.NetworkId) && IsPrefix(value.AssignedPrefix) && IsIpv4(value.VmIp);
    public static bool IsValid(ManagedConnectPendingState? value) =>
        value is not null && IsToken(value.BootstrapToken) && IsAssignmentId(value.AssignmentId) && IsNetworkId(value.NetworkId) &&
        IsPrefix(value.AssignedPrefix) && IsIpv4(value.VmIp) && value.ExpiresAt != default;
    /// <summary>
    /// The final state needs a device token and a guest IPv4 address in place of the bootstrap
    /// token.
    /// </summary>
    public static bool IsValid(ManagedConnectState? value) =>
        value is not null && IsAssignmentId(value.AssignmentId) && IsNetworkId(value.NetworkId) && IsToken(value.DeviceToken) &&
        value.LeaseExpiresAt != default && IsPrefix(value.AssignedPrefix) && IsIpv4(value.VmIp) && IsIpv4(value.GuestIp);
    /// <summary>
    /// Disallow makes JSON with any property the record does not declare throw a JsonException,
    /// which the readers turn into false.
    /// </summary>
    private static readonly JsonSerializerOptions StrictJson = new() { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    public static bool TryReadPending(string json, out ManagedConnectPendingState? state)
    {
        state = null;
        // A literal "null" document deserializes to null, which IsValid rejects. State can be
        // non-null while the method returns false.
        try { state = JsonSerializer.Deserialize<ManagedConnectPendingState>(json, StrictJson); return IsValid(state); }
        catch (JsonException) { return false; }
    }
    public static bool TryReadState(string json, out ManagedConnectState? state)
    {
        state = null;
        try { state = JsonSerializer.Deserialize<ManagedConnectState>(json, StrictJson); return IsValid(state); }
        catch (JsonException) { return false; }
    }
    /// <summary>
    /// The text must be non-blank and match ordinally, so any difference in case or whitespace
    /// counts as a changed route.
    /// </summary>
    public static bool DefaultRoutePreserved(string before, string after) =>
        !string.IsNullOrWhiteSpace(before) && string.Equals(before, after, StringComparison.Ordinal);
}
