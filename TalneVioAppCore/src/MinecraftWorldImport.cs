/*
 * Downloads a lesson's Minecraft world archive into a cache directory, checks it, and watches for
 * a newly imported world folder. DownloadAsync streams the response into a temporary file under a
 * size cap and runs ValidateArchive on it. If the checks pass, it renames the file to the .mcworld
 * name; any failure deletes the temporary file. Both names match CacheNamePattern, so
 * CleanupExpired, which runs at construction and before each download, removes cache files last
 * written over 24 hours ago. MinecraftWorldImportMonitor compares directory snapshots to find a
 * new folder containing level.dat. RecoverableVenvStub accepts only directory trees made of a
 * fixed set of empty folders.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;

namespace TalneVio.App.Core;

/// <summary>
/// Carries a short code string, which also serves as the message, so callers can branch on Code.
/// </summary>
public sealed class MinecraftWorldStarterException : Exception
{
    public MinecraftWorldStarterException(string code)
        : base(code)
    {
        Code = code;
    }

    public string Code { get; }
}

public sealed partial class MinecraftWorldStarterClient
{
    /// <summary>
    /// The three limits are 256 MiB downloaded, 20,000 zip entries, and 1 GiB of summed declared
    /// uncompressed entry sizes.
    /// </summary>
    public const long MaxArchiveBytes = 256L * 1_048_576L;
    public const int MaxEntries = 20_000;
    public const long MaxExpandedBytes = 1024L * 1_048_576L;
    private readonly HttpClient _http;
    private readonly Uri _baseUri;
    private readonly string _cacheDirectory;
    private readonly Func<DateTimeOffset> _clock;

    public MinecraftWorldStarterClient(
        HttpClient http, Uri backendBaseUri, string cacheDirectory,
        Func<DateTimeOffset>? clock = null)
    {
        CandidateBackendAddress.Validate(
            backendBaseUri, "MCWORLD_BACKEND_ORIGIN_INVALID");
        // A relative cache path is rejected so that the stored directory does not depend on the
        // current working directory.
        if (string.IsNullOrWhiteSpace(cacheDirectory) ||
            !Path.IsPathFullyQualified(cacheDirectory))
        {
            throw new ArgumentException("MCWORLD_CACHE_INVALID", nameof(cacheDirectory));
        }
        _http = http;
        _baseUri = backendBaseUri;
        _cacheDirectory = Path.GetFullPath(cacheDirectory);
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        Directory.CreateDirectory(_cacheDirectory);
        CleanupExpired();
    }

    public async Task<string> DownloadAsync(
        string sessionToken, long lessonId, CancellationToken cancellationToken)
    {
        // The token must be exactly 43 characters from letters, digits, underscore and hyphen.
        // Malformed tokens and non-positive lesson ids are reported as SESSION_EXPIRED without
        // making a request.
        if (!SessionTokenPattern().IsMatch(sessionToken) || lessonId <= 0)
        {
            throw new MinecraftWorldStarterException("SESSION_EXPIRED");
        }
        CleanupExpired();
        using var request = new HttpRequestMessage(
            HttpMethod.Get, new Uri(_baseUri, $"minecraft-world?lessonId={lessonId}"));
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer", sessionToken);
        using var response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // Statuses are mapped in order: 401, then 404, then 422, then any other non-success status
        // to MCWORLD_UNAVAILABLE.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new MinecraftWorldStarterException("SESSION_EXPIRED");
        }
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new MinecraftWorldStarterException("STARTER_UNAVAILABLE");
        }
        if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
        {
            throw new MinecraftWorldStarterException("STARTER_UNSUPPORTED");
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new MinecraftWorldStarterException("MCWORLD_UNAVAILABLE");
        }
        // This check runs only when a Content-Length header is present. The byte count in the read
        // loop covers responses without one.
        if (response.Content.Headers.ContentLength is > MaxArchiveBytes)
        {
            throw new MinecraftWorldStarterException("STARTER_UNSUPPORTED");
        }
        // Both names share one random 32-hex-digit id, so the temporary and final files match
        // CacheNamePattern and stale ones can be removed by cleanup.
        var generated = Guid.NewGuid().ToString("N");
        var temporary = Path.Combine(_cacheDirectory, "world-" + generated + ".download");
        var destination = Path.Combine(_cacheDirectory, "world-" + generated + ".mcworld");
        try
        {
            // FileMode.CreateNew makes the open fail rather than overwrite an existing file of the
            // same name.
            await using (var output = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 81920, FileOptions.Asynchronous | FileOptions.WriteThrough))
            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
            {
                var buffer = new byte[81920];
                long total = 0;
                while (true)
                {
                    var read = await input.ReadAsync(buffer.AsMemory(), cancellationToken);
                    if (read == 0) break;
                    total += read;
                    // The total is checked before each write, so the temporary file never holds
                    // more than MaxArchiveBytes.
                    if (total > MaxArchiveBytes)
                    {
                        throw new MinecraftWorldStarterException("STARTER_UNSUPPORTED");
                    }
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
                await output.FlushAsync(cancellationToken);
            }
            // Validation runs after the streams are disposed, so the file is complete and closed
            // when ZipFile opens it.
            ValidateArchive(temporary);
            File.Move(temporary, destination);
            return destination;
        }
        finally
        {
            // After a successful move the temporary path no longer exists, so only failed or
            // cancelled downloads have a file deleted here.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// ZipFile.OpenRead reports a malformed archive as InvalidDataException, so corrupt zips and
    /// failed limit checks both surface as STARTER_UNSUPPORTED.
    /// </summary>
    private static void ValidateArchive(string path)
    {
        var info = new FileInfo(path);
        try
        {
            if (!IsArchiveFileAllowed(info.Length, info.Attributes))
            {
                throw new InvalidDataException();
            }
            using var archive = ZipFile.OpenRead(path);
            if (!IsEntryCountAllowed(archive.Entries.Count))
            {
                throw new InvalidDataException();
            }
            long expanded = 0;
            foreach (var entry in archive.Entries)
            {
                // Entry sizes are summed as each entry is checked. For example, 1000 MiB already
                // counted plus a 30 MiB entry gives 1030 MiB, which exceeds the 1 GiB cap and
                // rejects the archive.
                if (!SafeEntryName(entry.FullName) ||
                    !TryAccumulateExpandedBytes(expanded, entry.Length, out expanded))
                {
                    throw new InvalidDataException();
                }
            }
        }
        catch (InvalidDataException)
        {
            throw new MinecraftWorldStarterException("STARTER_UNSUPPORTED");
        }
    }

    internal static bool IsArchiveFileAllowed(long length, FileAttributes attributes) =>
        length is > 0 and <= MaxArchiveBytes &&
        (attributes & FileAttributes.ReparsePoint) == 0;
    internal static bool IsEntryCountAllowed(int count) => count is > 0 and <= MaxEntries;

    /// <summary>
    /// Returns false for negative inputs, for a sum that overflows a long, or for a sum above
    /// MaxExpandedBytes. On false, total is set to 0 except when the sum is merely over the cap, in
    /// which case it holds that sum.
    /// </summary>
    internal static bool TryAccumulateExpandedBytes(
        long current, long next, out long total)
    {
        total = 0;
        if (current < 0 || next < 0) return false;
        try { total = checked(current + next); }
        catch (OverflowException) { return false; }
        return total <= MaxExpandedBytes;
    }

    /// <summary>
    /// Entry names must be relative, slash-separated, and free of backslashes, colons and NUL
    /// characters.
    /// </summary>
    private static bool SafeEntryName(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Contains('\\') || value.Contains(':') ||
            value.StartsWith('/') || value.Contains('\0')) return false;
        var parts = value.Split('/');
        var last = parts.Length - 1;
        for (var i = 0; i < parts.Length; i++)
        {
            // An empty segment is allowed only at the end, so a directory entry like "db/" passes
            // while "a//b" and any "." or ".." segment fail.
            if (parts[i] is "." or ".." || (parts[i].Length == 0 && i != last)) return false;
        }
        return true;
    }

    /// <summary>
    /// Cleanup skips files that do not match the cache name pattern and files that are reparse
    /// points. IO and access errors during deletion are ignored, so a locked file stays for a later
    /// pass.
    /// </summary>
    private void CleanupExpired()
    {
        var cutoff = _clock().UtcDateTime.AddHours(-24);
        foreach (var filePath in Directory.EnumerateFiles(_cacheDirectory, "world-*"))
        {
            var info = new FileInfo(filePath);
            if (!CacheNamePattern().IsMatch(info.Name) ||
                (info.Attributes & FileAttributes.ReparsePoint) != 0 ||
                info.LastWriteTimeUtc >= cutoff) continue;
            try { info.Delete(); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    [GeneratedRegex("^world-[0-9a-f]{32}\\.(?:mcworld|download)$", RegexOptions.CultureInvariant)]
    private static partial Regex CacheNamePattern();
    [GeneratedRegex("^[A-Za-z0-9_-]{43}$", RegexOptions.CultureInvariant)]
    private static partial Regex SessionTokenPattern();
}

public static class MinecraftWorldImportMonitor
{
    public static IReadOnlySet<string> Snapshot(IEnumerable<string> roots)
    {
        // Full paths are compared case-insensitively, and roots that do not exist add nothing.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(root)) continue;
            foreach (var directory in Directory.EnumerateDirectories(root))
            {
                names.Add(Path.GetFullPath(directory));
            }
        }
        return names;
    }

    /// <summary>
    /// Polls until a subdirectory that was absent from the before snapshot holds a level.dat file,
    /// and returns the first one found. It returns null once the wall-clock deadline passes.
    /// Cancellation throws from the token check or from the delay.
    /// </summary>
    public static async Task<string?> WaitForNewWorldAsync(
        IEnumerable<string> roots, IReadOnlySet<string> before,
        TimeSpan timeout, CancellationToken cancellationToken,
        TimeSpan? pollInterval = null)
    {
        var deadline = DateTimeOffset.UtcNow + timeout;
        var delay = pollInterval ?? TimeSpan.FromSeconds(1);
        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var path in Snapshot(roots))
            {
                if (!before.Contains(path) &&
                    File.Exists(Path.Combine(path, "level.dat")))
                {
                    return path;
                }
            }
            await Task.Delay(delay, cancellationToken);
        }
        return null;
    }
}

/// <summary>
/// IsSafeToRemove returns true only when the root is a real directory whose tree contains nothing
/// but the listed folders. Any of those folders may be missing, but no files or reparse points may
/// appear anywhere in the tree.
/// </summary>
public static class RecoverableVenvStub
{
    private static readonly HashSet<string> EmptyPythonLayout = new(StringComparer.OrdinalIgnoreCase)
    {
        "Include", "Include/site", "Lib", "Lib/site-packages", "Scripts",
    };

    public static bool IsSafeToRemove(string root)
    {
        try
        {
            if (!Directory.Exists(root) || File.GetAttributes(root).HasFlag(FileAttributes.ReparsePoint)) return false;
            var directories = new Stack<string>();
            directories.Push(root);
            while (directories.Count > 0)
            {
                var directory = directories.Pop();
                foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
                {
                    var attributes = File.GetAttributes(entry);
                    // Relative paths are normalised to forward slashes before lookup, so
                    // "Lib\site-packages" matches "Lib/site-packages"; a Scripts folder holding
                    // any file fails.
                    if (!attributes.HasFlag(FileAttributes.Directory) ||
                        attributes.HasFlag(FileAttributes.ReparsePoint) ||
                        !EmptyPythonLayout.Contains(Path.GetRelativePath(root, entry).Replace('\\', '/')))
                    {
                        return false;
                    }
                    directories.Push(entry);
                }
            }
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }
}
