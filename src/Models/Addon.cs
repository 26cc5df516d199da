/*
 * Immutable records describe add-on packages: the archive a package comes from, each file in it,
 * and how an add-on stands on this client, including revisions and counts of changed, missing and
 * added files.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace CalreTra.App.Models;

/// <summary>
/// Records where a package's archive comes from, with its root, SHA-256 string and an optional
/// review date.
/// </summary>
internal sealed record AddonPackageSource(
    string Kind,
    string Reference,
    string ArchiveRoot,
    string ArchiveSha256,
    DateOnly? ArchiveReviewedOn,
    string Evidence);

/// <summary>
/// One packaged file, recorded by path, byte size and SHA-256 string.
/// </summary>
internal sealed record AddonPackageFile(
    string Path,
    long Size,
    string Sha256);

/// <summary>How an add‑on stands on this client.</summary>
public sealed record AddonDetection(
    AddonState State,
    string Status,
    string? InstalledVersion = null,
    int? InstalledRevision = null,
    int? AvailableRevision = null,
    int ChangedFiles = 0,
    int MissingFiles = 0,
    int AddedFiles = 0,
    string? Snapshot = null,
    bool Managed = false,
    bool HasFolders = false,
    string? Detail = null,
    int? InstalledLegacyRevision = null,
    int? AvailableLegacyRevision = null);
