/*
 * Summarizes a batch addon install as per-addon outcome rows, counting installed rows against the
 * expected total and rendering a localized message.
 */
using CalreTra.App.Localization;

namespace CalreTra.App.Models;

internal sealed record AddonOutcomeRow(string Name, string Version, string Edition, AddonOutcome Outcome, string Message);

internal sealed record AddonBatchResult(int Total, IReadOnlyList<AddonOutcomeRow> Rows, string? Error = null)
{
    public int Installed => Rows.Count(row => row.Outcome == AddonOutcome.Installed);
    public bool Succeeded => Error is null && Installed == Total;

    /// <summary>
    /// A set Error replaces the whole summary; otherwise rows not installed show their own message.
    /// </summary>
    public string ToMessage() => Error ?? Loc.FormatText("InstallSummary", Installed, Total) + "\n\n" + string.Join(
        "\n", Rows.Select(row => row.Outcome == AddonOutcome.Installed
            ? Loc.FormatText("InstallLineInstalled", row.Name, row.Version)
            : row.Name + ": " + row.Message));
}
