/*
 * Holds the rules for launching a Roblox Studio installer and a Scratch session, and tracks how
 * long a school session granted by a server stays valid. The static policy classes map flags and
 * strings to an action value and keep no state. SchoolSessionLifetime does keep state: Apply must
 * succeed before IsExpired can report a student session as live, and Reset puts it back in the
 * unconfirmed state. ScratchLaunchClient posts a launch request with a bearer token, then checks
 * the status, content type, body size, body shape, expiry window and returned URI in turn. Any
 * failed check is thrown as a ScratchLaunchException carrying a code string.
 */
namespace TalneVio.App.Core;

public static partial class RobloxStudioVersionPolicy
{
    /// <summary>
    /// The version must be "version-" followed by exactly 16 hex digits, with letters in either
    /// case.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^version-[a-fA-F0-9]{16}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex VersionPattern();
    /// <summary>
    /// Null yields false without running the regex.
    /// </summary>
    public static bool IsValidVersion(string? version) => version is not null && VersionPattern().IsMatch(version);
    public static bool IsOfficialDownloadUri(Uri uri)
    {
        var scheme = uri.Scheme == Uri.UriSchemeHttps;
        var host = uri.Host.Equals("www.roblox.com", StringComparison.OrdinalIgnoreCase) && uri.AbsolutePath.Equals("/download/studio", StringComparison.Ordinal);
        var cdn = uri.Host.Equals("setup.rbxcdn.com", StringComparison.OrdinalIgnoreCase)
            && (uri.AbsolutePath.Equals("/RobloxStudioInstaller.exe", StringComparison.Ordinal) ||
                (uri.AbsolutePath.EndsWith("-RobloxStudioInstaller.exe", StringComparison.Ordinal) && IsValidVersion(uri.AbsolutePath[1..^"-RobloxStudioInstaller.exe".Length])));
        return scheme && uri.Port == 443 && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0 && (host || cdn);
    }
    /// <summary>
    /// The expected value must be 64 hex characters, the length of a hex SHA-256 digest, or the
    /// result is false even when both strings are equal. The comparison ignores case, so upper- and
    /// lowercase digests match.
    /// </summary>
    public static bool HashMatches(string expected, string actual) => expected is { Length: 64 } && expected.All(Uri.IsHexDigit) && actual.Equals(expected, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// With a valid published version, the installed copy is launched only if its version matches
    /// the published one; otherwise a cached copy of that version runs, or a download is made. With
    /// an invalid published version, any installed copy is launched, then a cached fallback is
    /// tried, else Unavailable.
    /// </summary>
    public static RobloxStudioAction Decide(string publishedVersion, bool installed, string installedVersion, bool cachedPublishedVersion, bool cachedFallback)
        => IsValidVersion(publishedVersion)
            ? installed && string.Equals(installedVersion, publishedVersion, StringComparison.OrdinalIgnoreCase)
                ? RobloxStudioAction.LaunchInstalled
                : cachedPublishedVersion
                    ? RobloxStudioAction.RunCached
                    : RobloxStudioAction.DownloadAndRun
            : installed
                ? RobloxStudioAction.LaunchInstalled
                : cachedFallback
                    ? RobloxStudioAction.RunCached
                    : RobloxStudioAction.Unavailable;
}

public static class SchoolComputerPolicy
{
    /// <summary>
    /// mainScript.ps1 alone is enough; otherwise startupScript.ps1 and shutdownScript.ps1 must both
    /// exist. Null arguments throw before any probe, and all existence checks go through the
    /// supplied delegate.
    /// </summary>
    public static bool HasSchoolScripts(string scriptsDirectory, Func<string, bool> fileExists)
    {
        ArgumentNullException.ThrowIfNull(scriptsDirectory);
        ArgumentNullException.ThrowIfNull(fileExists);
        return fileExists(Path.Combine(scriptsDirectory, "mainScript.ps1")) ||
               (fileExists(Path.Combine(scriptsDirectory, "startupScript.ps1")) && fileExists(Path.Combine(scriptsDirectory, "shutdownScript.ps1")));
    }
}

public sealed record SchoolSessionMetadata(DateTimeOffset ServerNow, DateTimeOffset? ExpiresAt);

public sealed class SchoolSessionLifetime
{
    private readonly TimeProvider _clock;
    private DateTimeOffset _serverNow;
    private DateTimeOffset? _expiresAt;
    /// <summary>
    /// This is a monotonic TimeProvider timestamp, so measured elapsed time does not follow changes
    /// to the wall clock.
    /// </summary>
    private long _receivedTimestamp;
    private bool _confirmed;
    /// <summary>
    /// Once set, this flag stays true until Apply or Reset clears it.
    /// </summary>
    private bool _expired;
    public SchoolSessionLifetime(TimeProvider? timeProvider = null) => _clock = timeProvider ?? TimeProvider.System;
    public bool IsExpired(string role)
    {
        // Only the "student" role can expire; every other role always gets false.
        if (role != "student") return false;
        if (!_confirmed || _expiresAt is null) return true;
        // Compares local elapsed time with the remaining time the server gave. For example,
        // ServerNow 10:00Z and ExpiresAt 10:30Z give 30 minutes, so 30 local minutes after the
        // received timestamp the session latches expired, whatever the local clock reads.
        if (_clock.GetElapsedTime(_receivedTimestamp) >= _expiresAt.Value - _serverNow) _expired = true;
        return _expired;
    }
    /// <summary>
    /// Rejects null metadata, a default ServerNow, non-zero offsets, a student without an expiry,
    /// or a trainer with one. A rejected call leaves the earlier state untouched. A passed
    /// requestStartedTimestamp must come from the same TimeProvider, because IsExpired measures
    /// against _clock.
    /// </summary>
    public bool Apply(string role, SchoolSessionMetadata? metadata, long? requestStartedTimestamp = null)
    {
        var offset = metadata?.ServerNow.Offset;
        if (metadata is null || metadata.ServerNow == default || offset != TimeSpan.Zero || metadata.ExpiresAt?.Offset is { } expiryOffset && expiryOffset != TimeSpan.Zero ||
            role == "student" && metadata.ExpiresAt is null || role == "trainer" && metadata.ExpiresAt is not null) return false;
        _serverNow = metadata.ServerNow;
        _expiresAt = metadata.ExpiresAt;
        _receivedTimestamp = requestStartedTimestamp ?? _clock.GetTimestamp();
        _confirmed = true;
        _expired = false;
        return true;
    }
    /// <summary>
    /// Until the next successful Apply, a student reads as expired.
    /// </summary>
    public void Reset()
    {
        _confirmed = false;
        _expired = false;
        _expiresAt = default;
    }
}

public sealed record ScratchLaunchDecision(
    ScratchLaunchAction Action,
    ScratchLaunchMode? Mode = null,
    long? LessonId = null);

public sealed record ScratchLaunchResult(Uri LaunchUri, DateTimeOffset ExpiresAt);

public sealed class ScratchLaunchException(string code) : Exception(code)
{
    public string Code { get; } = code;
}

public static class ScratchLaunchPolicy
{
    /// <summary>
    /// The checks run in order. With no session, an anonymous launch is chosen; with a stale
    /// profile, the launch is blocked. Starter mode needs a student or trainer, an available
    /// starter and a positive lesson id. For example, a trainer with lessonId 0 falls through to
    /// plain Login with no lesson id.
    /// </summary>
    public static ScratchLaunchDecision Decide(bool hasSession, bool profileFresh, string? role, long? lessonId, bool scratchStarterAvailable)
    {
        if (!hasSession)
        {
            return new ScratchLaunchDecision(ScratchLaunchAction.OpenAnonymous);
        }

        if (!profileFresh)
        {
            return new ScratchLaunchDecision(ScratchLaunchAction.BlockOffline);
        }

        if (role is "student" or "trainer" &&
            scratchStarterAvailable &&
            lessonId is > 0)
        {
            return new ScratchLaunchDecision(
                ScratchLaunchAction.MintAuthenticated,
                ScratchLaunchMode.LoginAndStarter,
                lessonId);
        }

        return new ScratchLaunchDecision(ScratchLaunchAction.MintAuthenticated, ScratchLaunchMode.Login);
    }
}

public sealed partial class ScratchLaunchClient
{
    /// <summary>
    /// 8 KiB cap on the launch response body.
    /// </summary>
    private const int MaxResponseBytes = 8 * 1024;
    /// <summary>
    /// Web defaults use camelCase and case-insensitive names, so "launchUrl" binds to LaunchUrl.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly Uri _expectedOrigin;
    private readonly Func<DateTimeOffset> _clock;

    public ScratchLaunchClient(
        HttpClient http,
        Uri backendBaseUri,
        Uri expectedOrigin,
        Func<DateTimeOffset>? clock = null,
        ScratchLaunchTarget target = ScratchLaunchTarget.Scratch)
    {
        _http = http;
        CandidateBackendAddress.Validate(backendBaseUri, "SCRATCH_BACKEND_ORIGIN_INVALID");
        ValidateExpectedOrigin(expectedOrigin);
        _endpoint = new Uri(
            backendBaseUri,
            target switch
            {
                ScratchLaunchTarget.Scratch => "scratch/launch",
                ScratchLaunchTarget.ScratchJr => "scratchjr/launch",
                _ => throw new ArgumentOutOfRangeException(nameof(target))
            });
        _expectedOrigin = expectedOrigin;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<ScratchLaunchResult> CreateAsync(
        string sessionToken,
        ScratchLaunchMode mode,
        long? lessonId,
        CancellationToken cancellationToken)
    {
        // The body is {"mode":"login"|"login_and_starter","lessonId":...}. A null lessonId is
        // written as null, because Web defaults do not omit nulls.
        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            Content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(new
                {
                    mode = mode switch
                    {
                        ScratchLaunchMode.Login => "login",
                        ScratchLaunchMode.LoginAndStarter => "login_and_starter",
                        _ => throw new ArgumentOutOfRangeException(nameof(mode))
                    },
                    lessonId
                }, JsonOptions),
                System.Text.Encoding.UTF8,
                "application/json")
        };
        // Taken before sending, so the elapsed time covers the whole round trip and can widen the
        // upper expiry bound.
        var requestStartedTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {sessionToken}");
        // Reading headers first lets the status and content type be checked before any body bytes
        // are read.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // Only 201 Created is accepted; other success codes also fail.
        if (response.StatusCode != System.Net.HttpStatusCode.Created)
        {
            throw new ScratchLaunchException(response.StatusCode switch
            {
                System.Net.HttpStatusCode.BadRequest => "SCRATCH_LAUNCH_REQUEST_INVALID",
                System.Net.HttpStatusCode.Forbidden => "SCRATCH_LAUNCH_FORBIDDEN",
                System.Net.HttpStatusCode.ServiceUnavailable => "SCRATCH_LAUNCH_UNAVAILABLE",
                _ => "SCRATCH_LAUNCH_FAILED"
            });
        }

        var contentType = response.Content.Headers.ContentType;
        // The media type must be application/json with charset exactly "utf-8" or "UTF-8"; a
        // missing charset is rejected.
        if (contentType is not
            {
                MediaType: "application/json",
                CharSet: "utf-8" or "UTF-8"
            })
        {
            throw new ScratchLaunchException("SCRATCH_LAUNCH_RESPONSE_INVALID");
        }

        var body = await ReadLimitedAsync(response.Content, cancellationToken);
        // A JSON null literal becomes null and throws here. Malformed JSON surfaces as a
        // JsonException instead, and missing properties bind to null, which the later checks
        // reject.
        var parsed = System.Text.Json.JsonSerializer.Deserialize<ScratchLaunchWireResponse>(body, JsonOptions)
            ?? throw new ScratchLaunchException("SCRATCH_LAUNCH_RESPONSE_INVALID");
        // The token must be exactly 43 characters from A-Z, a-z, 0-9, '_' and '-'.
        if (!SessionTokenPattern().IsMatch(sessionToken))
        {
            throw new ScratchLaunchException("SCRATCH_LAUNCH_RESPONSE_INVALID");
        }

        // Only second precision with a literal Z parses; fractional seconds or numeric offsets
        // fail.
        if (!DateTimeOffset.TryParseExact(
                parsed.ExpiresAt,
                "yyyy-MM-dd'T'HH:mm:ss'Z'",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out var expiresAt))
        {
            throw new ScratchLaunchException("SCRATCH_LAUNCH_RESPONSE_INVALID");
        }
        var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(requestStartedTimestamp);
        var wallStart = _clock().ToUniversalTime();
        // For example, a clock reading of 12:00:00 and 2 s elapsed give a limit of 12:11:02. An
        // expiry of 12:10:00 passes, while 12:00:00 or 12:12:00 throws.
        var maximumExpiresAt = wallStart.Add(elapsed).AddMinutes(11);
        if (expiresAt <= wallStart || expiresAt > maximumExpiresAt)
        {
            throw new ScratchLaunchException("SCRATCH_LAUNCH_RESPONSE_INVALID");
        }

        return new ScratchLaunchResult(
            ValidateLaunchUri(parsed.LaunchUrl, expiresAt),
            expiresAt);
    }

    /// <summary>
    /// The Content-Length check rejects early. The loop still enforces the cap when that header is
    /// absent or wrong, checking before each write, so exactly 8192 bytes pass and 8193 throw.
    /// </summary>
    private static async Task<byte[]> ReadLimitedAsync(HttpContent content, CancellationToken cancellationToken)
    {
        if (content.Headers.ContentLength is > MaxResponseBytes)
        {
            throw new ScratchLaunchException("SCRATCH_LAUNCH_RESPONSE_INVALID");
        }

        await using var stream = await content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        while (true)
        {
            var read = await stream.ReadAsync(chunk, cancellationToken);
            if (read == 0)
            {
                break;
            }

            if (buffer.Length + read > MaxResponseBytes)
            {
                throw new ScratchLaunchException("SCRATCH_LAUNCH_RESPONSE_INVALID");
            }

            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// The launch URI must be absolute https on the expected host and port, with root path, no user
    /// info, no query, at most 2048 characters, no '?' anywhere in the raw string, and the fragment
    /// "#v=1&amp;launch=" plus 43 token characters.
    /// </summary>
    private Uri ValidateLaunchUri(string? value, DateTimeOffset expiresAt)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 2048 ||
            !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !uri.IdnHost.Equals(_expectedOrigin.IdnHost, StringComparison.OrdinalIgnoreCase) ||
            uri.Port != _expectedOrigin.Port ||
            uri.UserInfo.Length != 0 ||
            uri.AbsolutePath != "/" ||
            uri.Query.Length != 0 ||
            value.Contains('?', StringComparison.Ordinal) ||
            !LaunchFragmentPattern().IsMatch(uri.Fragment))
        {
            throw new ScratchLaunchException("SCRATCH_LAUNCH_RESPONSE_INVALID");
        }
        // Rechecks expiry against a new clock reading with a flat 11-minute bound and no elapsed
        // allowance.
        var wallStart = _clock().ToUniversalTime();
        if (expiresAt <= wallStart || expiresAt > wallStart.AddMinutes(11))
        {
            throw new ScratchLaunchException("SCRATCH_LAUNCH_RESPONSE_INVALID");
        }

        return uri;
    }

    private static void ValidateExpectedOrigin(Uri origin)
    {
        // The port is not checked here; ValidateLaunchUri compares it later.
        if (!origin.IsAbsoluteUri || origin.Scheme != Uri.UriSchemeHttps ||
            string.IsNullOrEmpty(origin.IdnHost) || origin.UserInfo.Length != 0 ||
            origin.AbsolutePath != "/" || origin.Query.Length != 0 || origin.Fragment.Length != 0)
        {
            throw new ArgumentException("SCRATCH_WEB_ORIGIN_INVALID", nameof(origin));
        }
    }

    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z0-9_-]{43}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex SessionTokenPattern();

    [System.Text.RegularExpressions.GeneratedRegex("^#v=1&launch=[A-Za-z0-9_-]{43}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex LaunchFragmentPattern();

    /// <summary>
    /// The JSON shape of the launch response; both fields bind through the Web naming rules.
    /// </summary>
    private sealed record ScratchLaunchWireResponse(string LaunchUrl, string ExpiresAt);
}
