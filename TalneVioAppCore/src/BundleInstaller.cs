/*
 * Installs the components listed in a bundle manifest into the suite store. Components are handled
 * one at a time in ordinal id order. If a file at the target path already matches its declared
 * size and SHA-256, it is only re-checked through the caller's Authenticode callback. Otherwise
 * the embedded resource is copied to a temporary transport file and verified, then
 * Brotli-decompressed into a temporary payload file. That payload is verified against size, hash
 * and publisher before being moved into place. PrepareAsync returns the resulting SuiteState, and
 * InstallAsync also activates that state in the store.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace TalneVio.App.Core;

public sealed class BundleInstaller
{
    /// <summary>
    /// Supplies the artifact path for each component and persists the finished state on activation.
    /// </summary>
    private readonly SuiteStore store;

    public BundleInstaller(SuiteStore store) => this.store = store;

    /// <summary>
    /// Activation runs only after every component has been prepared, so any exception from
    /// PrepareAsync leaves the store's active state untouched.
    /// </summary>
    public async Task<SuiteState> InstallAsync(
        BundleManifest manifest,
        string launcherVersion,
        string launcherExecutablePath,
        Func<string, Stream> openResource,
        Func<string, string?, CancellationToken, Task> verifyAuthenticode,
        Func<string, CancellationToken, Task>? reportStage,
        CancellationToken cancellationToken)
    {
        var state = await PrepareAsync(
            manifest,
            launcherVersion,
            launcherExecutablePath,
            openResource,
            verifyAuthenticode,
            reportStage,
            cancellationToken);
        await store.ActivateAsync(state, cancellationToken);
        return state;
    }

    /// <summary>
    /// When immutablePayloads is true, an existing target file whose content differs is reported as
    /// an error instead of being overwritten.
    /// </summary>
    public async Task<SuiteState> PrepareAsync(
        BundleManifest manifest,
        string launcherVersion,
        string launcherExecutablePath,
        Func<string, Stream> openResource,
        Func<string, string?, CancellationToken, Task> verifyAuthenticode,
        Func<string, CancellationToken, Task>? reportStage,
        CancellationToken cancellationToken,
        bool immutablePayloads = false)
    {
        var installed = new Dictionary<string, SuiteComponentState>(StringComparer.Ordinal);
        // Ordinal ordering keeps the processing order deterministic regardless of culture, for
        // example "B" is handled before "a".
        foreach (var (id, component) in manifest.Components.OrderBy(item => item.Key, StringComparer.Ordinal))
        {
            var target = store.GetArtifactPath(id, component);
            // A matching file skips extraction, but it still passes through the publisher check in
            // the else branch.
            if (!await IsValidPayloadAsync(target, component.Payload, cancellationToken))
            {
                // With immutable payloads, a file that exists but fails size or hash means the
                // content of an already published version changed.
                if (immutablePayloads && File.Exists(target))
                    throw new CatalogException("SUITE_IMMUTABLE_VERSION_CHANGED",
                        "Nie można zastąpić pliku istniejącej wersji komponentu.");
                await InstallComponentAsync(id, component, target, openResource,
                    verifyAuthenticode, reportStage, cancellationToken, immutablePayloads);
            }
            else
            {
                await verifyAuthenticode(target, component.Payload.AuthenticodePublisher,
                    cancellationToken);
            }
            // The recorded hash is the manifest value, which equals the file's actual hash because
            // verification succeeded just before.
            installed[id] = new SuiteComponentState(
                component.Version,
                component.SourceRevision,
                component.Payload.Sha256,
                Path.GetFullPath(target));
        }

        var launcherPath = Path.GetFullPath(launcherExecutablePath);
        await using var launcherStream = File.OpenRead(launcherPath);
        // Lowercase hex, the same format VerifyFileAsync produces for payloads.
        var launcherSha = Convert.ToHexString(
            await SHA256.HashDataAsync(launcherStream, cancellationToken)).ToLowerInvariant();
        return new SuiteState(1, manifest.SuiteVersion,
            new SuiteLauncherState(launcherVersion, launcherSha, launcherPath), installed);
    }

    private static async Task InstallComponentAsync(
        string id,
        BundleComponent component,
        string target,
        Func<string, Stream> openResource,
        Func<string, string?, CancellationToken, Task> verifyAuthenticode,
        Func<string, CancellationToken, Task>? reportStage,
        CancellationToken cancellationToken,
        bool immutablePayloads)
    {
        // The null-forgiving operator assumes the target path always has a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // These fixed-name leftovers are cleared, while this run writes to GUID-suffixed names, so
        // two installs of the same target never share temporary files.
        TryDelete(target + ".transport.partial");
        TryDelete(target + ".partial");
        var suffix = $".{Guid.NewGuid():N}";
        var transportPartial = target + suffix + ".transport.partial";
        var payloadPartial = target + suffix + ".partial";
        try
        {
            if (reportStage is not null) await reportStage("Rozpakowywanie", cancellationToken);
            // The copy is capped at the declared transport size, so an oversized resource fails
            // before the whole stream is written to disk.
            await using (var source = openResource(component.ResourceName))
            await using (var transport = new FileStream(transportPartial, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 65536, useAsync: true))
                await CopyBoundedAsync(source, transport, component.Transport.Size,
                    "BUNDLE_TRANSPORT_INVALID", cancellationToken);

            // The compressed file is checked by size and hash before any decompression takes
            // place.
            await VerifyFileAsync(transportPartial, component.Transport.Size,
                component.Transport.Sha256, "BUNDLE_TRANSPORT_INVALID", cancellationToken);

            // The output is bounded by the payload size. A stream that decodes to more bytes fails
            // as soon as it crosses that limit.
            await using (var transport = File.OpenRead(transportPartial))
            await using (var brotli = new BrotliStream(transport, CompressionMode.Decompress))
            await using (var payload = new FileStream(payloadPartial, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 65536, useAsync: true))
                await CopyBoundedAsync(brotli, payload, component.Payload.Size,
                    "BUNDLE_PAYLOAD_INVALID", cancellationToken);

            if (reportStage is not null) await reportStage("Weryfikowanie", cancellationToken);
            await VerifyFileAsync(payloadPartial, component.Payload.Size, component.Payload.Sha256,
                "BUNDLE_PAYLOAD_INVALID", cancellationToken);
            // The publisher check runs on the temporary file, so a payload that fails it is
            // deleted in finally and never reaches the target.
            await verifyAuthenticode(payloadPartial, component.Payload.AuthenticodePublisher,
                cancellationToken);

            // Immutable internal artifacts must never be replaced after Activate.
            if (reportStage is not null) await reportStage("Instalowanie", cancellationToken);
            try
            {
                // With overwrite disabled, File.Move throws IOException if the target exists, for
                // example if another process placed it first.
                File.Move(payloadPartial, target, overwrite: !immutablePayloads);
            }
            catch (IOException) when (immutablePayloads && File.Exists(target))
            {
                // A file that appeared concurrently is accepted only if it matches the manifest
                // and passes the publisher check.
                if (!await IsValidPayloadAsync(target, component.Payload, cancellationToken))
                    throw new CatalogException("SUITE_IMMUTABLE_VERSION_CHANGED",
                        "Nie można zastąpić pliku istniejącej wersji komponentu.");
                await verifyAuthenticode(target, component.Payload.AuthenticodePublisher,
                    cancellationToken);
            }
        }
        catch (InvalidDataException exception)
        {
            // BrotliStream reports corrupt compressed data as InvalidDataException, which is
            // mapped to a catalog error naming the component.
            throw new CatalogException("BUNDLE_BROTLI_INVALID",
                $"Osadzony komponent {id} jest uszkodzony.") { Source = exception.Source };
        }
        finally
        {
            // After a successful move the payload temporary file no longer exists, so this delete
            // simply does nothing.
            TryDelete(transportPartial);
            TryDelete(payloadPartial);
        }
    }

    /// <summary>
    /// Only CatalogException means "invalid". I/O errors and cancellation propagate to the caller.
    /// </summary>
    private static async Task<bool> IsValidPayloadAsync(string path, BundlePayload payload,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return false;
        try
        {
            await VerifyFileAsync(path, payload.Size, payload.Sha256,
                "BUNDLE_PAYLOAD_INVALID", cancellationToken);
            return true;
        }
        catch (CatalogException)
        {
            return false;
        }
    }

    /// <summary>
    /// The cheap size check runs before hashing. The ordinal comparison against lowercase hex means
    /// the expected hash must be lowercase to match.
    /// </summary>
    private static async Task VerifyFileAsync(string path, long size, string sha256,
        string errorCode, CancellationToken cancellationToken)
    {
        if (new FileInfo(path).Length != size)
            throw new CatalogException(errorCode, "Rozmiar osadzonego komponentu jest nieprawidłowy.");
        await using var stream = File.OpenRead(path);
        var actual = Convert.ToHexString(
            await SHA256.HashDataAsync(stream, cancellationToken)).ToLowerInvariant();
        if (!actual.Equals(sha256, StringComparison.Ordinal))
            throw new CatalogException(errorCode, "Suma kontrolna osadzonego komponentu jest nieprawidłowa.");
    }

    /// <summary>
    /// Reads 64 KiB chunks and throws before writing the chunk that crosses the limit. For example,
    /// with an expected size of 100000, a second chunk brings the total to 131072 and is not
    /// written. Input that ends short fails the final equality check.
    /// </summary>
    private static async Task CopyBoundedAsync(Stream input, Stream output, long expectedSize,
        string errorCode, CancellationToken cancellationToken)
    {
        var buffer = new byte[64 * 1024];
        long total = 0;
        while (true)
        {
            var read = await input.ReadAsync(buffer.AsMemory(), cancellationToken);
            if (read == 0) break;
            total += read;
            if (total > expectedSize)
                throw new CatalogException(errorCode, "Osadzony komponent przekracza zadeklarowany rozmiar.");
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
        if (total != expectedSize)
            throw new CatalogException(errorCode, "Rozmiar osadzonego komponentu jest nieprawidłowy.");
    }

    /// <summary>
    /// Best-effort cleanup that swallows only I/O and access errors; other exceptions propagate.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
