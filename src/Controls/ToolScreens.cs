/*
 * Builds two WPF tool dialogs in code: a game-file screen that checks a client folder against a
 * manifest, repairs it from another folder or hands off to a download, and an add-on history list.
 * ToolScreenStyle supplies the shared text, brush and button factories that both use. The check
 * screen runs file work on a background task, and the single CancellationTokenSource held in its
 * field marks a run as active. While that field is set, the Check button stops the run, other
 * actions are ignored and closing the dialog is deferred until the run ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using CalreTra.App.Localization;
using CalreTra.App.Models;
using CalreTra.App.Services;

namespace CalreTra.App.Controls;

internal static class ToolScreenStyle
{
    /// <summary>
    /// An unparseable color string makes the converter throw, so only valid color text should be
    /// passed here.
    /// </summary>
    internal static SolidColorBrush Brush(string color) =>
        new((Color)ColorConverter.ConvertFromString(color));

    /// <summary>
    /// Line height scales with font size, so the default 13 gives 19.5; top sets only the upper
    /// margin, which spaces stacked blocks.
    /// </summary>
    internal static TextBlock Text(string text, double size = 13, double top = 0) => new()
    {
        Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap,
        Foreground = Brush("#D1C4AD"), Margin = new Thickness(0, top, 0, 0), LineHeight = size * 1.5
    };

    /// <summary>
    /// FindResource throws if the style key is absent from application resources; the 10-unit right
    /// margin separates buttons placed side by side.
    /// </summary>
    internal static Button Button(string label, bool primary, double width) => new()
    {
        Content = label, MinWidth = width, Height = 34, Margin = new Thickness(0, 0, 10, 0),
        Style = (Style)Application.Current.FindResource(
            primary ? "GoldActionButton" : "WebOutlineButton")
    };
}

/// <summary>Local game-file status, verification and guided repair screen.</summary>
internal sealed class GameFileCheckScreen
{
    private readonly WowClientDetection client;
    private readonly ClientManifest manifest;
    private readonly ClientVerifyService verifier;
    private readonly ScrollViewer differenceScroll;
    internal ProgramDialog Dialog { get; }
    internal GameFileStatusPanel StatusPanel { get; } = new();
    private readonly TextBlock differences = ToolScreenStyle.Text("", 12, 0);
    private readonly StackPanel recovery = new();
    private readonly Button check = ToolScreenStyle.Button(Loc.Translate("FilesCheck"), false, 150);
    private readonly Button download = ToolScreenStyle.Button(Loc.Translate("FilesDownload"), true, 180);
    private readonly Button repair = ToolScreenStyle.Button(Loc.Translate("FilesRepair"), false, 170);
    private readonly Border actionFooter;
    private readonly ScrollViewer resultScroll;
    /// <summary>
    /// Fixed at construction; after every run the download button is re-enabled only according to
    /// this value.
    /// </summary>
    private readonly bool allowDownload;
    /// <summary>
    /// Set only by RequestDownload just before closing, so the owner can read it after the dialog
    /// closes to learn that a download was chosen.
    /// </summary>
    internal bool DownloadRequested { get; private set; }
    private LuminousProgress progress => StatusPanel.Progress;
    /// <summary>
    /// Non-null only while RunAsync is working; the click handlers, RequestDownload,
    /// ChooseRepairAsync and the Closing handler all treat it as the busy flag.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Last check outcome, cleared to null after a caught exception; repair is offered only when it
    /// succeeded but was incomplete.
    /// </summary>
    private ClientCheckResult? result;
    /// <summary>
    /// Set when a close is attempted mid-run, so the finally block in RunAsync closes the dialog
    /// once the work stops.
    /// </summary>
    private bool closeWhenFinished;

    internal GameFileCheckScreen(Window owner, WowClientDetection client,
        ClientManifest? manifest = null, ClientVerifyService? verifier = null,
        bool allowDownload = true)
    {
        this.client = client;
        // A null manifest falls back to the reference manifest, and a null verifier to a new
        // service.
        this.manifest = manifest ?? ClientVerifyService.Reference;
        this.verifier = verifier ?? new ClientVerifyService(new WowClientService());
        this.allowDownload = allowDownload;
        StackPanel header = new() { Margin = new Thickness(0, 0, 0, 24) };
        TextBlock directory = ToolScreenStyle.Text(client.Directory ?? "", 13);
        directory.FontFamily = new FontFamily("Consolas");
        header.Children.Add(directory);
        header.Children.Add(ToolScreenStyle.Text(Loc.FormatText("FilesIntro",
            this.manifest.Files.Count), 13, 12));
        StatusPanel.Show(GameFileState.Unchecked, Loc.Translate("FilesReadyHint"),
            Loc.FormatText("FilesCount", this.manifest.Files.Count));
        header.Children.Add(StatusPanel);
        StatusPanel.SetAction(check);

        StackPanel body = new();
        differenceScroll = new ScrollViewer { Content = differences, MaxHeight = 140,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
        body.Children.Add(differenceScroll);
        TextBlock downloadIntro = ToolScreenStyle.Text(Loc.Translate("FilesDownloadIntro"), 13, 14);
        downloadIntro.FontWeight = FontWeights.SemiBold;
        recovery.Children.Add(downloadIntro);
        recovery.Children.Add(ToolScreenStyle.Text(Loc.FormatText("FilesDownloadHint",
            Loc.Size(GameSetupPlan.DownloadBytes), Loc.Size(GameSetupService.RequiredSpace)), 12, 3));
        recovery.Children.Add(ToolScreenStyle.Text(Loc.Translate("FilesRepairHint"), 12, 12));
        body.Children.Add(recovery);
        WrapPanel filesButtons = new() { HorizontalAlignment = HorizontalAlignment.Center };
        filesButtons.Children.Add(download);
        filesButtons.Children.Add(repair);
        Dialog = ProgramDialog.CreateTool(owner, Loc.Translate("FilesTitle"), body, filesButtons, header);
        // The cast assumes CreateTool places the button panel directly inside a Border; that
        // border is kept so UpdateRecovery can hide the whole footer.
        actionFooter = (Border)filesButtons.Parent;
        resultScroll = (ScrollViewer)Dialog.FindName("BodyScroll");
        // The recovery text and footer start hidden, so only the header shows until a check finds
        // differences.
        UpdateRecovery(false);

        download.IsEnabled = allowDownload;
        download.ToolTip = Loc.Translate(allowDownload ? "FilesDownloadIntro" : "FilesDownloadPending");
        // Lets the pending-download tooltip appear even while the button is disabled.
        ToolTipService.SetShowOnDisabled(download, true);
        repair.IsEnabled = false;

        check.Click += async (_, _) =>
        {
            // A second click during a run cancels it instead of starting another.
            if (cancellation != null) { cancellation.Cancel(); return; }
            await RunAsync();
        };
        repair.Click += async (_, _) => await ChooseRepairAsync();
        download.Click += (_, _) => RequestDownload();
        // File work must never be left running after this window disappears.
        Dialog.Closing += (_, e) =>
        {
            if (cancellation == null) return;
            // The close is refused while work runs; the run's finally block closes the dialog
            // after cancellation takes effect.
            e.Cancel = true;
            closeWhenFinished = true;
            cancellation.Cancel();
        };
    }

    internal void UpdateRecovery(bool visible)
    {
        // Recovery text, footer and body scroll are shown or hidden together.
        recovery.Visibility = actionFooter.Visibility = visible
            ? Visibility.Visible : Visibility.Collapsed;
        resultScroll.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    internal void RequestDownload()
    {
        if (cancellation != null || !allowDownload) return;
        DownloadRequested = true; Dialog.Close();
    }

    private async Task ChooseRepairAsync()
    {
        // Repair needs a successful but incomplete last check, e.g. one reporting missing files,
        // and no run in progress.
        if (cancellation != null || result is not { Succeeded: true, IsComplete: false })
            return;
        OpenFolderDialog source = new()
        {
            Title = Loc.Translate("FilesSource"), Multiselect = false
        };
        if (source.ShowDialog(Dialog) != true) return;
        string selected = source.FolderName;
        // The user must confirm the repair of the client directory from the chosen folder before
        // anything is written.
        if (ProgramDialog.ShowRepair(Dialog, client.Directory, selected) != MessageBoxResult.OK)
            return;
        await RunAsync(selected);
    }

    /// <summary>
    /// With no source this only checks; with a source it repairs first and then checks the result.
    /// </summary>
    private async Task RunAsync(string? source = null)
    {
        using CancellationTokenSource stop = new(); cancellation = stop;
        check.Content = Loc.Translate("FilesStop"); repair.IsEnabled = false;
        download.IsEnabled = false;
        GameFileState activeState = source == null
            ? GameFileState.Checking : GameFileState.Repairing;
        UpdateRecovery(source != null);
        StatusPanel.Show(activeState, "",
            Loc.FormatText("FilesCountRatio", 0, manifest.Files.Count));
        differences.Text = ""; differenceScroll.Visibility = Visibility.Collapsed;
        progress.Value = 0; progress.Appearance = ProgressAppearance.Verifying;
        progress.Visibility = Visibility.Visible;
        Progress<ClientDownloadProgress> reports = new(value =>
        {
            // Progress posts reports through the context captured at construction, and this
            // comparison drops reports arriving after this run has ended.
            if (cancellation != stop) return;
            // A zero total would divide by zero, so it shows 0%.
            progress.Value = value.FilesTotal == 0
                ? 0 : 100.0 * value.FilesDone / value.FilesTotal;
            StatusPanel.Show(activeState, "", Loc.FormatText("FilesCountRatio", value.FilesDone,
                value.FilesTotal));
        });
        try
        {
            ClientRepairResult? repaired = null;
            // Task.Run keeps the blocking file work off the UI thread; repaired is assigned inside
            // the closure and read afterwards.
            result = await Task.Run(() =>
            {
                if (source != null)
                {
                    repaired = verifier.Repair(client, manifest, source, reports, stop.Token);
                    // A failed repair becomes a failed check result carrying the repair message,
                    // and the check is skipped.
                    if (!repaired.Succeeded)
                        return new ClientCheckResult(false, 0, Array.Empty<string>(),
                            Array.Empty<string>(), repaired.Message);
                }
                return verifier.Check(client, manifest, reports, stop.Token);
            });
            cancellation = null;
            // Cancellation is tested before success, so a stopped run shows Stopped even if a
            // result came back.
            if (stop.IsCancellationRequested)
            {
                StatusPanel.Show(GameFileState.Stopped, Loc.Translate("FilesStopped"), ""); return;
            }
            if (!result.Succeeded)
            { StatusPanel.Show(GameFileState.Error, Loc.FormatText("FilesFailed", result.Message), ""); return; }
            // Example: 2 missing and 3 different files produce the differences summary with those
            // two counts.
            string summary = result.IsComplete ? Loc.Translate("FilesMatchingHint")
                : Loc.FormatText("FilesDifferencesSummary", result.Missing.Count, result.Different.Count);
            // After a repair, a second line adds how many files were repaired and how many remain
            // unresolved.
            if (repaired != null) summary += "\n" + Loc.FormatText("FilesRepairSummary",
                repaired.Repaired, repaired.Unresolved.Count);
            // A complete result shows Repaired when a repair ran and Matching otherwise.
            if (result.IsComplete) StatusPanel.Show(repaired == null
                ? GameFileState.Matching : GameFileState.Repaired, summary,
                Loc.FormatText("FilesCountRatio", result.Matching, manifest.Files.Count));
            else StatusPanel.Show(GameFileState.Differences, summary,
                Loc.FormatText("FilesCountRatio", result.Matching, manifest.Files.Count));
            // Missing files are listed before differing ones, one "path — label" line each.
            differences.Text = string.Join("\n", result.Missing.Select(path =>
                    $"{path} — {Loc.Translate("FilesMissing")}")
                .Concat(result.Different.Select(path =>
                    $"{path} — {Loc.Translate("FilesDifferent")}")));
            differenceScroll.Visibility = string.IsNullOrEmpty(differences.Text)
                ? Visibility.Collapsed : Visibility.Visible;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or InvalidOperationException or System.Security.SecurityException)
        {
            // Clearing result keeps repair disabled after a failure.
            cancellation = null; result = null;
            StatusPanel.Show(GameFileState.Error, Loc.FormatText("FilesFailed", e.Message), "");
        }
        finally
        {
            cancellation = null; progress.Visibility = Visibility.Collapsed;
            // Runs after the early returns too; repair is offered only for an uncancelled,
            // successful, incomplete check.
            bool repairAvailable = !stop.IsCancellationRequested
                && result is { Succeeded: true, IsComplete: false };
            check.Content = Loc.Translate("FilesCheckAgain");
            repair.IsEnabled = repairAvailable;
            UpdateRecovery(repairAvailable);
            download.IsEnabled = allowDownload;
            // Completes a deferred close; the Closing handler now finds no active run and lets it
            // proceed.
            if (closeWhenFinished) Dialog.Close();
        }
    }
}

internal static class AddonHistoryScreen
{
    /// <summary>
    /// Checks are ordered: legacy revision 1 wins for every add-on, then Questie uses its revision
    /// number, e.g. 3 gives "HistoryQuestie3". Unmatched entries fall back to Snapshot when not
    /// approved, Approved at package revision 2, otherwise Initial.
    /// </summary>
    internal static string SummaryKey(AddonPackageManifest item)
    {
        if (item.LegacyRevision is 1) return "HistoryDL1";
        if (item.AddonId == "questie" && item.LegacyRevision is {} revision)
            return "HistoryQuestie" + revision;
        if (item.LegacyRevision is 2 && item.AddonId == "acp") return "HistoryACP";
        if (item.LegacyRevision is 2 && item.AddonId == "bagnon") return "HistoryBagnon";
        if (item.LegacyRevision is 2 && item.AddonId == "gearscore") return "HistoryGearscore";
        if (item.LegacyRevision is 2 && item.AddonId == "postal") return "HistoryPostal";
        // Applies at package revision 2 whatever the legacy revision, unless an earlier rule
        // matched.
        if (item.AddonId == "ratingbuster" && item.PackageRevision == 2) return "HistoryRating";
        return item.State != "approved" ? "HistorySnapshot"
            : item.PackageRevision == 2 ? "HistoryApproved" : "HistoryInitial";
    }

    internal static ProgramDialog Create(Window owner, AddonDefinition addon)
    {
        StackPanel body = new();
        body.Children.Add(ToolScreenStyle.Text(Loc.Translate("HistoryIntro")));
        body.Children.Add(ToolScreenStyle.Text(Loc.Translate("AddonDLMeaning"), 12, 7));
        IReadOnlyList<AddonPackageManifest> history =
            AddonPackageRepository.HistoryFor(addon.Id);
        // Entries are listed in reverse order, so the last history item, marked current, appears
        // first; an empty history adds no rows and never evaluates history[^1].
        foreach (AddonPackageManifest item in history.Reverse())
        {
            StackPanel row = new() { Margin = new Thickness(0, 14, 0, 0) };
            DockPanel line = new();
            // Entries without a legacy revision get the localized pre-DL label instead of "DL"
            // plus a number.
            string edition = item.LegacyRevision is {} revision
                ? "DL" + revision : Loc.Translate("AddonPreDL");
            // The date pattern and culture are fixed per app language instead of following the
            // system culture.
            TextBlock date = ToolScreenStyle.Text(item.CapturedOn.ToString(
                Loc.Language == AppLanguage.Czech ? "d. M. yyyy" : "MMM d, yyyy",
                Loc.Language == AppLanguage.Czech
                    ? System.Globalization.CultureInfo.GetCultureInfo("cs-CZ")
                    : System.Globalization.CultureInfo.GetCultureInfo("en-GB")), 11);
            date.Margin = new Thickness(10, 2, 0, 0);
            DockPanel.SetDock(date, Dock.Right);
            line.Children.Add(date);
            TextBlock title = ToolScreenStyle.Text(item.AddonVersion + " · " + edition, 15);
            title.FontWeight = FontWeights.SemiBold;
            // Only the last history entry gets the green title and the current note; other
            // unapproved entries get the review note.
            if (item == history[^1]) title.Foreground = ToolScreenStyle.Brush("#9CC55E");
            line.Children.Add(title); row.Children.Add(line);
            if (item == history[^1])
                row.Children.Add(ToolScreenStyle.Text(Loc.Translate("HistoryCurrent"), 11, 2));
            else if (item.State != "approved")
                row.Children.Add(ToolScreenStyle.Text(Loc.Translate("HistoryReview"), 11, 2));
            row.Children.Add(ToolScreenStyle.Text(Loc.Translate(SummaryKey(item)), 12, 3));
            // The tooltip shows the package revision and the comma-joined authors.
            row.ToolTip = $"r{item.PackageRevision} · " + string.Join(", ", item.Authors);
            body.Children.Add(row);
        }
        body.Children.Add(ToolScreenStyle.Text(Loc.Translate("HistoryOlderHint"), 11, 18));
        WrapPanel historyActions = new() { HorizontalAlignment = HorizontalAlignment.Center };
        Button historyClose = ToolScreenStyle.Button(Loc.Translate("DialogClose").ToUpperInvariant(),
            false, 150);
        historyActions.Children.Add(historyClose);
        ProgramDialog dialog = ProgramDialog.CreateTool(owner,
            Loc.FormatText("HistoryTitle", addon.Id == "questie" ? "Questie" : addon.Name), body,
            historyActions);
        historyClose.Click += (_, _) => dialog.Close();
        return dialog;
    }
}
