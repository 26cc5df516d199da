using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using CalreTra.App.Models;

namespace CalreTra.App.Services;

/// <summary>
/// Packs approved addon packages into the archive that a release embeds, and extracts a
/// package from that archive again.
/// </summary>
internal static class AddonPayloadArchive
{
    internal const string ResourceName = "CalreTra.AddonPayload.zip";

    /// <summary>
    /// Fixed, so the archive's bytes are a function of its contents. Two builds of one shipping
    /// set are the same artifact, which is what makes the checksums elsewhere meaningful.
    /// </summary>
    private static readonly DateTimeOffset EntryTime = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    internal sealed record PackResult(int Packages, int Files, long Bytes);

    internal static PackResult Write(
        IEnumerable<AddonPackageManifest> packages,
        string sourceRoot,
        Stream output)
    {
        // Materialised once, so the checks and the packing below see the same packages even when
        // the sequence can only be enumerated once.
        var shippable = packages.ToArray();
        foreach (var package in shippable)
        {
            // Only the exact, case-sensitive state "approved" ships; any other value, including a
            // differently cased one, stops the whole archive.
            if (package.State != "approved")
            {
                throw new InvalidDataException(
                    $"{package.AddonId} r{package.PackageRevision} is not approved and cannot be shipped.");
            }
            try
            {
                // Checks each file against its recorded size and checksum before anything is
                // written, so a mismatch leaves no partial archive behind.
                AddonPackageManifestService.VerifyContent(package, sourceRoot, null);
            }
            catch (InvalidDataException ex)
            {
                // Prefixes the package and revision so the failure names which package is at
                // fault.
                throw new InvalidDataException($"{package.AddonId} r{package.PackageRevision}: {ex.Message}", ex);
            }
        }

        // Ordinal order, so the archive is the same bytes whatever the filesystem returns first.
        var files = shippable
            .SelectMany(package => package.Files)
            .OrderBy(file => file.Path, StringComparer.Ordinal)
            .ToArray();
        // Compared ignoring case because two paths differing only in case would collide on a
        // case-insensitive filesystem at extraction time.
        if (files.Select(file => file.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Length)
        {
            throw new InvalidDataException("Two packages claim the same file.");
        }

        var source = Path.GetFullPath(sourceRoot);
        // leaveOpen keeps the caller's stream usable; disposing the archive here writes the
        // central directory, so the stream is complete only after this block.
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var file in files)
            {
                var entry = archive.CreateEntry(file.Path, CompressionLevel.SmallestSize);
                // Without the fixed time each entry would carry the packing time and the bytes
                // would differ between builds.
                entry.LastWriteTime = EntryTime;
                using var destination = entry.Open();
                using var input = new FileStream(
                    Path.Combine(source, file.Path.Replace('/', Path.DirectorySeparatorChar)),
                    FileMode.Open, FileAccess.Read, FileShare.Read);
                input.CopyTo(destination);
            }
        }
        // The byte count comes from the manifests' recorded sizes, which VerifyContent has just
        // checked against the files on disk.
        return new PackResult(shippable.Length, files.Length, files.Sum(file => file.Size));
    }

    /// <summary>
    /// Copies every file of <paramref name="package"/> out of <paramref name="archive"/> into
    /// <paramref name="targetRoot"/>.
    /// </summary>
    /// <remarks>
    /// Each entry must exist and have the size the manifest records before it is extracted, must
    /// land inside the target folder, and after writing must match the manifest's size and
    /// SHA-256 checksum.
    /// </remarks>
    internal static void Extract(
        ZipArchive archive,
        AddonPackageManifest package,
        string targetRoot,
        Action<long>? fileCompleted = null)
    {
        var target = Path.GetFullPath(targetRoot);
        foreach (var file in package.Files)
        {
            var entry = archive.GetEntry(file.Path)
                ?? throw new InvalidDataException(
                    package.AddonId + ": " + file.Path + " is missing from the program's addon files.");
            // Checked before extracting so a mismatched entry is refused without writing anything.
            if (entry.Length != file.Size)
            {
                throw new InvalidDataException(
                    package.AddonId + ": " + file.Path + " has an unexpected size in the program's addon files.");
            }
            var destination = Path.GetFullPath(Path.Combine(
                target, file.Path.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator stops a sibling such as "target-x" from passing as inside
            // "target", and also refuses a path that resolves to the target folder itself.
            if (!destination.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw new InvalidDataException(package.AddonId + ": " + file.Path + " is outside the package folder.");
            }
            // Entries can sit in subfolders that do not exist yet in a fresh target.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // CreateNew fails on an existing file, so two manifest entries for one path, or reuse
            // of a non-empty folder, raise an error instead of overwriting.
            using (var input = entry.Open())
            using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                input.CopyTo(output);
            }

            // Re-reading the file as written checks what actually landed on disk, not what the
            // archive reported.
            using var written = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (written.Length != file.Size
                || Convert.ToHexString(SHA256.HashData(written)) != file.Sha256)
            {
                throw new InvalidDataException(
                    package.AddonId + ": " + file.Path + " does not match its approved checksum.");
            }
            // Progress is reported only after the file passes its checks.
            AddonInstallProgress.Notify(fileCompleted, file.Size);
        }
    }
}
