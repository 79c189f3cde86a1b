/*
 * Reads the local machine's uninstall registry key in both the 64-bit and 32-bit views and turns
 * each readable child subkey into a registration holding its DisplayName, Publisher and
 * InstallLocation strings. Read runs ReadView once per view, and both calls append into one shared
 * list. It returns that list with a flag that is true only when neither view hit a caught access
 * or IO error on a child.
 */
using Microsoft.Win32;

namespace TalneVio.App;

using System.Collections.Generic;
using System.IO;
using System.Security;
using TalneVio.App.Core;

/// <summary>
/// Windows-owned uninstall registry reader; callers supply only decoded snapshots to the pure TalneVio core.
/// </summary>
internal sealed class MinecraftDesktopRegistryReader
{
    private const string UninstallKey =
        "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

    public ReadResult Read()
    {
        List<MinecraftDesktopRegistration> registrations = [];

        // The 32-bit view is read even if the 64-bit view failed, and entries from both views are
        // appended without removing duplicates.
        bool registry64CompletedSafely = ReadView(RegistryView.Registry64, registrations);
        bool registry32CompletedSafely = ReadView(RegistryView.Registry32, registrations);

        return new ReadResult(
            registrations,
            registry64CompletedSafely && registry32CompletedSafely);
    }

    private static bool ReadView(
        RegistryView view,
        ICollection<MinecraftDesktopRegistration> registrations)
    {
        using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
        using RegistryKey? uninstallKey = baseKey.OpenSubKey(UninstallKey, writable: false);
        // A missing Uninstall key counts as a complete read that adds nothing.
        if (uninstallKey is null)
        {
            return true;
        }

        bool completedSafely = true;

        foreach (string subKeyName in uninstallKey.GetSubKeyNames())
        {
            try
            {
                using RegistryKey? subKey = uninstallKey.OpenSubKey(subKeyName, writable: false);
                // A subkey that cannot be opened is skipped without marking the read incomplete.
                if (subKey is null)
                {
                    continue;
                }

                registrations.Add(
                    new MinecraftDesktopRegistration(
                        subKey.GetValue("DisplayName") as string,
                        subKey.GetValue("Publisher") as string,
                        subKey.GetValue("InstallLocation") as string));
            }
            // Preserve readable registrations when one child is denied, removed or scanned concurrently.
            catch (Exception exception) when (
                exception is SecurityException or UnauthorizedAccessException or IOException)
            {
                // Only these three exception types are caught; any other exception propagates out
                // of Read.
                completedSafely = false;
            }
        }

        return completedSafely;
    }

    internal sealed record ReadResult(
        IReadOnlyList<MinecraftDesktopRegistration> Registrations,
        bool Complete);
}
