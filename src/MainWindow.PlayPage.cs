/*
 * Builds the play page from the detected client folder and its realmlist, and drives the setup
 * card while a game download runs or after it has finished. RefreshPlayStatus is the single
 * renderer. It resets the card to its compact "client folder" layout and fills the status texts,
 * then hands off to ShowSetupProgress or ShowCompletedSetup, which widen the card and overwrite
 * parts of what it wrote. ShowPlayResult and ApplySetupProgress only store state (a Tag marker,
 * _setup, _setupFinished) and then call RefreshPlayStatus, so every change goes through that one
 * path. DownloadGame_OnClick checks a target folder and starts the setup; RestoreUnfinishedSetup
 * rebuilds progress from a saved folder.
 */
namespace CalreTra.App;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using FontAwesome.Sharp;
using CalreTra.App.Controls;
using Models;
using Services;
using static Localization.Loc;

public partial class MainWindow
{
    // Play page: client detection, realmlist status, the primary Launch button
    // and the game downloader. The downloader creates a fresh WOTLK 3.3.5a client.

    void RefreshPlayStatus()
    {
        // Returns early until the window is initialized and a detection result exists; everything
        // below dereferences _clientDetection without further checks.
        if (!IsInitialized || _clientDetection is null) return;

        RefreshGameFolderPicker();

        bool detected = _clientDetection.IsDetected;
        // The realmlist is only inspected for a detected client, so realmlistInfo is null exactly
        // when detected is false; the null-forgiving use inside the detected branch relies on
        // this.
        RealmlistDetection? realmlistInfo = detected ? _realmlistService.Detect(_clientDetection) : null;
        // Comparing with true turns a missing realmlist result into false instead of null.
        bool realmlistOk = realmlistInfo?.PointsToBralalorServer == true;
        bool playerReady = detected && realmlistOk;
        // The pattern only matches when _setupFinished has a value, and the folder comparison
        // ignores case. For example, a finished setup in C:\Games\WoW counts for a detected client
        // in c:\games\wow.
        bool finished = playerReady && _setupFinished is (var folder, _)
            && string.Equals(folder, _clientDetection.Directory, StringComparison.OrdinalIgnoreCase);

        // These assignments restore the compact layout on every refresh. ShowSetupProgress and
        // ShowCompletedSetup widen the card afterwards, so without this reset a widened card would
        // remain after the setup state is cleared.
        PlaySetupSteps.Visibility = _setup is null ? Visibility.Collapsed : Visibility.Visible;
        PlaySummaryPanel.Visibility = _setup is null ? Visibility.Visible : Visibility.Collapsed;
        PlayStatsPanel.Visibility = Visibility.Collapsed;
        PlayFinishedDownloadButton.Visibility = Visibility.Collapsed;
        PlaySecondContent.Tag = "Compact";
        PlaySecondBox.Padding = new Thickness(18, 12, 18, 12);
        PlayCardHintText.Visibility = Visibility.Visible;
        PlayCardHintText.MaxWidth = 360;
        PlayCardHintText.FontSize = 12;
        PlayCardHintText.LineHeight = 17;
        PlayCardHintText.Margin = new Thickness(0, 0, 0, 10);
        PlayRingPercentPanel.Visibility = Visibility.Collapsed;
        PlayRing.Mode = playerReady ? SetupRingMode.Complete : SetupRingMode.Error;
        PlayRingWarningIcon.Visibility = playerReady ? Visibility.Collapsed : Visibility.Visible;
        // Precedence is: client missing, then server not pointing at Bralalor, then a finished
        // setup for this folder, and otherwise plain ready.
        PlayRingCounterText.Text = Translate(!detected ? "PlayCounterNotReady" : !playerReady ? "PlayCounterServer" : finished ? "PlayCounterAllDone" : "PlayCounterReady");
        PlayRingCounterText.Foreground = StatusBrush(playerReady ? ReadyGreen : Warning);

        PlaySummaryTitleText.Text = Translate(!detected ? "PlayNotReadyTitle" : !playerReady ? "PlayAlmostReadyTitle" : "PlayReadyTitle");

        PlayClientStatusText.Text = detected ? Translate("PlayClientReady") : Translate("PlayClientNotReady");
        PlayClientStatusText.Foreground = StatusBrush(detected ? ReadyGreen : Warning);
        PlayClientPathText.Text = _clientDetection.DisplayPath;
        PlayClientPathText.Foreground = StatusBrush(detected ? ReadyGreen : Muted);

        PlayUseBralalorServerButton.Visibility = Visibility.Collapsed;

        // These defaults are what the bar shows when no client is detected; the detected branch
        // replaces both.
        string clientText = FormatText("PlayBarClientNotReady", _clientDetection.DisplayPath);
        string serverText = Translate("PlayBarLockedClient");

        if (detected)
        {
            var manifest = ClientVerifyService.Reference;
            // Counts reference files whose sizes match in the client folder. With 12 of 14
            // matching, the checked text below turns Warning coloured because the two counts
            // differ.
            int matches = ClientVerifyService.CountMatchingSizes(_clientDetection.Directory, manifest);
            clientText = FormatText("PlayBarClientReady", matches, manifest.Files.Count);

            // The current address is shown only when the realmlist file was found and holds an
            // address; any other state falls back to the generic server hint.
            serverText = realmlistInfo!.State == RealmlistState.Found && realmlistInfo.CurrentRealmlist is { } address
                ? FormatText("PlayBarLockedServer", address)
                : Translate("PlayHintServer");

            PlayCheckedText.Text = FormatText("PlayCheckedFiles", matches, manifest.Files.Count, Size(manifest.TotalSize));
            PlayCheckedText.Foreground = StatusBrush(matches == manifest.Files.Count ? ReadyGreen : Warning);

            if (realmlistOk)
            {
                PlayServerText.Text = FormatText("PlayServerBralalor", BralalorServer.RealmlistAddress);
            }
            else if (realmlistInfo.State == RealmlistState.Found)
            {
                PlayServerText.Text = realmlistInfo.CurrentRealmlist is { } current
                    ? FormatText("PlayServerOtherAddress", current)
                    : Translate("PlayServerNotSet");
                // The switch button is offered only when the file exists but points elsewhere, and
                // only if the built-in Bralalor address itself passes validation.
                PlayUseBralalorServerButton.Visibility =
                    RealmlistService.IsValidAddress(BralalorServer.RealmlistAddress)
                        ? Visibility.Visible
                        : Visibility.Collapsed;
            }
            else
            {
                // For realmlist states other than Found, the service's own message explains the
                // problem.
                PlayServerText.Text = realmlistInfo.Message;
            }

            PlayServerText.Foreground = StatusBrush(realmlistOk ? ReadyGreen : Warning);
        }
        else
        {
            PlayCheckedText.Text = PlayServerText.Text = "—";
            PlayCheckedText.Foreground = PlayServerText.Foreground = StatusBrush(Muted);
        }

        // The card returns to one column here; the setup views stretch it to three.
        Grid.SetColumnSpan(PlaySecondBox, 1);
        PlayDownloadBox.Visibility = Visibility.Visible;
        PlayStopButton.Visibility = Visibility.Collapsed;
        PlaySecondBox.Header = Translate("PlayLabelClientFolder");
        PlayCardHintText.Text = Translate(detected ? "PlayClientFolderSelectedHint" : "PlayClientFolderNotDetectedHint");
        PlaySecondButton.Content = Translate("ButtonChangeFolder");
        PlayDownloadHintText.Text = Translate(detected ? "PlayDownloadExistingHint" : "PlayDownloadNotDetectedHint");
        PlayDownloadSizeHintText.Text = FormatText("PlayDownloadSizeHint", Size(GameSetupPlan.DownloadBytes));

        LaunchGameButton.IsEnabled = playerReady;
        SetPlayBarClient(clientText, detected);

        // The label and visibility follow the same choice PlayBarAction_OnClick makes: choose a
        // folder when nothing is detected, otherwise switch the server, shown only while the
        // switch button is.
        PlayBarActionButton.Content = Translate(!detected ? "PlayBarChangeFolder" : "PlayUseBralalorServer");
        PlayBarActionButton.Visibility = !detected || PlayUseBralalorServerButton.Visibility == Visibility.Visible
            ? Visibility.Visible
            : Visibility.Collapsed;

        // ShowPlayResult sets the "Result" tag so this refresh leaves its message untouched. The
        // tag is cleared right after, so the next refresh rewrites the message as usual.
        if (PlayLaunchMessageText.Tag as string != "Result")
        {
            InlineAlert.Set(PlayLaunchMessageText, false);
            PlayLaunchMessageText.ToolTip = null;
            // Message precedence: the server hint while not ready, then the cleanup or size notice
            // for a finished setup, otherwise the ready hint.
            PlayLaunchMessageText.Text =
                !playerReady ? serverText :
                finished ? _setupCleanupPending
                    ? Translate("PlayHintSetupCleanupPending")
                    : FormatText("PlayHintSetupFinished", Size(_setupFinished!.Value.Size)) :
                Translate("PlayHintReady");
            SetPlayBarReason(playerReady, playerReady ? Muted : Warning);
        }
        PlayLaunchMessageText.Tag = null;

        // A running setup takes precedence over the completed view; both run last so they can
        // overwrite the compact defaults set above.
        if (_setup is { } setup)
            ShowSetupProgress(setup, playerReady);
        else if (finished)
            ShowCompletedSetup();

        RefreshGameAccessGuidance();
    }

    // The play toolbar above the page: the client report, the reason for the
    // primary button, and that button itself.
    void SetPlayBarClient(string text, bool good)
    {
        PlayBarClientText.Text = text;
        PlayBarClientText.Foreground = StatusBrush(Body);
        PlayBarClientIcon.Icon = good ? IconChar.CircleCheck : IconChar.TriangleExclamation;
        PlayBarClientIcon.Foreground = StatusBrush(good ? ReadyGreen : Warning);
    }

    /// <summary>
    /// The icon follows good, while the text colour is passed separately so callers can pair a
    /// warning icon with muted text.
    /// </summary>
    void SetPlayBarReason(bool good, Color textColor)
    {
        PlayBarReasonIcon.Icon = good ? IconChar.CircleCheck : IconChar.TriangleExclamation;
        PlayBarReasonIcon.Foreground = StatusBrush(good ? ReadyGreen : Warning);

        // Leave an error banner untouched; a game error must not be recoloured.
        if (!InlineAlert.IsError(PlayLaunchMessageText))
            PlayLaunchMessageText.Foreground = StatusBrush(textColor);
    }

    void PlayBarAction_OnClick(object sender, RoutedEventArgs e)
    {
        // Mirrors the label choice in RefreshPlayStatus, so the button does what its text says.
        if (_clientDetection?.IsDetected == true)
            PlayUseBralalorServer_OnClick(sender, e);
        else
            ChooseClientFolder_OnClick(sender, e);
    }

    // Writes the Bralalor server into realmlist.wtf.
    void PlayUseBralalorServer_OnClick(object sender, RoutedEventArgs e)
    {
        // When BralalorServer.RealmlistAddress is null, an empty string is passed and Configure
        // decides the outcome. This path is normally only reachable after IsValidAddress accepted
        // the address.
        var result = _realmlistService.Configure(_clientDetection!, BralalorServer.RealmlistAddress ?? "");
        // The other refreshes keep the remaining pages and the navigation in step with the
        // rewritten realmlist.
        ShowPlayResult(result.Succeeded,
            result.Succeeded ? Translate("PlayServerSwitched") : result.Message);
        RefreshToolsStatus();
        RefreshBackupsStatus();
        RefreshNavStatus();
    }

    // Keeps the outcome visible when the realmlist refresh re-renders the page.
    void ShowPlayResult(bool succeeded, string message)
    {
        // The order matters. The tag must be set before the refresh so the message is not
        // replaced, and ShowResult runs afterwards so its text and style win.
        PlayLaunchMessageText.Tag = "Result";
        RefreshPlayStatus();
        ShowResult(PlayLaunchMessageText, succeeded, message);
        SetPlayBarReason(succeeded, succeeded ? Good : Warning);
    }

    void ShowSetupProgress(GameSetupProgress setup, bool clientReady)
    {
        // Counts only the leading run of Done steps. With states Done, Done, Active, Done, Waiting
        // this gives 2, and the counter below shows step 3.
        int completed = setup.Steps.TakeWhile(step => step.State == SetupStepState.Done).Count();

        PlaySetupSteps.Visibility = Visibility.Visible;
        PlaySummaryPanel.Visibility = Visibility.Collapsed;
        PlayStatsPanel.Visibility = Visibility.Visible;

        PlayRingPercentPanel.Visibility = Visibility.Visible;
        PlayRingWarningIcon.Visibility = Visibility.Collapsed;
        PlayRing.Mode = SetupRingMode.Progress;
        // Values are capped below 100 so a running setup never looks complete. The text floors
        // first, so 99.7 shows as 99.
        PlayRing.Percent = Math.Min(99.9, setup.Percent);
        PlayRingPercentText.Text = FormatText("PlayPercent", Math.Min(99d, Math.Floor(setup.Percent)));
        PlayRingCaptionText.Text = Translate(setup.Paused ? "PlayRingPaused" : "PlayRingSetup");
        PlayRingCounterText.Text = FormatText("PlayCounterStep", Math.Min(completed + 1, GameSetupPlan.StepCount), GameSetupPlan.StepCount);
        PlayRingCounterText.Foreground = new SolidColorBrush(
            Color.FromRgb(0xC6, 0xA9, 0x61));

        // Row i displays step i; the loop is bounded by the number of rows.
        for (int i = 0; i < _setupRows.Length; i++)
            _setupRows[i].Apply(setup.Steps[i].State, setup.Steps[i].Percent, setup.Paused);

        Grid.SetColumnSpan(PlaySecondBox, 3);
        PlayDownloadBox.Visibility = Visibility.Collapsed;
        PlayStopButton.Visibility = Visibility.Visible;
        PlaySecondBox.Header = Translate("PlayLabelDownload");
        PrepareWideProgressCard();

        // Every step can be Done while _setup still exists. The bar then turns indeterminate
        // unless paused, and the hint switches to the finishing text.
        bool finishingLastStep = setup.Steps.All(step => step.State == SetupStepState.Done);
        double overall = Math.Min(99, Math.Floor(setup.Percent));
        PlayOverallPercentText.Text = FormatText("PlayPercent", overall);
        PlayOverallLabelText.Text = Translate("PlayOverallProgress");
        PlayOverallProgressBar.Value = Math.Min(99.9, setup.Percent);
        // Precedence is: failure, then pause, then the verifying look, then running.
        PlayOverallProgressBar.Appearance = _setupFailed
            ? ProgressAppearance.Error
            : setup.Paused
                ? ProgressAppearance.Paused
            : completed >= 4 || finishingLastStep
                ? ProgressAppearance.Verifying
                : ProgressAppearance.Running;
        PlayOverallProgressBar.IsIndeterminate = finishingLastStep && !setup.Paused;
        PlayDownloadedText.Text = FormatText("PlayDownloadedOf", Size(setup.DownloadedBytes), Size(GameSetupPlan.DownloadBytes));
        PlaySpeedText.Text = setup.Paused ? Translate("PlayPaused") : setup.BytesPerSecond is { } bytesPerSecond ? $"{Size((long)bytesPerSecond)}/s" : "";
        // Time left is rounded to whole minutes with a floor of 1. For example, 20 seconds rounds
        // to 0 and is shown as 1.
        PlayTimeLeftText.Text = setup.Paused || setup.TimeLeft is not { } timeLeft ? "" : FormatText("PlayAboutMinutes", Math.Max(1, (int)Math.Round(timeLeft.TotalMinutes)));
        PlaySetupFolderText.Text = FormatText("PlaySetupTarget", _setupFolder ?? "—");
        PlayCardHintText.Text = _setupMessage ?? Translate(finishingLastStep ? "PlayFinishingSetup" : "PlaySetupHint");
        // The hint text is always filled, because it also serves as the bar's tooltip, but it is
        // visible only when a setup message exists.
        PlayCardHintText.Visibility = _setupMessage is null ? Visibility.Collapsed : Visibility.Visible;
        InlineAlert.Set(PlayCardHintText, _setupFailed);
        PlayOverallProgressBar.ToolTip = PlayCardHintText.Text;
        PlaySecondButton.Content = Translate(setup.Paused ? "ButtonContinue" : "ButtonPause");

        // A client that is already playable keeps the play bar RefreshPlayStatus produced.
        // Otherwise the bar switches to download state and Launch stays locked.
        if (clientReady) return;

        LaunchGameButton.IsEnabled = false;
        // Passing true gives a green-styled report, and the icon and its colour are then replaced
        // with the download icon.
        SetPlayBarClient(FormatText("PlayBarSetup", overall), true);
        PlayBarClientIcon.Icon = IconChar.Download;
        PlayBarClientIcon.Foreground = StatusBrush(Color.FromRgb(0xE0, 0xAE, 0x50));
        PlayBarActionButton.Visibility = Visibility.Collapsed;
        PlayLaunchMessageText.Text = Translate("PlayHintLocked");
        InlineAlert.Set(PlayLaunchMessageText, false);
        SetPlayBarReason(false, Muted);
    }

    /// <summary>
    /// Undoes the compact values RefreshPlayStatus applies at its start. The hint is collapsed
    /// here, and callers decide whether to show it again.
    /// </summary>
    void PrepareWideProgressCard()
    {
        PlaySecondContent.Tag = "Wide";
        PlaySecondBox.Padding = new Thickness(18, 4, 18, 4);
        PlayCardHintText.Visibility = Visibility.Collapsed;
        PlayCardHintText.MaxWidth = double.PositiveInfinity;
        PlayCardHintText.FontSize = 11;
        PlayCardHintText.LineHeight = 15;
        PlayCardHintText.Margin = new Thickness(0, 0, 0, 6);
    }

    /// <summary>
    /// Only reached when finished is true, which requires _setupFinished to have a value, so the
    /// null-forgiving access below holds.
    /// </summary>
    void ShowCompletedSetup()
    {
        Grid.SetColumnSpan(PlaySecondBox, 3);
        PlayDownloadBox.Visibility = Visibility.Collapsed;
        PlaySecondBox.Header = Translate("PlaySetupCompletedTitle");
        PlayStatsPanel.Visibility = Visibility.Visible;
        PrepareWideProgressCard();

        PlayOverallLabelText.Text = Translate("PlaySetupCompletedTitle");
        PlayOverallPercentText.Text = FormatText("PlayPercent", 100);
        PlayOverallProgressBar.Value = 100;
        PlayOverallProgressBar.IsIndeterminate = false;
        PlayOverallProgressBar.Appearance = ProgressAppearance.Complete;
        PlayDownloadedText.Text = FormatText("PlayVerifiedFiles", GameSetupPlan.ClientFiles);
        PlaySpeedText.Text = PlayTimeLeftText.Text = "";
        PlaySetupFolderText.Text = FormatText("PlaySetupTarget", _setupFinished!.Value.Folder);
        PlayCardHintText.Text = Translate("PlaySetupCompletedHint");
        PlayOverallProgressBar.ToolTip = PlayCardHintText.Text;
        PlaySecondButton.Content = Translate("ButtonChangeFolder");
        PlayFinishedDownloadButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Because finished defaults to null, a plain progress update clears any completed state and
    /// always resets the cleanup flag before re-rendering.
    /// </summary>
    internal void ApplySetupProgress(GameSetupProgress setup, (string Folder, long Size)? finished = null)
    {
        _setup = setup;
        _setupFinished = finished;
        _setupCleanupPending = false;
        RefreshPlayStatus();
        RefreshNavStatus();
    }

    /// <summary>
    /// Resumes the display for a setup folder saved from a previous run. A saved folder without an
    /// unfinished setup is forgotten.
    /// </summary>
    void RestoreUnfinishedSetup()
    {
        string? folder = AppSettings.LoadSetupFolder();
        if (folder is null) return;
        if (!GameSetupService.HasUnfinishedSetup(folder))
        {
            AppSettings.SaveSetupFolder(null);
            return;
        }

        _setupFolder = folder;
        long downloaded = GameSetupService.DownloadedBytes(folder);
        // Download progress is measured against the full download size used on this page.
        double downloadedFraction = downloaded / (double)GameSetupPlan.DownloadBytes;
        // Overall percent equals the download step's weight times the fraction.
        double downloadWeight = GameSetupPlan.StepRanges[1].High;
        // The first two steps get the same download fraction and the rest wait. For example, if
        // the download step's range ended at 60 and half the bytes were present, the overall
        // percent would be 30.
        List<(SetupStepState, double)> steps =
            [(SetupStepState.Active, Math.Min(100, downloadedFraction * 100)),
             (SetupStepState.Active, Math.Min(100, downloadedFraction * 100)),
             (SetupStepState.Waiting, 0), (SetupStepState.Waiting, 0), (SetupStepState.Waiting, 0)];
        ApplySetupProgress(new GameSetupProgress(
            downloadWeight * downloadedFraction,
            steps,
            downloaded, null, null, true));
    }

    void DownloadGame_OnClick(object sender, RoutedEventArgs e)
    {
        // Only one setup runs at a time: while a setup folder is set, the click is ignored.
        if (_setupFolder is not null) return;
        var dialog = new OpenFolderDialog
        {
            Title = Translate("DialogChooseSetupFolder"),
            Multiselect = false,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        };
        if (dialog.ShowDialog(this) != true) return;
        string selected = Path.GetFullPath(dialog.FolderName);
        // A folder already named World of Warcraft 3.3.5a is used as is, even with a trailing
        // separator; otherwise that name is appended, so picking D:\Games targets D:\Games\World
        // of Warcraft 3.3.5a.
        string gameFolder = Path.GetFileName(Path.TrimEndingDirectorySeparator(selected))
            .Equals("World of Warcraft 3.3.5a", StringComparison.OrdinalIgnoreCase)
            ? selected
            : Path.Combine(selected, "World of Warcraft 3.3.5a");
        try
        {
            // A non-empty target is refused unless it holds an unfinished setup, which lets an
            // interrupted download continue in place.
            if (Directory.Exists(gameFolder) && Directory.EnumerateFileSystemEntries(gameFolder).Any() &&
                !GameSetupService.HasUnfinishedSetup(gameFolder))
            {
                ProgramDialog.Show(this, FormatText("SetupFolderNotEmpty", gameFolder), Translate("SetupConfirmTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var drive = new DriveInfo(Path.GetPathRoot(gameFolder)!);
            // Bytes already downloaded are subtracted. For example, 20 GB required with 5 GB
            // present needs 15 GB free on the drive.
            long missingBytes = GameSetupService.RequiredSpace - GameSetupService.DownloadedBytes(gameFolder);
            if (drive.AvailableFreeSpace < missingBytes)
            {
                ProgramDialog.Show(this, FormatText("SetupNotEnoughSpace", drive.Name, Size(missingBytes), Size(drive.AvailableFreeSpace)),
                    Translate("SetupConfirmTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Failures while inspecting the folder or drive are shown as a warning, and no setup
            // starts.
            ProgramDialog.Show(this, ex.Message, Translate("SetupConfirmTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Nothing is stored unless the user confirms the download dialog with OK.
        if (ProgramDialog.ShowGameDownload(this, gameFolder, GameSetupPlan.DownloadBytes,
                GameSetupService.RequiredSpace,
                GameSetupPlan.ClientBytes) != MessageBoxResult.OK) return;
        // The folder is stored and saved before the setup starts, so the guard at the top blocks a
        // second start and RestoreUnfinishedSetup can pick it up after a restart.
        _setupFolder = gameFolder;
        AppSettings.SaveSetupFolder(gameFolder);
        RunSetupAsync();
    }
}
