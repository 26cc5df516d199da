/*
 * Checks the shipped build by extracting and verifying each catalogue addon's approved package,
 * and by confirming that embedded notices and a game client reference are present. Run points the
 * shared extraction parent at a unique temp folder, restores the previous value and deletes that
 * folder afterwards. It then writes the Report as JSON and returns 0 or 1. Check throws on a
 * manifest load error, a missing payload or a missing approved package. Run turns those, plus I/O
 * and access failures, into a Report with zero counts and the exception message.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using CalreTra.App.Models;
using CalreTra.App.Services;

namespace CalreTra.App;

/// <summary>
/// Checks the shipped build itself: every catalogue addon must have an
/// approved package whose extracted content verifies, and the third-party
/// notices and the game reference must be embedded. The verdict is written
/// as JSON to the report path.
/// </summary>
internal static class PortableSelfCheck
{
    internal static int Run(string reportPath)
    {
        Report report;
        string probe = Path.Combine(Path.GetTempPath(),
            "CalreTra-program-self-check-" + Guid.NewGuid().ToString("N"));
        // ExtractionParent is static shared state, so the old value is kept and put back in
        // finally for later extractions.
        string? previousParent = AddonPayloadSource.ExtractionParent;
        try
        {
            AddonPayloadSource.ExtractionParent = probe;
            report = Check();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            report = new Report(ProgramUpdateService.CurrentVersion.ToString(3),
                ProgramUpdateService.IsSingleFile, 0, 0, 0, false, false, ex.Message);
        }
        finally
        {
            AddonPayloadSource.ExtractionParent = previousParent;
            ProgramUpdateApplier.DeleteFolder(probe);
        }

        // The write sits outside the try, so a failure here reaches the caller instead of becoming
        // a report.
        File.WriteAllText(reportPath, JsonSerializer.Serialize(report, ProgramUpdateApplier.JsonOptions));
        // Exit code is 1 whenever Error is set, including a run whose packages all verified but
        // notices or reference are missing.
        return report.Error is null ? 0 : 1;
    }

    private static Report Check()
    {
        string version = ProgramUpdateService.CurrentVersion.ToString(3);
        string? manifestError = AddonPackageRepository.LoadError;
        if (manifestError is not null)
        {
            throw new InvalidDataException(manifestError);
        }

        bool notices;
        using (Stream? stream = typeof(PortableSelfCheck).Assembly
            .GetManifestResourceStream("CalreTra.ThirdPartyNotices"))
        {
            // A missing resource and an empty one both count as absent.
            notices = stream is not null && stream.Length > 0;
        }

        bool clientReference = ClientVerifyService.Reference.Files.Count > 0;
        using AddonPayloadSource? source = AddonPayloadSource.Open();
        if (source is null)
        {
            throw new InvalidDataException("This build carries no addon files.");
        }

        int packages = 0;
        int files = 0;
        long bytes = 0;
        foreach (AddonDefinition addon in AddonCatalog.All)
        {
            AddonPackageManifest manifest =
                AddonPackageRepository.ApprovedFor(addon.Id) ?? throw new InvalidDataException(
                    addon.Id + " has no approved package.");
            // A throw from VerifyContent skips Release; the probe folder is still removed by Run's
            // finally.
            string folder = source.Prepare(manifest, progress: null);
            AddonPackageManifestService.VerifyContent(manifest, folder);
            source.Release(folder);
            packages++;
            files += manifest.Files.Count;
            bytes += manifest.Files.Sum(file => file.Size);
        }

        return new Report(version, ProgramUpdateService.IsSingleFile, packages, files,
            bytes, notices, clientReference,
            notices && clientReference ? null
                : "The notices or the game reference are missing.");
    }

    internal sealed record Report(string Version, bool SingleFile, int Packages,
        int Files, long Bytes, bool Notices, bool ClientReference, string? Error);
}
