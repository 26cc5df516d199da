/*
 * Runs the program's self-update check and shows its state. CheckAndDownloadUpdateAsync serves
 * both the background loop and the manual button, and the _updateChecking flag makes an
 * overlapping call return the last result instead of starting a second download. The download
 * progress, last check, ready flag, error text and replace problem live in fields.
 * RefreshUpdateStatus reads them to pick the status texts, icon, colour, progress bar look and
 * which buttons are enabled. Because it recomputes everything from those fields on every call, it
 * can be called from anywhere after a field changes.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;

using CalreTra.App.Controls;
using CalreTra.App.Localization;
using CalreTra.App.Services;

namespace CalreTra.App;

public partial class MainWindow
{
    /// <summary>
    /// Checks the release feed and, when a newer release is available,
    /// downloads and stages it.
    /// </summary>
    private async Task<UpdateCheck> CheckAndDownloadUpdateAsync(
        bool manual,
        CancellationToken cancellation)
    {
        // An overlapping call returns the previous result, or a NotPublished placeholder when no
        // check has finished yet.
        if (_updateChecking)
        {
            if (manual) ShowVersionCheckNotice();
            return _updateCheck ?? new UpdateCheck(UpdateCheckStatus.NotPublished, null);
        }

        _updateChecking = true;
        // The 220 ms pulse repaints the status during manual checks only, and it is stopped in
        // finally.
        var pulse = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        pulse.Tick += (_, _) => RefreshUpdateStatus();
        if (manual) pulse.Start();
        try
        {
            // Clearing the download first makes the bar start in the indeterminate checking look.
            _updateDownload = null;
            RefreshUpdateStatus();
            // Progress<T> is created on the UI thread, so each report is posted back to it and may
            // update fields and controls directly.
            var progress = new Progress<UpdateDownloadProgress>(value =>
            {
                // The next line passes the difference between the reported cumulative count and
                // _updateReceived; for example, 1,000 reported against 400 recorded passes 600.
                _updateDownload = (value.Received, value.Size);
                // The failed-download bar keeps the last cumulative count.
                AddUpdateReceived(value.Received - Interlocked.Read(ref _updateReceived));
                RefreshUpdateStatus();
            });

            var check = await _updateService.CheckAndDownloadAsync(progress, cancellation);
            _updateCheck = check;
            // A staged package only marks the update ready for now; the recheck below can turn
            // that back to false if the program cannot replace itself.
            _updateReady = check.Staged is not null;
            _updateError = null;

            if (_updateReady) RecheckStagedUpdate();

            // A manual check that leaves nothing to install shows the notice, so the click always
            // gets visible feedback.
            if (manual && check.Status != UpdateCheckStatus.Available && !_updateReady)
            {
                ShowVersionCheckNotice();
            }
            return check;
        }
        catch (HttpRequestException)
        {
            _updateError = Loc.Translate("UpdateOffline");
            if (manual) ShowVersionCheckNotice();
            // The error is recorded before rethrowing so the status shows it; the callers decide
            // whether to retry or stop.
            throw;
        }
        catch (InvalidDataException exception)
        {
            _updateError = exception.Message;
            if (manual) ShowVersionCheckNotice();
            throw;
        }
        finally
        {
            // The flag, pulse and download progress are reset on every exit path before the final
            // repaint.
            _updateChecking = false;
            pulse.Stop();
            _updateDownload = null;
            RefreshUpdateStatus();
        }
    }

    /// <summary>
    /// Rechecks that this program can replace itself, so a staged update shows as ready, or as
    /// available with the problem.
    /// </summary>
    private void RecheckStagedUpdate()
    {
        _replaceProblem = ProgramUpdateService.ReplaceProblem(Environment.ProcessPath, ProgramUpdateService.IsSingleFile);
        // A staged update counts as ready only when no replace problem was found.
        _updateReady = _replaceProblem is null;
    }

    private void RefreshUpdateStatus()
    {
        // Returns before the XAML controls exist.
        if (!IsInitialized) return;
        ProgramVersionText.Text = Loc.FormatText("UpdateInstalledVersion", _updateService.Current.ToString(3));
        ProgramVersionText.ToolTip = Loc.FormatText("ProgramVersion", _updateService.Current.ToString(3));
        HeaderProgramVersionText.Text = "v" + _updateService.Current.ToString(3);
        var feed = _updateCheck?.Feed;
        // An unknown total of zero shows 0.
        var percent = _updateDownload is { Total: > 0 } progress
            ? Math.Clamp(100d * progress.Received / progress.Total, 0d, 100d)
            : 0d;
        // Once every byte has arrived, the payload is being verified.
        var downloadIndeterminate = _updateChecking
            && _updateDownload is { Total: > 0 } finished && finished.Received >= finished.Total;
        // The first matching state wins: checking (verifying, downloading, or still checking),
        // then an error unless ready, then never checked, up to date, not published, failed,
        // ready, replace problem, earlier failure, and finally a plain available update; for
        // example, 50 MB of 200 MB received shows 25 percent.
        var (status, detail, icon, color) = _updateChecking
            ? downloadIndeterminate
                ? (
                    Loc.Translate("UpdateVerifyingTitle"),
                    Loc.Translate("UpdateVerifyingDetail"),
                    FontAwesome.Sharp.IconChar.CircleNotch,
                    Neutral
                )
                : _updateDownload is { } download
                    ? (
                        Loc.FormatText("UpdateDownloadingTitle", feed?.Version),
                        Loc.FormatText("UpdateDownloadProgress", Math.Round(percent), Loc.Size(Math.Max(0, download.Received)), Loc.Size(download.Total)),
                        FontAwesome.Sharp.IconChar.Download,
                        Warning
                    )
                    : (Loc.Translate("UpdateChecking"), Loc.Translate("UpdateCheckingDetail"), FontAwesome.Sharp.IconChar.CircleNotch, Neutral)
            : _updateError is not null && !_updateReady
                ? (Loc.Translate("UpdateCheckFailedTitle"), _updateError, FontAwesome.Sharp.IconChar.TriangleExclamation, Warning)
                : _updateCheck is null
                    ? (Loc.Translate("UpdateIdleTitle"), Loc.Translate("UpdateNotChecked"), FontAwesome.Sharp.IconChar.CircleInfo, Muted)
                : _updateCheck.Status == UpdateCheckStatus.UpToDate
                    ? (Loc.Translate("UpdateUpToDate"), Loc.Translate("UpdateAutomaticChecks"), FontAwesome.Sharp.IconChar.CircleCheck, Good)
                : _updateCheck.Status == UpdateCheckStatus.NotPublished
                    ? (Loc.Translate("UpdateNoneTitle"), Loc.Translate("UpdateNotPublished"), FontAwesome.Sharp.IconChar.CircleInfo, Muted)
                : _updateCheck.Status == UpdateCheckStatus.Failed
                    ? (
                        Loc.Translate("UpdateCheckFailedTitle"),
                        _updateCheck.Error ?? Loc.Translate("UpdateOffline"),
                        FontAwesome.Sharp.IconChar.TriangleExclamation,
                        Warning
                    )
                    : _updateReady
                        ? (
                            Loc.FormatText("UpdateReadyTitle", feed?.Version),
                            _updateError ?? Loc.Translate("UpdateReadyDetail"),
                            FontAwesome.Sharp.IconChar.CircleCheck,
                            ReadyGreen
                        )
                        : _replaceProblem is not null
                            ? (Loc.FormatText("UpdateAvailable", feed?.Version), _replaceProblem, FontAwesome.Sharp.IconChar.TriangleExclamation, Warning)
                            : _updateCheck.PreviouslyFailed
                                ? (
                                    Loc.FormatText("UpdateAvailable", feed?.Version),
                                    Loc.FormatText("UpdateAvailableFailedBefore", feed?.Version),
                                    FontAwesome.Sharp.IconChar.TriangleExclamation,
                                    Warning
                                )
                                : (
                                    Loc.FormatText("UpdateAvailable", feed?.Version),
                                    Loc.Translate("UpdateAutomaticDownload"),
                                    FontAwesome.Sharp.IconChar.Download,
                                    Neutral
                                );

        var available = _updateCheck?.Status == UpdateCheckStatus.Available;
        HeaderUpdateButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        HeaderUpdateButton.Content = available ? Loc.FormatText("HeaderUpdateAvailable", feed?.Version) : "";
        UpdateStatusText.Text = status;
        UpdateDetailText.Text = detail;
        // The detail is styled as an alert only when no check is running and either an error is
        // stored or the last check failed.
        InlineAlert.Set(UpdateDetailText, !_updateChecking
            && (_updateError is not null || _updateCheck?.Status == UpdateCheckStatus.Failed));
        UpdateStateIcon.Icon = icon;
        UpdateStateIcon.Foreground = StatusBrush(color);
        RefreshReleaseHistory(feed);
        // A failed download keeps the bar visible in its error look unless a staged update is
        // ready anyway.
        var failedProgress = _updateError is not null
            && !_updateChecking && !_updateReady;
        UpdateProgressBar.Visibility = _updateChecking || _updateReady || failedProgress
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateProgressBar.Appearance = _updateReady
            ? ProgressAppearance.Complete
            : failedProgress
                ? ProgressAppearance.Error
                : downloadIndeterminate || (_updateChecking && _updateDownload is null)
                    ? ProgressAppearance.Verifying
                    : ProgressAppearance.Running;
        UpdateProgressBar.IsIndeterminate = _updateChecking && !_updateReady && (_updateDownload is null || downloadIndeterminate);
        // After a failure the bar shows the kept byte count against the feed size; for example, 30
        // MB of 120 MB shows 25.
        UpdateProgressBar.Value = _updateReady
            ? 100
            : failedProgress && feed?.Size > 0
                ? Math.Clamp(100d * Interlocked.Read(ref _updateReceived) / feed.Size, 0d, 100d)
                : downloadIndeterminate ? 0d : percent;
        // Applying also waits for add-on installs and client maintenance to finish, and the
        // tooltip explains only the add-on case.
        ApplyUpdateButton.IsEnabled = _updateReady && !_updateChecking && !_addonsInstalling && !_clientMaintenance;
        ApplyUpdateButton.ToolTip = _updateReady && _addonsInstalling ? Loc.Translate("UpdateWaitForAddons") : null;
        // Checking stays disabled while a check runs, although an overlapping call would return
        // early in any case.
        CheckUpdatesButton.IsEnabled = !_updateChecking;
        RefreshNavStatus();
    }
}
