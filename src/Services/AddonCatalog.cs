/*
 * Loads the addon catalog once from a JSON resource embedded in the assembly, rejects any catalog
 * that breaks its rules, and exposes the entries as read-only lists. Read deserializes with
 * camelCase names and fails on unknown members, missing required constructor values or nulls where
 * the types forbid them. It then checks the schema version, IDs, display text and folder names
 * before copying the folder lists. RecommendedIds and RecommendedDescription are both derived from
 * All.
 */
using CalreTra.App.Models;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalreTra.App.Services;

public static class AddonCatalog
{
    /// <summary>
    /// Built by the static initializer on first use of the class, so an invalid or missing bundled
    /// catalog surfaces as a TypeInitializationException wrapping the InvalidDataException.
    /// </summary>
    public static IReadOnlyList<AddonDefinition> All { get; } = LoadBundled();
    /// <summary>
    /// Lookups here are case-sensitive, although Read treats IDs that differ only in case as
    /// duplicates.
    /// </summary>
    public static IReadOnlySet<string> RecommendedIds { get; } = All.Where(static addon => addon.Recommended).Select(static addon => addon.Id).ToFrozenSet(StringComparer.Ordinal);
    /// <summary>
    /// Recomputed on every read so it follows the current language; names appear in catalog order.
    /// </summary>
    public static string RecommendedDescription => RecommendedIds.Count == 0
        ? Localization.Loc.Translate("TooltipNoRecommended")
        : Localization.Loc.FormatText("TooltipRecommended", string.Join(", ", All.Where(static addon => addon.Recommended).Select(static addon => addon.Name)));

    private static IReadOnlyList<AddonDefinition> LoadBundled()
    {
        using var stream = typeof(AddonCatalog).Assembly.GetManifestResourceStream("CalreTra.AddonCatalog")
            ?? throw new InvalidDataException("The bundled addon catalog is missing.");
        return Read(stream);
    }

    internal static IReadOnlyList<AddonDefinition> Read(Stream stream)
    {
        CatalogDocument document;
        try
        {
            document = JsonSerializer.Deserialize<CatalogDocument>(stream, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
                RespectRequiredConstructorParameters = true,
                RespectNullableAnnotations = true
            }) ?? throw new InvalidDataException("The addon catalog is empty.");
        }
        catch (JsonException ex)
        {
            // Wrapping keeps parse failures and rule failures under the same exception type.
            throw new InvalidDataException("Invalid addon catalog JSON: " + ex.Message, ex);
        }

        if (document.SchemaVersion != 1) throw new InvalidDataException("Unsupported addon catalog schemaVersion; expected 1.");
        if (document.Addons == null || document.Addons.Count == 0) throw new InvalidDataException("The addon catalog must contain at least one addon.");
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Shared across all addons, so a folder can be owned by only one of them, ignoring case;
        // equivalent folders are checked for form but never added to this set.
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var addon in document.Addons)
        {
            if (addon == null) throw new InvalidDataException("An addon catalog entry cannot be null.");
            if (!HasText(addon.Id) || !ids.Add(addon.Id)) throw new InvalidDataException("Missing or duplicate addon ID: '" + addon.Id + "'.");
            if (!HasText(addon.Name) || !HasText(addon.Description) || !HasText(addon.DescriptionCs) || !HasText(addon.Version) || !HasText(addon.VersionMetadataKey)) throw new InvalidDataException("Addon '" + addon.Id + "' has empty display or version metadata.");
            // A null Folders makes the ?. comparison false, so it fails here too; the primary
            // folder must match an entry exactly, including case.
            if (!(addon.Folders?.Count > 0) || !addon.Folders.Contains(addon.PrimaryFolder, StringComparer.Ordinal)) throw new InvalidDataException("Addon '" + addon.Id + "' must include its primaryFolder in folders.");
            foreach (var folder in addon.Folders)
            {
                ValidateFolder(addon.Id, folder);
                if (!folders.Add(folder))
                    throw new InvalidDataException($"Addon '{addon.Id}' repeats an owned folder: '{folder}'.");
            }
            foreach (var equivalent in addon.EquivalentFolders ?? Array.Empty<string>()) ValidateFolder(addon.Id, equivalent);
        }
        // Each record is copied with fresh arrays, so the returned entries do not share the lists
        // made by the deserializer.
        return Array.AsReadOnly(document.Addons.Select(addon => addon with { Folders = Array.AsReadOnly(addon.Folders.ToArray()), EquivalentFolders = addon.EquivalentFolders == null ? null : Array.AsReadOnly(addon.EquivalentFolders.ToArray()) }).ToArray());
    }

    /// <summary>
    /// Rejects null, blank and padded text: "Core" passes, " Core" fails.
    /// </summary>
    private static bool HasText(string? value) => !string.IsNullOrWhiteSpace(value) && value == value.Trim();
    private static void ValidateFolder(string id, string folder)
    {
        // Invalid file name characters include path separators, so only a single folder name
        // passes, never a path.
        if (!HasText(folder) || folder.EndsWith('.') || folder.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidDataException($"Addon '{id}' has an invalid direct folder name: '{folder}'.");
    }

    private sealed record CatalogDocument(int SchemaVersion, IReadOnlyList<AddonDefinition> Addons);

}
