/*
 * Carries the outcome of preparing the game client and any cleanup failure left behind;
 * CleanupWarning builds a localised message naming the path and error, plus the log location when
 * one exists.
 */
using CalreTra.App.Localization;

namespace CalreTra.App.Services;

/// <summary>Outcome of preparing a healthy launch client.</summary>
internal sealed record GameSetupResult(
    bool Succeeded,
    bool Paused,
    string Message,
    long FreedBytes = 0,
    string? CleanupPath = null,
    string? CleanupError = null,
    string? DiagnosticPath = null)
{
    public bool CleanupPending => CleanupError is not null;

    /// <summary>
    /// Gives an empty string unless an error is set; CleanupPath is then assumed non-null.
    /// </summary>
    public string CleanupWarning => !CleanupPending ? "" :
        Loc.FormatText("SetupCleanupWarning", CleanupPath!, CleanupError!) +
        (DiagnosticPath is null ? "" : "\n\n" + Loc.FormatText("SetupLogLocation", DiagnosticPath));
}
