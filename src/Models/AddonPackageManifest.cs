/*
 * Describes one addon package revision: identity, capture date, state, source, review items, owned
 * folders and a per-file listing with a content hash.
 */
namespace CalreTra.App.Models;

internal sealed record AddonPackageManifest(
    int SchemaVersion,
    string AddonId,
    string AddonVersion,
    int PackageRevision,
    DateOnly CapturedOn,
    string State,
    string PreviousManifestSha256,
    string Changes,
    IReadOnlyList<string> Authors,
    AddonPackageSource Source,
    IReadOnlyList<string> RemainingReview,
    IReadOnlyList<string> OwnedFolders,
    string ContentSha256,
    IReadOnlyList<AddonPackageFile> Files)
{
    /// <summary>
    /// Optional and set only through an object initializer, so it stays null unless given.
    /// </summary>
    public int? LegacyRevision { get; init; }
}
