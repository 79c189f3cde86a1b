/*
 * Helpers shared by the test classes: a self-deleting temporary directory, an HTTP handler that
 * records requests and answers from a callback, a manually stepped TimeProvider, a list that
 * collects progress reports, and byte helpers for hashing and building Brotli or zip payloads.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace TalneVio.App.Core.Tests;

internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance creates a new uniquely named directory when it is constructed.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("talnevio-").FullName;

    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public string Write(string relative, string contents)
    {
        var path = Combine(relative);
        // The parent folders are created first so that nested relative paths such as
        // "source/bin/code.exe" can be written.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllText(path, contents);
        return path;
    }

    /// <summary>
    /// The recursive delete removes everything the test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, true);
}

internal sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read as a string when the request is sent, so tests can inspect it later.
        Requests.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
        return respond(request);
    }
}

internal sealed class ManualTime(DateTimeOffset start) : TimeProvider
{
    private DateTimeOffset _now = start;
    public void Advance(TimeSpan by) => _now += by;
    public override DateTimeOffset GetUtcNow() => _now;
    /// <summary>
    /// Timestamps are UtcTicks at a frequency of ticks per second, so elapsed time measured through
    /// GetTimestamp follows Advance exactly.
    /// </summary>
    public override long TimestampFrequency => TimeSpan.TicksPerSecond;
    public override long GetTimestamp() => _now.UtcTicks;
}

internal sealed class Collected<T> : List<T>, IProgress<T>
{
    /// <summary>
    /// Each report is added synchronously, so the values are in the list as soon as Report returns.
    /// </summary>
    public void Report(T value) => Add(value);
}

internal static class Bytes
{
    public static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public static byte[] Brotli(byte[] data)
    {
        using var output = new MemoryStream();
        // The inner using closes the Brotli stream before ToArray, which flushes all compressed
        // bytes into the output.
        using (var brotli = new BrotliStream(output, CompressionLevel.Optimal)) brotli.Write(data);
        return output.ToArray();
    }

    public static byte[] Zip(params string[] entries)
    {
        using var output = new MemoryStream();
        // The archive is disposed before ToArray so that the zip is fully written. Each entry's
        // content is the text "data".
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
            foreach (var entry in entries)
            {
                using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
                writer.Write("data");
            }
        return output.ToArray();
    }

    /// <summary>
    /// A no-op callback matching a (value, token) signature.
    /// </summary>
    public static Task Done<T>(T _, CancellationToken __) => Task.CompletedTask;
}
