/*
 * Builds a sorted, hashed inventory of the files under an addon's folders and uses it to classify
 * an install against the approved package manifest and any install record. ReadFiles walks each
 * requested folder depth-first, refusing links at the root, at its ancestors and at every entry,
 * and produces forward-slash relative paths with sizes and SHA-256 hex digests. Detect reads the
 * union of the package's and the record's owned folders, counts missing, extra and changed files,
 * and combines those counts with the folder-level result from AddonDetectionService to choose a
 * state. Read, parse and validation failures collapse into a ContentUnavailable result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using CalreTra.App.Localization;
using CalreTra.App.Models;

namespace CalreTra.App.Services;

/// <summary>Reads materialized addon bytes using the package's separate root and owned-folder scopes.</summary>
internal static class AddonContentInspection
{
    /// <summary>
    /// Hashes every file under the given folders of root and returns them sorted by ordinal path,
    /// so the list can be fingerprinted and compared in sequence. <paramref name="fileRead"/> hears
    /// the size of each file once it has been hashed.
    /// </summary>
    internal static IReadOnlyList<AddonPackageFile> ReadFiles(string root, IEnumerable<string> folders, CancellationToken cancellation = default, Action<long>? fileRead = null)
    {
        // Making root absolute first means the ancestor walk reaches the real volume root and
        // GetRelativePath below works on absolute paths.
        root = Path.GetFullPath(root);
        // Walk the whole ancestor chain back to the volume root: a link above the root must stop the read
        // just as one inside it does.
        for (DirectoryInfo ancestor = new(root); ancestor is not null; ancestor = ancestor.Parent)
        {
            if (ancestor.Exists)
            {
                AddonPackageManifestService.RejectLink(ancestor.FullName);
            }
        }

        List<AddonPackageFile> files = [];
        // Folder names that differ only in case are read once, so the same files cannot enter the
        // list twice.
        foreach (string folder in folders.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Each folder name goes through the manifest's path check before it is joined to root.
            AddonPackageManifestService.ValidatePath(folder, directory: true);
            string directory = Path.Combine(root, folder);
            // A file sitting where an owned folder should be is an error, not a skip.
            if (File.Exists(directory))
            {
                throw new InvalidDataException(Loc.FormatText("InstallFolderIsFile", folder));
            }
            // An absent folder adds nothing; Detect sees its files through the missing count
            // instead.
            if (!Directory.Exists(directory))
            {
                continue;
            }
            // An explicit stack replaces recursion, so entries are hashed in no particular order;
            // the sort at the end restores a fixed order.
            Stack<string> pending = [];
            pending.Push(directory);
            while (pending.TryPop(out string? current))
            {
                cancellation.ThrowIfCancellationRequested();
                // Entries were already checked before being pushed, but the top folder is first
                // checked here.
                AddonPackageManifestService.RejectLink(current);
                foreach (string path in Directory.EnumerateFileSystemEntries(current))
                {
                    cancellation.ThrowIfCancellationRequested();
                    AddonPackageManifestService.RejectLink(path);
                    if (Directory.Exists(path))
                    {
                        pending.Push(path);
                        continue;
                    }
                    // Paths are relative to root, so they start with the folder name; backslashes
                    // become '/', e.g. "Foo\Core\a.lua" becomes "Foo/Core/a.lua".
                    string relative = Path.GetRelativePath(root, path).Replace('\\', '/');
                    using FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // Size and digest come from the same open stream, which is shared only for
                    // reading while it is hashed.
                    files.Add(new(relative, input.Length, Convert.ToHexString(SHA256.HashData(input))));
                    // Progress is reported after the file is hashed, and Notify swallows observer
                    // failures so they cannot break the read.
                    AddonInstallProgress.Notify(fileRead, input.Length);
                }
            }
        }
        // Ordinal sorting makes the result independent of enumeration order, which the fingerprint
        // and the record comparison in Detect depend on.
        files.Sort((left, right) => StringComparer.Ordinal.Compare(left.Path, right.Path));
        return files;
    }

    internal static string Snapshot(IReadOnlyList<AddonPackageFile> files) => AddonPackageManifestService.Fingerprint(files);

    internal static AddonDetection Detect(string root, AddonDefinition addon, CancellationToken cancellation = default)
    {
        try
        {
            // With no approved package the throw lands in the catch below and yields
            // ContentUnavailable.
            AddonPackageManifest package = AddonPackageRepository.ApprovedFor(addon.Id) ?? throw new InvalidDataException(Loc.Translate("AddonPackageUnavailable"));
            AddonInstallRecord? record = AddonPackageInstallService.ReadExistingRecord(root, addon.Id);
            string addons = Path.Combine(root, "Interface", "AddOns");
            // Including the record's folders means files left in a folder the package no longer
            // owns still count as extra.
            IReadOnlyList<AddonPackageFile> actual = ReadFiles(addons, package.OwnedFolders.Union(record?.OwnedFolders ?? [], StringComparer.OrdinalIgnoreCase), cancellation);
            string actualSnapshot = Snapshot(actual);
            // Duplicate paths differing only in case make ToDictionary throw ArgumentException,
            // which is caught as ContentUnavailable.
            Dictionary<string, AddonPackageFile> expected = package.Files.ToDictionary(static file => file.Path, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, AddonPackageFile> current = actual.ToDictionary(static file => file.Path, StringComparer.OrdinalIgnoreCase);
            int missing = expected.Keys.Count(path => !current.ContainsKey(path));
            int extra = current.Keys.Count(path => !expected.ContainsKey(path));
            // Only files present on both sides count as changed; a size or digest mismatch counts,
            // and digests compare ignoring case.
            int changed = expected.Values.Count(file => current.TryGetValue(file.Path, out AddonPackageFile? installed)
                && (file.Size != installed.Size || !file.Sha256.Equals(installed.Sha256, StringComparison.OrdinalIgnoreCase)));

            AddonDetection detection = new AddonDetectionService().Detect(root, addon);
            bool physicalFolder = package.OwnedFolders.Any(folder => Directory.Exists(Path.Combine(addons, folder)));
            // The record is admitted only when the disk list equals the recorded list element by
            // element and in the same order.
            bool recordAdmitted = record is not null
                && Enumerable.SequenceEqual(actual, record.Files);
            // Precedence: a record that no longer matches disk wins, then an older record
            // revision, then an exact package match; e.g. a matching record at revision 3 against
            // package revision 4 gives UpdateAvailable; otherwise the folder-level state decides.
            AddonState state = record is not null && !recordAdmitted ? AddonState.ModifiedFiles
                : record is not null && record.PackageRevision < package.PackageRevision ? AddonState.UpdateAvailable
                : changed == 0 && extra == 0 && missing == 0 ? AddonState.Installed
                : !physicalFolder ? detection.State
                : detection.State == AddonState.PartiallyInstalled ? AddonState.PartiallyInstalled
                : AddonState.DifferentVersion;
            // The package revision is claimed only when files match it exactly; without an
            // admitted record or exact match it stays null.
            int? installedRevision = recordAdmitted ? record!.PackageRevision : state == AddonState.Installed ? package.PackageRevision : null;
            string status = state switch
            {
                AddonState.Installed => Loc.Translate("AddonFilesMatch"),
                AddonState.UpdateAvailable => Loc.Translate("AddonUpdateAvailable"),
                AddonState.ModifiedFiles => Loc.Translate("AddonModifiedFiles"),
                AddonState.DifferentVersion => Loc.Translate("AddonDifferentFiles"),
                _ => detection.Status
            };
            // The recorded addon version is preferred over the version read from the table of
            // contents.
            string? detectedVersion = record?.AddonVersion ?? detection.InstalledVersion;
            return new(state, status, detectedVersion, installedRevision, package.PackageRevision,
                changed, missing, extra, actualSnapshot, record is not null, physicalFolder,
                state is AddonState.ModifiedFiles ? Loc.Translate("AddonModifiedBlocked") : null,
                record?.LegacyRevision ?? (state is AddonState.Installed ? package.LegacyRevision : null),
                package.LegacyRevision);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or System.Text.Json.JsonException or ArgumentException or InvalidDataException)
        {
            // Failures keep the exception message for display but report no counts or snapshot.
            return new(AddonState.ContentUnavailable, Loc.Translate("AddonContentUnavailable"), null, null, null, 0, 0, 0, null,
                false, false, Loc.FormatText("AddonReadProblem", exception.Message), null, null);
        }
    }
}
