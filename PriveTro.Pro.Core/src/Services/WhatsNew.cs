using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PriveTro.Pro.Core.Services;

/// <summary>
/// Persists the last version the operator has seen so the app can explain what changed
/// after an update.
/// </summary>
public static class WhatsNew
{
    private static string LastSeenFile => Path.Combine(AppPaths.DataDir, "last_seen_version.txt");

    /// <summary>Null on first run (or if unreadable - fail open, offer nothing).</summary>
    public static string? ReadLastSeen()
    {
        try
        {
            // Trim drops the trailing newline or spaces a hand-edited file may carry, so "2.1.0\n"
            // still parses as a version.
            return File.Exists(LastSeenFile) ? File.ReadAllText(LastSeenFile).Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    public static void WriteLastSeen(string version)
    {
        try
        {
            File.WriteAllText(LastSeenFile, version);
        }
        catch
        {
            // Losing this marker only costs one redundant dialog on the next launch.
        }
    }

    /// <summary>
    /// Releases newer than the last seen one and not newer than the current one, newest first.
    /// Empty on first run, when a version cannot be parsed, or when the user was already on
    /// the current version.
    /// </summary>
    public static IReadOnlyList<string> VersionsToShow(IEnumerable<string> available, string? lastSeen, string current)
    {
        // A missing or unparsable marker yields nothing, so a first run or a corrupt file never
        // floods the user with every release.
        if (string.IsNullOrWhiteSpace(lastSeen) || !Version.TryParse(lastSeen, out Version? seen) || !Version.TryParse(current, out Version? present))
        {
            return Array.Empty<string>();
        }

        // Entries that fail to parse are dropped silently; with seen 1.2 and current 1.4, the list
        // {1.1, 1.3, 1.4, 1.5} gives 1.4 then 1.3.
        return available
            .Select(v => (Raw: v, Ok: Version.TryParse(v, out Version? parsed), Parsed: parsed))
            .Where(x => x.Ok && x.Parsed > seen && x.Parsed <= present)
            .OrderByDescending(x => x.Parsed)
            .Select(x => x.Raw)
            .ToList();
    }

    /// <summary>
    /// Culture-matched entry from a multilingual blob, falling back to the invariant one.
    /// </summary>
    public static string? PickText(IReadOnlyDictionary<string, string> byLanguage, string cultureName)
    {
        if (byLanguage.TryGetValue(cultureName, out string? exact))
        {
            return exact;
        }

        // Same language, different region: "de-AT" should find de-DE's text rather than
        // dropping straight to the fallback just because the exact tag is missing.
        string language = cultureName.Split('-')[0];
        // Dictionary order decides which regional variant wins when several share the language.
        foreach (KeyValuePair<string, string> kv in byLanguage)
        {
            if (kv.Key.Split('-')[0].Equals(language, StringComparison.OrdinalIgnoreCase))
            {
                return kv.Value;
            }
        }

        // The empty key holds the invariant text; null means no entry matched at all.
        return byLanguage.TryGetValue("", out string? invariant) ? invariant : null;
    }
}
