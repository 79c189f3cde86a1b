/*
 * Downloads a release artifact over HTTP into a uniquely named temporary file and checks it
 * against the transport entry's size and SHA-256. It then either Brotli-decompresses it or renames
 * it unchanged into a payload file, which is checked against the payload entry. A caller-supplied
 * validator runs on the payload before it replaces the destination. The finally block deletes both
 * temporary files whether the run succeeds or throws, and progress reports are throttled to about
 * ten a second.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Buffers;
using System.IO.Compression;

namespace TalneVio.App.Core;

public sealed class ArtifactDownloader
{
    /// <summary>
    /// Stopwatch ticks per second divided by ten is a tenth of a second; Math.Max keeps it at least
    /// one tick if Frequency were below 10.
    /// </summary>
    private static readonly long ProgressReportInterval = Math.Max(1L, Stopwatch.Frequency / 10L);
    private readonly HttpClient _httpClient;

    public ArtifactDownloader(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task DownloadAsync(CatalogComponent component, string destination, IProgress<DownloadProgress>? progress, Func<string, CancellationToken, Task> validatePayload, Func<ArtifactTransferStage, CancellationToken, Task>? reportStage, CancellationToken cancellationToken)
    {
        // GetDirectoryName returns null for a root path, so such a destination is rejected before
        // any network work starts.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)
            ?? throw new ArgumentException("Destination requires a directory.", nameof(destination)));
        // Partial files with the suffix-free names are removed so none are left beside the
        // destination; this run never writes to them.
        var legacyTransportPartial = destination + ".transport.partial";
        var legacyPayloadPartial = destination + ".payload.partial";
        DeletePartial(legacyTransportPartial);
        DeletePartial(legacyPayloadPartial);
        // The "N" format gives 32 hex digits with no dashes, so two downloads to one destination
        // get different partial names, and the CreateNew writers never overwrite another run's
        // file.
        var uniqueSuffix = $".{Guid.NewGuid():N}";
        var transportPartial = destination + uniqueSuffix + ".transport.partial";
        var payloadPartial = destination + uniqueSuffix + ".payload.partial";
        try
        {
            await DownloadTransportAsync(component.Transport, transportPartial, progress, cancellationToken)
                .ConfigureAwait(false);
            // Compression is compared ordinally and case-sensitively, so a value like "Brotli" or
            // "gzip" reaches the unsupported branch.
            if (component.Transport.Compression == "brotli")
            {
                if (reportStage is not null)
                    await reportStage(ArtifactTransferStage.Decompressing, cancellationToken).ConfigureAwait(false);
                await DecompressBrotliAsync(transportPartial, payloadPartial, component.Payload, cancellationToken)
                    .ConfigureAwait(false);
            }
            else if (component.Transport.Compression == "identity")
            {
                // With no compression the transport bytes are the payload, so a rename replaces
                // copying, but the payload entry's own size and hash are still checked.
                File.Move(transportPartial, payloadPartial, true);
                await VerifyPayloadFileAsync(payloadPartial, component.Payload, cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                throw new CatalogException(
                    "ARTIFACT_COMPRESSION_UNSUPPORTED",
                    "Format kompresji artefaktu nie jest obsługiwany.");
            }

            if (reportStage is not null)
                await reportStage(ArtifactTransferStage.Verifying, cancellationToken).ConfigureAwait(false);
            // An exception from the validator propagates before the move below, so the destination
            // keeps its previous contents.
            await validatePayload(payloadPartial, cancellationToken).ConfigureAwait(false);
            File.Move(payloadPartial, destination, true);
        }
        finally
        {
            // After a successful move the payload partial no longer exists, and after the identity
            // rename the transport partial doesn't either; DeletePartial checks existence, so
            // these calls are then no-ops.
            DeletePartial(transportPartial);
            DeletePartial(payloadPartial);
        }
    }

    private async Task DownloadTransportAsync(ReleaseTransport transport, string partial,
        IProgress<DownloadProgress>? progress, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk instead
        // of buffered in memory.
        using var response = await _httpClient.GetAsync(
            transport.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // Size and hash are checked against the exact transport bytes, so any response declaring a
        // content encoding is refused rather than interpreted.
        if (response.Content.Headers.ContentEncoding.Count > 0)
            throw new CatalogException(
                "ARTIFACT_HTTP_ENCODING_INVALID",
                "Serwer zmienił kodowanie transportu artefaktu.");
        var contentLength = response.Content.Headers.ContentLength;
        // Content-Length is optional; only a present value must equal the catalog size, and a
        // missing one is still enforced by the loop.
        if (contentLength is { } expectedLength && expectedLength != transport.Size)
            throw new CatalogException(
                "ARTIFACT_TRANSPORT_SIZE_HEADER_INVALID",
                "Serwer podał nieoczekiwany rozmiar transportu.");

        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var output = new FileStream(
            partial,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 65536,
            FileOptions.WriteThrough | FileOptions.Asynchronous);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
        var received = 0L;
        var nextProgressReport = 0L;
        try
        {
            while (true)
            {
                var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                    .ConfigureAwait(false);
                if (read == 0) break;
                received += read;
                // The check runs before hashing and writing, so the file never exceeds the
                // declared size: with Size 100 and reads of 64 then 40, received reaches 104 and
                // the second chunk is discarded.
                if (received > transport.Size)
                    throw new CatalogException(
                        "ARTIFACT_TRANSPORT_TOO_LARGE",
                        "Pobrany transport przekracza zadeklarowany rozmiar.");
                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                var now = Stopwatch.GetTimestamp();
                // Reports are skipped until the interval has elapsed, except the chunk that brings
                // received exactly to Size, so the final total is always reported.
                if (now < nextProgressReport && received != transport.Size)
                    continue;
                progress?.Report(new DownloadProgress(received, contentLength));
                nextProgressReport = now + ProgressReportInterval;
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
        // The file is flushed and closed here so the handle is released before DownloadAsync
        // renames or reopens the file.
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        await output.DisposeAsync().ConfigureAwait(false);
        // A body that ends early reads zero before reaching Size and fails here.
        if (received != transport.Size) throw new CatalogException(
            "ARTIFACT_TRANSPORT_SIZE_INVALID",
            "Pobrany transport ma nieoczekiwany rozmiar.");
        // The computed hash is lowercase hex compared ordinally, so the catalog value must also be
        // lowercase hex to match.
        var sha256 = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        if (!sha256.Equals(transport.Sha256, StringComparison.Ordinal)) throw new CatalogException(
            "ARTIFACT_TRANSPORT_HASH_INVALID",
            "Suma kontrolna transportu jest nieprawidłowa.");
    }

    /// <summary>
    /// Streams the transport through a BrotliStream into the payload file, enforcing the declared
    /// payload size while writing and comparing the SHA-256 afterwards; decoder errors are rethrown
    /// as a catalog error.
    /// </summary>
    private static async Task DecompressBrotliAsync(
        string transportPath,
        string payloadPath,
        ReleasePayload payload,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var transport = new FileStream(
                transportPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 65536,
                FileOptions.Asynchronous);
            // BrotliStream is created without leaveOpen, so disposing it also closes the transport
            // file.
            await using var brotli = new BrotliStream(transport, CompressionMode.Decompress);
            await using var output = new FileStream(
                payloadPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 65536,
                FileOptions.WriteThrough | FileOptions.Asynchronous);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
            var written = 0L;
            try
            {
                while (true)
                {
                    var read = await brotli.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                        .ConfigureAwait(false);
                    if (read == 0) break;
                    written += read;
                    // This caps decompressed output at the declared size, so a small transport
                    // that inflates far beyond it stops at the first chunk that crosses the limit.
                    if (written > payload.Size)
                        throw new CatalogException(
                            "ARTIFACT_PAYLOAD_TOO_LARGE",
                            "Rozpakowany plik przekracza zadeklarowany rozmiar.");
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
            await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            if (written != payload.Size)
                throw new CatalogException(
                    "ARTIFACT_PAYLOAD_SIZE_INVALID",
                    "Rozpakowany plik ma nieoczekiwany rozmiar.");
            var sha256 = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            if (!sha256.Equals(payload.Sha256, StringComparison.Ordinal))
                throw new CatalogException(
                    "ARTIFACT_PAYLOAD_HASH_INVALID",
                    "Suma kontrolna rozpakowanego pliku jest nieprawidłowa.");
        }
        catch (Exception error) when (error is InvalidDataException or InvalidOperationException)
        {
            // The filter only matches decoder exceptions, so the CatalogException from the size
            // and hash checks passes through unchanged.
            throw new CatalogException(
                "ARTIFACT_DECOMPRESSION_INVALID",
                "Nie udało się rozpakować artefaktu.");
        }
    }

    private static async Task VerifyPayloadFileAsync(
        string path,
        ReleasePayload payload,
        CancellationToken cancellationToken)
    {
        var info = new FileInfo(path);
        // Length is compared first so a wrong-size file fails without being read and hashed.
        if (info.Length != payload.Size)
            throw new CatalogException(
                "ARTIFACT_PAYLOAD_SIZE_INVALID",
                "Plik wynikowy ma nieoczekiwany rozmiar.");
        await using var stream = File.OpenRead(path);
        var sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false))
            .ToLowerInvariant();
        if (!sha256.Equals(payload.Sha256, StringComparison.Ordinal))
            throw new CatalogException(
                "ARTIFACT_PAYLOAD_HASH_INVALID",
                "Suma kontrolna pliku wynikowego jest nieprawidłowa.");
    }

    private static void DeletePartial(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
