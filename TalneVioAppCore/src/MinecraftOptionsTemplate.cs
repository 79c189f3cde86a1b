/*
 * Loads a template of key:value lines into an ordinal dictionary and rejects any malformed or
 * duplicate line. A valid template must turn off cloud backup, and game_language is removed before
 * the dictionary is returned.
 */
using System.IO;

namespace TalneVio.App.Core;

public static class MinecraftOptionsTemplate
{
    public static IReadOnlyDictionary<string, string> Read(string path)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in File.ReadLines(path))
        {
            // Blank lines are skipped and do not count toward the minimum of two entries.
            if (line.Length == 0) continue;
            var separator = line.IndexOf(':');
            // Both key and value must be non-empty and the line at most 256 characters long; "a:"
            // and ":1" are rejected.
            if (separator <= 0 || separator == line.Length - 1 || line.Length > 256)
                throw new InvalidDataException("Nieprawidłowy wzorzec ustawień Minecraft.");
            var key = line[..separator];
            var value = line[(separator + 1)..];
            // Keys may contain only lowercase ASCII letters, digits and underscores, so "Gfx:1"
            // fails; values must not contain control characters, and a repeated key fails TryAdd.
            if (!key.All(static character =>
                    character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_') ||
                value.Any(static character => char.IsControl(character)) ||
                !result.TryAdd(key, value))
                throw new InvalidDataException("Nieprawidłowy wzorzec ustawień Minecraft.");
        }
        // The check runs before game_language is removed, so a template holding only
        // toggle_edu_cloud_backup:0 and game_language passes and yields one entry.
        if (result.Count < 2 || result.GetValueOrDefault("toggle_edu_cloud_backup") != "0")
            throw new InvalidDataException("Wzorzec Minecraft musi wyłączać kopię chmurową.");
        result.Remove("game_language");
        return result;
    }
}
