/*
 * Finds the Minecraft Education desktop executable and decides how sure that answer is. Detect
 * keeps only matching registry entries, turns each install folder into an executable path through
 * the caller's resolver, and looks at legacy paths only when the registry gives none. The caller
 * passes in file and registry access as delegates and a flag, so the policies here never touch the
 * disk themselves. MinecraftLaunchPolicy maps the installed state to a button label.
 */
namespace TalneVio.App.Core;

public static class MinecraftDesktopInstallationPolicy
{
    public const string ExpectedDisplayName = "Minecraft Education";
    public const string ExpectedPublisher = "Microsoft Studios";

    /// <summary>
    /// Both name and publisher must match, ignoring case. A null field never equals the constants,
    /// so such a registration is skipped.
    /// </summary>
    public static bool IsSupportedRegistration(MinecraftDesktopRegistration registration) =>
        string.Equals(registration.DisplayName, ExpectedDisplayName, StringComparison.OrdinalIgnoreCase)
        && string.Equals(registration.Publisher, ExpectedPublisher, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tries a fixed order: registry, then legacy paths, then a diagnosis of why nothing was found.
    /// The source tag in each result tells the caller which branch decided.
    /// </summary>
    public static MinecraftDesktopDetectionResult Detect(
        IEnumerable<MinecraftDesktopRegistration> registrations,
        Func<string, string?> resolveRegisteredExecutable,
        IEnumerable<string> legacyExecutablePaths,
        Func<string, bool> fileExists,
        bool registryAvailable)
    {
        ArgumentNullException.ThrowIfNull(registrations);
        ArgumentNullException.ThrowIfNull(resolveRegisteredExecutable);
        ArgumentNullException.ThrowIfNull(legacyExecutablePaths);
        ArgumentNullException.ThrowIfNull(fileExists);

        var supported = registrations.Where(IsSupportedRegistration).ToArray();
        // Two registrations pointing at the same folder give one path, because duplicates are
        // dropped case-insensitively before counting. Sorting keeps the array order stable.
        var executables = supported
            .Select(registration => registration.InstallLocation)
            .Where(location => !string.IsNullOrWhiteSpace(location))
            .Select(location => resolveRegisteredExecutable(location!))
            .Where(path => path is not null)
            .Select(path => path!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (executables.Length == 1)
        {
            return new(MinecraftDesktopDetectionStatus.Installed, executables[0], "registry");
        }

        // Several distinct executables are not chosen between, so no path is returned.
        if (executables.Length > 1)
        {
            return new(MinecraftDesktopDetectionStatus.Ambiguous, null, "registry");
        }

        // Legacy paths are checked in the order given, and the first existing one wins.
        var legacyPath = legacyExecutablePaths.FirstOrDefault(fileExists);
        if (legacyPath is not null)
        {
            return new(MinecraftDesktopDetectionStatus.Installed, legacyPath, "legacy-path");
        }

        // Without registry access, an empty registry result cannot be read as not installed.
        if (!registryAvailable)
        {
            return new(MinecraftDesktopDetectionStatus.DetectionFailed, null, "registry");
        }

        // A matching registration whose folder is blank or has no executable counts as corrupt,
        // not as absent.
        return supported.Length > 0
            ? new(MinecraftDesktopDetectionStatus.CorruptRegistration, null, "registry")
            : new(MinecraftDesktopDetectionStatus.NotInstalled, null, null);
    }
}

public static class MinecraftDesktopPathPolicy
{
    public const string ExecutableName = "Minecraft.Windows.exe";

    /// <summary>
    /// Accepts only absolute drive-letter paths. Example: " c:/Games/MC/ " is trimmed and becomes
    /// c:\Games\MC\. The trailing separator is dropped, and the result is
    /// C:\Games\MC\Minecraft.Windows.exe if fileExists confirms it.
    /// </summary>
    public static string? ResolveExecutable(string installLocation, Func<string, bool> fileExists)
    {
        ArgumentNullException.ThrowIfNull(installLocation);
        ArgumentNullException.ThrowIfNull(fileExists);
        var normalized = installLocation.Trim().Replace('/', '\\');
        if (normalized.Length < 3
            || !IsAsciiLetter(normalized[0])
            || normalized[1] != ':'
            || normalized[2] != '\\'
            || normalized.StartsWith("\\\\", StringComparison.Ordinal)
            || normalized.Any(character => character is '\0' or '"'))
        {
            return null;
        }

        // A bare root such as C:\ leaves no segments, and after the TrimEnd below this gives
        // C:\Minecraft.Windows.exe.
        var suffix = normalized[3..].TrimEnd('\\');
        var segments = suffix.Length == 0 ? Array.Empty<string>() : suffix.Split('\\');
        // Empty segments from doubled separators, dot segments, trailing spaces or dots, and
        // control or reserved characters reject the whole location instead of being cleaned.
        if (segments.Any(segment =>
            segment.Length == 0
            || segment is "." or ".."
            || segment.EndsWith(' ')
            || segment.EndsWith('.')
            || segment.Any(character => character < ' ' || character is '<' or '>' or ':' or '|' or '?' or '*')))
        {
            return null;
        }

        // The drive letter is upper-cased, so c: and C: give the same path.
        var executablePath = $"{char.ToUpperInvariant(normalized[0])}:\\{string.Join('\\', segments)}".TrimEnd('\\')
            + "\\" + ExecutableName;
        return fileExists(executablePath) ? executablePath : null;
    }

    private static bool IsAsciiLetter(char character) =>
        character is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
}

public static class MinecraftLaunchPolicy
{
    /// <summary>
    /// The installed state selects the launch label, and anything else selects the install label.
    /// </summary>
    public static string ButtonLabel(bool isInstalled) =>
        isInstalled ? "Uruchom" : "Zainstaluj";
}
