/*
 * Records one addon install: version, package revision, content hash, transaction, install time,
 * owned folders, files and preserved folders, tagged with a schema version.
 */
namespace CalreTra.App.Models;

internal sealed record AddonInstallRecord(
    int SchemaVersion,
    string AddonId,
    string AddonVersion,
    int PackageRevision,
    string ContentSha256,
    string TransactionId,
    DateTimeOffset InstalledAt,
    IReadOnlyList<string> OwnedFolders,
    IReadOnlyList<AddonPackageFile> Files,
    IReadOnlyList<AddonPreservedFolder> PreservedFolders)
{
    public int? LegacyRevision { get; init; }
}
