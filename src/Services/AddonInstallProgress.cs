/*
 * Turns per-file byte counts into progress within a phase and across a whole install. Files
 * returns a stateful callback that adds each hashed file's weight and reports its share of the
 * phase's total work, and Fraction maps that share into the phase's band of the overall bar.
 * Notify keeps observer exceptions away from the work being reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalreTra.App.Models;

namespace CalreTra.App.Services;

internal sealed record AddonStageProgress(AddonInstallPhase Phase, double Fraction);
internal sealed record AddonBatchProgress(string Name, AddonInstallPhase Phase, int Completed, int Total, double Percent, bool Finished = false, int Failures = 0);

internal static class AddonInstallProgress
{
    /// <summary>
    /// Each file weighs at least 64 KiB, e.g. 10 bytes plus 1 MiB totals 1114112; the floor of 1
    /// prevents division by zero for an empty list.
    /// </summary>
    internal static double Work(IEnumerable<AddonPackageFile> files) => Math.Max(1, files.Sum(static file => (double)Math.Max(64 * 1024, file.Size)));

    internal static void Notify<T>(Action<T>? observer, T value)
    {
        // Observer failures other than OutOfMemoryException are swallowed.
        try { observer?.Invoke(value); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
    }

    internal static Action<long> Files(AddonInstallPhase phase, IReadOnlyList<AddonPackageFile> files, Action<AddonStageProgress>? observer)
    {
        // done is captured by the returned lambda, so each call to Files starts a fresh count and
        // reports 0 immediately.
        double done = 0, total = Work(files);
        Notify(observer, new AddonStageProgress(phase, 0));
        return size =>
        {
            done += Math.Max(64 * 1024, size);
            // Clamping keeps extra or unplanned files from pushing the fraction past 1.
            Notify(observer, new AddonStageProgress(phase, Math.Clamp(done / total, 0, 1)));
        };
    }

    /// <summary>
    /// Maps a phase fraction onto the whole install. Unlisted phases report 0.
    /// </summary>
    internal static double Fraction(AddonStageProgress progress)
    {
        (double start, double end) = progress.Phase switch
        {
            AddonInstallPhase.Extracting => (0.00, 0.20),
            AddonInstallPhase.VerifyingPackage => (0.20, 0.35),
            AddonInstallPhase.CheckingExisting => (0.35, 0.45),
            AddonInstallPhase.Copying => (0.45, 0.65),
            AddonInstallPhase.VerifyingStaging => (0.65, 0.80),
            AddonInstallPhase.BackingUp => (0.80, 0.82),
            AddonInstallPhase.Activating => (0.82, 0.84),
            AddonInstallPhase.VerifyingInstalled => (0.84, 0.99),
            AddonInstallPhase.Finishing => (0.99, 1.00),
            _ => (0, 0)
        };
        // E.g. Copying at 0.5 maps to 0.45 + 0.20 × 0.5 = 0.55.
        return start + (end - start) * Math.Clamp(progress.Fraction, 0, 1);
    }
}
