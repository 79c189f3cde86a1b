/*
 * Validates an embedded manifest describing two brotli-compressed component executables, and
 * records which component builds belong to each launcher version as JSON files under a root
 * directory. BundleManifestParser.Parse rejects duplicate JSON properties, deserializes the
 * manifest, then checks every component entry against a fixed table of allowed file and resource
 * names. SuiteStore writes one snapshot per launcher version that is never replaced with different
 * content, plus a pointer file written by ActivateAsync. Reads run the state through IsValidState,
 * which also pins each executable path to a location derived from the root directory, and return
 * null instead of throwing on bad or unreadable files.
 */
using System.Text.Json;

namespace TalneVio.App.Core;

public static class BundleManifestParser
{
    public const string MinecraftCodeBuilderId = "minecraft-codebuilder";
    public const string ParsecZeroTierId = "parsec-zerotier";
    public const string ManifestResourceName = "TalneVio.App.bundle-manifest.json";
    public const string MinecraftResourceName =
        "TalneVio.App.runtime.MinecraftCodeBuilderBridge.exe.br";
    public const string LegacyParsecFileName = "GP-ZeroTier-Connect.exe";
    public const string LegacyParsecResourceName =
        "TalneVio.App.runtime.GP-ZeroTier-Connect.exe.br";
    public const string NewParsecFileName = "TalneVio-connect.exe";
    public const string NewParsecResourceName =
        "TalneVio.App.runtime.TalneVio-connect.exe.br";

    /// <summary>
    /// Maps each component id to its allowed (file name, resource name) pairs, with ordinal and so
    /// case-sensitive id keys. Parse needs an exact pair match, because tuple equality compares
    /// both strings case-sensitively, while IsExpectedFileName checks only the file name and
    /// ignores case.
    /// </summary>
    private static readonly Dictionary<string, (string FileName, string ResourceName)[]> Expected = new(StringComparer.Ordinal)
    {
        [MinecraftCodeBuilderId] = [(
            "MinecraftCodeBuilderBridge.exe",
            MinecraftResourceName)],
        // The manifest embeds both Parsec binaries; either file name is accepted.
        [ParsecZeroTierId] =
        [
            (LegacyParsecFileName, LegacyParsecResourceName),
            (NewParsecFileName, NewParsecResourceName)
        ]
    };

    public static bool IsExpectedFileName(string componentId, string fileName)
    {
        // An unknown component id gives false rather than throwing.
        return Expected.TryGetValue(componentId, out var identities) &&
            identities.Any(identity =>
                fileName.Equals(identity.FileName, StringComparison.OrdinalIgnoreCase));
    }

    public static BundleManifest Parse(ReadOnlySpan<byte> bytes, bool developmentChannel)
    {
        // Runs on the raw bytes before deserialization, so a property repeated in the JSON is
        // rejected rather than resolved to one of its values.
        CatalogValidation.RejectDuplicateProperties(bytes);
        BundleManifest manifest;
        try
        {
            // A literal JSON null deserializes to null and is turned into a JsonException here, so
            // it ends up in the same CatalogException as malformed JSON.
            manifest = JsonSerializer.Deserialize<BundleManifest>(bytes, CatalogValidation.JsonOptions) ??
                throw new JsonException("empty bundle manifest");
        }
        catch (JsonException)
        {
            throw new CatalogException(
                "BUNDLE_MANIFEST_INVALID",
                "Manifest osadzonych komponentów ma nieprawidłową strukturę.");
        }

        // The id set must equal Expected's keys exactly, so a manifest with a missing id, an extra
        // id or a differently cased id is rejected as a whole.
        if (manifest.SchemaVersion != 1 ||
            !CatalogValidation.IsCanonicalVersion(manifest.SuiteVersion, 3) ||
            manifest.Components == null ||
            !Expected.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(manifest.Components.Keys))
        {
            throw new CatalogException(
                "BUNDLE_MANIFEST_INVALID",
                "Manifest osadzonych komponentów ma nieobsługiwany zestaw.");
        }

        foreach (var (id, component) in manifest.Components)
        {
            // Cannot throw, since the set check above guarantees every id is a key of Expected.
            var identities = Expected[id];
            // The source revision must be 40 lowercase hex characters; Uri.IsHexDigit accepts
            // either case, so the IsUpper test removes uppercase. Both sizes must lie in
            // 1..2,147,483,648 and the compressed transport must be strictly smaller than the
            // payload. A publisher is required only outside the development channel.
            if (component is not null &&
                component.Transport is not null &&
                component.Payload is not null &&
                CatalogValidation.IsCanonicalVersion(component.Version, 3) &&
                component.SourceRevision.Length == 40 &&
                component.SourceRevision.All(Uri.IsHexDigit) &&
                !component.SourceRevision.Any(char.IsUpper) &&
                identities.Contains((component.FileName, component.ResourceName)) &&
                component.Transport.Compression == "brotli" &&
                component.Transport.Size > 0 &&
                component.Transport.Size <= 2_147_483_648 &&
                component.Payload.Size > 0 &&
                component.Payload.Size <= 2_147_483_648 &&
                component.Transport.Size < component.Payload.Size &&
                CatalogValidation.IsCanonicalSha256(component.Transport.Sha256) &&
                CatalogValidation.IsCanonicalSha256(component.Payload.Sha256) &&
                (developmentChannel ||
                    !string.IsNullOrWhiteSpace(component.Payload.AuthenticodePublisher)))
            {
                continue;
            }
            // The first failing entry stops the loop, and its id is reported.
            throw new CatalogException(
                "BUNDLE_COMPONENT_INVALID",
                $"Wpis osadzonego komponentu {id} jest nieprawidłowy.");
        }

        return manifest;
    }
}

public sealed record SuiteComponentState(
    string Version,
    string SourceRevision,
    string Sha256,
    string ExecutablePath);

public sealed record SuiteLauncherState(
    string Version,
    string Sha256,
    string ExecutablePath);

public sealed record SuiteState(
    int SchemaVersion,
    string SuiteVersion,
    SuiteLauncherState Launcher,
    Dictionary<string, SuiteComponentState> Components);

public sealed class SuiteStore
{
    private string rootDirectory;

    public SuiteStore(string rootDirectory)
        => this.rootDirectory = rootDirectory;

    public string PointerPath
        => Path.Combine(rootDirectory, "current-suite.json");

    /// <summary>
    /// Gives the same layout IsValidState demands, for example root C:\A\suite with parsec-zerotier
    /// 1.0.0 gives C:\A\suite\parsec-zerotier\1.0.0\TalneVio-connect.exe; the version is not
    /// checked here.
    /// </summary>
    public string GetArtifactPath(string id, BundleComponent component)
        => Path.Combine(rootDirectory, id, component.Version, component.FileName);

    public string GetSnapshotPath(string launcherVersion)
    {
        // A non-canonical version throws ArgumentException before it becomes part of a file name.
        RequireVersion(launcherVersion);
        return Path.Combine(
            rootDirectory,
            "suites",
            $"{launcherVersion}.json");
    }

    public Task<SuiteState?> ReadAsync(CancellationToken cancellationToken = default)
        => ReadStateAsync(PointerPath, cancellationToken);

    public async Task<SuiteState?> ReadVersionAsync(
        string launcherVersion,
        CancellationToken cancellationToken = default)
    {
        // GetSnapshotPath runs before ReadStateAsync, so a bad version throws here instead of
        // being turned into null.
        var state = await ReadStateAsync(
            GetSnapshotPath(launcherVersion),
            cancellationToken);
        // A snapshot whose recorded launcher version differs from the one in its file name is
        // treated as absent.
        return state?.Launcher.Version == launcherVersion ? state : null;
    }

    public async Task<SuiteState?> ReadForLauncherAsync(
        string launcherVersion,
        CancellationToken cancellationToken = default)
    {
        var snapshotPath = GetSnapshotPath(launcherVersion);
        try
        {
            // Used only as an existence probe; FileNotFoundException and
            // DirectoryNotFoundException derive from IOException, so their catch clause has to
            // come before the broader one below.
            File.GetAttributes(snapshotPath);
            // An existing but invalid snapshot yields null here and never reaches the pointer
            // fallback.
            return await ReadVersionAsync(launcherVersion, cancellationToken);
        }
        catch (Exception error) when (error is FileNotFoundException or
            DirectoryNotFoundException)
        {
            // The active-suite pointer fallback exists only for an old
            // launcher, missing its immutable snapshot. A damaged or locked
            // snapshot must not fall back to a different active build.
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        // The pointer is accepted only when it records the same launcher version that was asked
        // for.
        var active = await ReadAsync(cancellationToken);
        return active?.Launcher.Version == launcherVersion
            ? active
            : null;
    }

    public async Task SaveSnapshotAsync(
        SuiteState state,
        CancellationToken cancellationToken = default)
    {
        // Invalid state is rejected before anything is written, so no snapshot on disk fails
        // IsValidState because of this method.
        if (!IsValidState(state))
        {
            throw new CatalogException(
                "SUITE_POINTER_INVALID",
                "Opis zestawu komponentów jest nieprawidłowy.");
        }

        var target = GetSnapshotPath(state.Launcher.Version);
        var directory = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(directory);
        // The temporary file sits in the target directory, so the move below is a rename within
        // one directory and the full content exists before the target name appears.
        var temporary = Path.Combine(directory, $".{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllTextAsync(
                temporary,
                JsonSerializer.Serialize(state),
                cancellationToken);

            // File.Move without the overwrite flag throws IOException when the target already
            // exists, which keeps a snapshot from being replaced once created.
            try
            {
                // Do not replace a concurrently-created immutable snapshot.
                // Compatible same-version concurrency must not lose a
                // component recorded by another healthy runtime.
                File.Move(temporary, target);
            }
            catch (IOException) when (File.Exists(target))
            {
                // If another writer got there first, the save still succeeds when the existing
                // snapshot is equivalent; an unreadable or invalid existing file counts as
                // different and throws.
                var existing = await ReadVersionAsync(
                    state.Launcher.Version,
                    cancellationToken);
                if (existing is null || !Equivalent(existing, state))
                {
                    throw new CatalogException(
                        "SUITE_IMMUTABLE_VERSION_CHANGED",
                        "Ta wersja ma już inny opis zestawu komponentów.");
                }
            }
        }
        finally
        {
            // After a successful move the temporary name is gone; on an equivalent existing
            // snapshot or on any failure it is removed here.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    private async Task<SuiteState?> ReadStateAsync(
        string path,
        CancellationToken cancellationToken)
    {
        try
        {
            // Every caught failure, whether missing file, bad JSON, access denial or failed
            // validation, becomes null, so callers treat a damaged file like an absent one;
            // cancellation is not caught and propagates.
            var bytes = await File.ReadAllBytesAsync(path, cancellationToken);
            CatalogValidation.RejectDuplicateProperties(bytes);
            var state = JsonSerializer.Deserialize<SuiteState>(
                bytes,
                CatalogValidation.JsonOptions);
            return IsValidState(state) ? state : null;
        }
        catch (Exception error) when (error is JsonException or
            IOException or UnauthorizedAccessException or
            CatalogException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    private bool IsValidState(SuiteState? state)
    {
        try
        {
            // Matches the keys of BundleManifestParser's Expected table, so a stored state must
            // list exactly the two components.
            string[] requiredComponentIds =
            [
                "minecraft-codebuilder",
                "parsec-zerotier"
            ];
            if (state is null ||
                state.SchemaVersion != 1 ||
                !CatalogValidation.IsCanonicalVersion(state.SuiteVersion, 3) ||
                state.Launcher is null ||
                !CatalogValidation.IsCanonicalVersion(
                    state.Launcher.Version,
                    3) ||
                !CatalogValidation.IsCanonicalSha256(state.Launcher.Sha256) ||
                state.Components is null ||
                !requiredComponentIds.ToHashSet(StringComparer.Ordinal).SetEquals(
                    state.Components.Keys))
            {
                return false;
            }

            // The launcher must live in a "versions" folder beside the root directory, not inside
            // it. For example, root C:\A\suite and version 1.2.3 give
            // C:\A\versions\1.2.3\TalneVioApp.exe.
            var expectedLauncher = Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(rootDirectory))!,
                "versions",
                state.Launcher.Version,
                "TalneVioApp.exe");
            // The launcher path must be fully qualified and resolve to the expected one; a
            // relative path fails even if it would resolve correctly.
            if (!ExactPath(state.Launcher.ExecutablePath, expectedLauncher))
            {
                return false;
            }

            foreach (var (id, component) in state.Components)
            {
                // Applies the same 40-character lowercase hex rule for source revisions that Parse
                // uses.
                if (component is null ||
                    !CatalogValidation.IsCanonicalVersion(component.Version, 3) ||
                    !CatalogValidation.IsCanonicalSha256(component.Sha256) ||
                    component.SourceRevision is null ||
                    component.SourceRevision.Length != 40 ||
                    !component.SourceRevision.All(Uri.IsHexDigit) ||
                    component.SourceRevision.Any(char.IsUpper) ||
                    string.IsNullOrEmpty(component.ExecutablePath))
                {
                    return false;
                }
                var fileName = Path.GetFileName(component.ExecutablePath);
                // The file name must be allowed for the id, and the path must be
                // root/id/version/name, so either Parsec file name passes, but only under its own
                // id and version folder.
                if (!BundleManifestParser.IsExpectedFileName(id, fileName) ||
                    !ExactPath(
                        component.ExecutablePath,
                        Path.Combine(rootDirectory, id, component.Version, fileName)))
                {
                    return false;
                }
            }
            return true;
        }
        catch (Exception error) when (
            error is ArgumentException or NotSupportedException or IOException)
        {
            // Path APIs that reject malformed characters turn into false, keeping ReadStateAsync
            // and SaveSnapshotAsync free of those exceptions.
            return false;
        }
    }

    /// <summary>
    /// Only the actual path must be fully qualified; GetFullPath normalizes both paths, so
    /// C:\A\suite\x\..\y equals C:\A\suite\y, and case is ignored only on Windows.
    /// </summary>
    private static bool ExactPath(
        string? actual,
        string expected)
        => !string.IsNullOrEmpty(actual) &&
            Path.IsPathFullyQualified(actual) &&
            Path.GetFullPath(actual).Equals(
                Path.GetFullPath(expected),
                OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal);

    /// <summary>
    /// Equal counts plus every left key found on the right means the key sets match; strings
    /// compare ordinally and paths through ExactPath, which needs fully qualified left paths, as
    /// validated states have.
    /// </summary>
    private static bool Equivalent(SuiteState left, SuiteState right)
        => left.SchemaVersion == right.SchemaVersion &&
            left.SuiteVersion == right.SuiteVersion &&
            left.Launcher.Version == right.Launcher.Version &&
            left.Launcher.Sha256 == right.Launcher.Sha256 &&
            ExactPath(
                left.Launcher.ExecutablePath,
                right.Launcher.ExecutablePath) &&
            left.Components.Count == right.Components.Count &&
            left.Components.All(item =>
                right.Components.TryGetValue(item.Key, out var other) &&
                item.Value.Version == other.Version &&
                item.Value.SourceRevision == other.SourceRevision &&
                item.Value.Sha256 == other.Sha256 &&
                ExactPath(
                    item.Value.ExecutablePath,
                    other.ExecutablePath));

    private static void RequireVersion(string version)
    {
        if (!CatalogValidation.IsCanonicalVersion(version, 3))
        {
            throw new ArgumentException(
                "A canonical launcher version is required.",
                nameof(version));
        }
    }

    /// <summary>
    /// The pointer is written through AtomicFile.WriteTextAsync and can change with each
    /// activation, unlike snapshots; the state is not validated here, and ReadAsync returns null
    /// for a pointer that fails IsValidState.
    /// </summary>
    public Task ActivateAsync(
        SuiteState state,
        CancellationToken cancellationToken = default)
        => AtomicFile.WriteTextAsync(
            PointerPath,
            JsonSerializer.Serialize(state),
            cancellationToken);
}
