/*
 * Classifies an addon install from folder presence alone, then from the version line in its
 * primary folder's .toc file. Detect returns NotInstalled for a blank path or missing AddOns
 * folder, SimilarAddonInstalled when none of the addon's folders exist but an equivalent one does,
 * and PartiallyInstalled when only some exist. With every folder present, the normalized installed
 * and expected versions pick Installed or DifferentVersion; package, count and snapshot fields
 * stay empty in every result.
 */
using System;
using System.IO;
using System.Linq;
using CalreTra.App.Localization;
using CalreTra.App.Models;

namespace CalreTra.App.Services;

/// <summary>Detects whether each addon folder is present in Interface/AddOns.</summary>
public sealed class AddonDetectionService
{
    /// <summary>Checks the addon's folders and compares the version read from its table of contents.</summary>
    public AddonDetection Detect(string wowDirectory, AddonDefinition addon)
    {
        if (string.IsNullOrWhiteSpace(wowDirectory))
        {
            return new(AddonState.NotInstalled, Loc.Translate("AddonNotInstalled"), null, null, null, 0, 0, 0, null, false, false, null, null, null);
        }

        string addonsDirectory = Path.Combine(wowDirectory, "Interface", "AddOns");
        if (!Directory.Exists(addonsDirectory))
        {
            return new(AddonState.NotInstalled, Loc.Translate("AddonNotInstalled"), null, null, null, 0, 0, 0, null, false, false, null, null, null);
        }

        int presentFolderCount = addon.Folders.Count(folder => Directory.Exists(Path.Combine(addonsDirectory, folder)));
        if (presentFolderCount == 0)
        {
            // The first equivalent folder that exists, in list order, names the similar addon.
            string? similar = addon.EquivalentFolders?.FirstOrDefault(folder =>
                Directory.Exists(Path.Combine(addonsDirectory, folder)));
            if (similar is not null)
            {
                return new(AddonState.SimilarAddonInstalled,
                    Loc.FormatText("AddonSimilarInstalled", similar), null, null, null, 0, 0, 0, null, false, false, null, null, null);
            }
            return new(AddonState.NotInstalled, Loc.Translate("AddonNotInstalled"), null, null, null, 0, 0, 0, null, false, false, null, null, null);
        }

        // E.g. two of three folders present gives PartiallyInstalled without reading any version.
        if (presentFolderCount < addon.Folders.Count)
        {
            return new(AddonState.PartiallyInstalled, Loc.Translate("AddonPartiallyInstalled"), null, null, null, 0, 0, 0, null, false, false, null, null, null);
        }

        string? installedVersion = ReadVersion(addonsDirectory, addon.PrimaryFolder, addon.VersionMetadataKey);
        if (VersionsMatch(installedVersion, addon.Version))
        {
            return new(AddonState.Installed, Loc.Translate("AddonInstalled"), installedVersion, null, null, 0, 0, 0, null, false, false, null, null, null);
        }

        return new(
            AddonState.DifferentVersion,
            string.IsNullOrWhiteSpace(installedVersion)
                ? Loc.Translate("AddonDifferentVersion")
                : Loc.FormatText("AddonInstalledVersion", installedVersion),
            installedVersion, null, null, 0, 0, 0, null, false, false, null, null, null);
    }

    private static string? ReadVersion(string addonsDirectory, string primaryFolder, string metadataKey)
    {
        string folder = Path.Combine(addonsDirectory, primaryFolder);
        if (!Directory.Exists(folder))
        {
            return null;
        }

        // The table of contents is named after its folder, e.g. Foo/Foo.toc.
        string tocPath = Path.Combine(folder, primaryFolder + ".toc");
        if (!File.Exists(tocPath))
        {
            return null;
        }

        try
        {
            foreach (string line in File.ReadLines(tocPath))
            {
                if (!line.StartsWith("##", StringComparison.Ordinal))
                {
                    continue;
                }

                // The line starts with "##", so the first colon cannot sit before index 2; this
                // only skips lines without a colon.
                int separator = line.IndexOf(':');
                if (separator < 2)
                {
                    continue;
                }

                // "## Version: 1.2.3" gives key "Version" and value "1.2.3"; the first line with a
                // matching key wins.
                string key = line.Substring(2, separator - 2).Trim();
                if (key.Equals(metadataKey, StringComparison.OrdinalIgnoreCase))
                {
                    return line[(separator + 1)..].Trim();
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }

        return null;
    }

    private static bool VersionsMatch(string? installed, string expected)
    {
        // A missing or blank installed version never matches, even when the expected one is blank.
        return !string.IsNullOrWhiteSpace(installed) &&
               NormalizeVersion(installed) == NormalizeVersion(expected);
    }

    private static string NormalizeVersion(string value)
    {
        // All whitespace and every leading v or V are dropped and case is ignored, e.g. " v1.2 b"
        // becomes "1.2B".
        string trimmed = new(value.Where(character => !char.IsWhiteSpace(character)).ToArray());
        return trimmed.TrimStart('v', 'V').ToUpperInvariant();
    }
}
