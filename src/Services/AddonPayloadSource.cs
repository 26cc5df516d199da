using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using CalreTra.App.Models;

namespace CalreTra.App.Services;

/// <summary>
/// Where the addon packages come from, decided once per run: the folder bundled next to the
/// program when one exists (development), otherwise the archive embedded in the program (a
/// release). One source, so one installation cannot mix a half-checked checkout with a release.
/// </summary>
internal sealed class AddonPayloadSource : IDisposable
{
    private const string AssemblyName = "CalreTra.AddonPackages";

    /// <summary>
    /// Settable so another location can be supplied in place of the folder beside the program.
    /// </summary>
    internal static string AdjacentRoot { get; set; } =
        Path.Combine(AppContext.BaseDirectory, "AddonPackages");

    internal static string ExtractionParent { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CalreTra-program", "AddonPackages");

    internal static Func<Stream?> OpenArchive { get; set; } = OpenEmbedded;

    /// <summary>
    /// An extraction a failed exit could not remove is never read back. Only extractions older
    /// than this are swept, so a younger one that may belong to another running instance stays.
    /// </summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromDays(1);

    private readonly ZipArchive? _archive;
    /// <summary>
    /// Folders this instance created; only these are deleted by Release and Dispose.
    /// </summary>
    private readonly List<string> _extracted = [];

    private AddonPayloadSource(ZipArchive? archive)
    {
        _archive = archive;
    }

    internal static AddonPayloadSource? Open()
    {
        // The presence of the folder alone decides the source; the embedded archive is then never
        // opened.
        if (Directory.Exists(AdjacentRoot))
        {
            return new AddonPayloadSource(null);
        }
        var stream = OpenArchive();
        if (stream is null)
        {
            return null;
        }
        try
        {
            // Only reached when an embedded archive exists, so development runs never sweep.
            RemoveStaleExtractions();
            return new AddonPayloadSource(new ZipArchive(stream, ZipArchiveMode.Read));
        }
        catch (InvalidDataException)
        {
            // A stream that is not a valid zip is treated as having no payload rather than as an
            // error.
            stream.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Opens and immediately disposes a source, so each call repeats the check, and for the
    /// embedded archive also the stale sweep.
    /// </summary>
    internal static bool IsAvailable
    {
        get
        {
            using var source = Open();
            return source is not null;
        }
    }

    /// <summary>
    /// A folder the installer can copy from for the length of the install. For the embedded
    /// payload that is a fresh extraction, checked against the package's manifest, and removed
    /// by <see cref="Release"/> at the end of the install.
    /// </summary>
    internal string Prepare(
        AddonPackageManifest package,
        Action<AddonStageProgress>? progress = null)
    {
        // This payload is local, so work on it is complete when it is first read. Reporting
        // it as such keeps both payload sources in one progress language.
        if (_archive is null)
        {
            AddonInstallProgress.Notify(progress,
                new AddonStageProgress(AddonInstallPhase.Extracting, 1));
            return AdjacentRoot;
        }

        // A new random folder per call means CreateNew in Extract never meets an earlier file, and
        // concurrent instances never share a folder.
        var folder = Path.Combine(ExtractionParent,
            "CalreTra-program-" + Guid.NewGuid().ToString("N"));
        // Recorded before extracting, so a failed extraction's partial folder is still removed by
        // Release or Dispose.
        _extracted.Add(folder);
        try
        {
            AddonPayloadArchive.Extract(_archive, package, folder,
                AddonInstallProgress.Files(AddonInstallPhase.Extracting,
                    package.Files, progress));
        }
        catch (InvalidDataException ex)
        {
            // Keeps the original message inside the localised text and the original exception as
            // the inner one.
            throw new InvalidDataException(Localization.Loc.FormatText("InstallPayloadDamaged", ex.Message), ex);
        }
        return folder;
    }

    internal void Release(string folder)
    {
        // Ignores folders it did not create, including AdjacentRoot, so the development folder is
        // never deleted.
        if (!_extracted.Remove(folder))
        {
            return;
        }
        TryDelete(folder);
    }

    public void Dispose()
    {
        foreach (var folder in _extracted)
        {
            TryDelete(folder);
        }
        _extracted.Clear();
        _archive?.Dispose();
    }

    private static Stream? OpenEmbedded()
    {
        try
        {
            // A missing or unloadable payload assembly means no embedded payload, not a failure.
            var assembly = System.Reflection.Assembly.Load(AssemblyName);
            return assembly.GetManifestResourceStream(AddonPayloadArchive.ResourceName);
        }
        catch (Exception ex) when (ex is FileNotFoundException or FileLoadException or BadImageFormatException)
        {
            return null;
        }
    }

    private static void RemoveStaleExtractions()
    {
        try
        {
            if (!Directory.Exists(ExtractionParent))
            {
                return;
            }
            foreach (var folder in Directory.EnumerateDirectories(ExtractionParent))
            {
                // Creation time, not last write, decides age, so a folder older than one day is
                // removed even if it was written recently.
                if (DateTime.UtcNow - Directory.GetCreationTimeUtc(folder) <= StaleAfter)
                {
                    continue;
                }
                TryDelete(folder);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The sweep is best effort; this install works without it.
        }
    }

    private static void TryDelete(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort; a later run sweeps the leftover once it is stale.
        }
    }
}
