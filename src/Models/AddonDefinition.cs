/*
 * Immutable addon description with English and Cs text variants; JSON input must contain
 * Recommended, while the other defaulted parameters may be omitted.
 */
using System.Text.Json.Serialization;

namespace CalreTra.App.Models;

public sealed record AddonDefinition(
    string Id,
    string Name,
    string Description,
    string DescriptionCs,
    string Version,
    string PrimaryFolder,
    IReadOnlyList<string> Folders,
    IReadOnlyList<string>? EquivalentFolders = null,
    string VersionMetadataKey = "Version",
    [property: JsonRequired] bool Recommended = false,
    string? Summary = null,
    string? SummaryCs = null);
