/*
 * Tracks installed components. Each component id gets a directory under the root, holding
 * versioned artifact subdirectories and a current.json record. ActivateAsync writes that record
 * through AtomicFile. ReadCurrentAsync loads it back, and IsValidAsync re-hashes the recorded
 * executable to confirm it still matches.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TalneVio.App.Core;

/// <summary>
/// The Sha256 value is the expected hash taken from the catalog at activation, not one computed
/// from the file.
/// </summary>
public sealed record InstalledComponent(string Version, string Sha256, string ExecutablePath);

public sealed class ComponentStore
{
    private readonly string rootDirectory;

    public ComponentStore(string rootDirectory) => this.rootDirectory = rootDirectory;

    public string GetVersionDirectory(string componentId, string version) =>
        Path.Combine(rootDirectory, componentId, version);

    public string GetArtifactPath(string componentId, string version, string fileName) =>
        Path.Combine(GetVersionDirectory(componentId, version), fileName);

    public async Task<InstalledComponent?> ReadCurrentAsync(string componentId,
        CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(rootDirectory, componentId, "current.json");
        if (!File.Exists(path)) return null;
        try
        {
            var component = JsonSerializer.Deserialize<InstalledComponent>(
                await File.ReadAllTextAsync(path, cancellationToken));
            // The trailing separator stops prefix matches on sibling directories, so
            // "root/app2/x.exe" is not accepted for component "app".
            var componentRoot = Path.GetFullPath(Path.Combine(rootDirectory, componentId))
                + Path.DirectorySeparatorChar;
            // The comparison ignores case. A record whose executable resolves outside its
            // component directory is treated as absent.
            return component?.ExecutablePath is null ||
                   !Path.GetFullPath(component.ExecutablePath).StartsWith(
                       componentRoot, StringComparison.OrdinalIgnoreCase)
                ? null
                : component;
        }
        catch (JsonException)
        {
            // Malformed JSON is treated the same as a missing record.
            return null;
        }
    }

    public async Task<bool> IsValidAsync(InstalledComponent component,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(component.ExecutablePath)) return false;
        await using var stream = File.OpenRead(component.ExecutablePath);
        var actual = Convert.ToHexString(
            await SHA256.HashDataAsync(stream, cancellationToken)).ToLowerInvariant();
        // The comparison ignores case, so an uppercase expected hash still matches.
        return actual.Equals(component.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    public Task ActivateAsync(string componentId, CatalogComponent component,
        string executablePath, CancellationToken cancellationToken = default)
    {
        // Stores a full path so later reads do not depend on the current directory.
        var state = new InstalledComponent(
            component.Version, component.Payload.Sha256, Path.GetFullPath(executablePath));
        return AtomicFile.WriteTextAsync(
            Path.Combine(rootDirectory, componentId, "current.json"),
            JsonSerializer.Serialize(state), cancellationToken);
    }
}
