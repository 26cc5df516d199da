/*
 * Manages the window's lifetime. On load it starts game discovery and several background loops
 * that share _realmStatusCancellation's token, then polls the realm itself once a minute until
 * that token is cancelled. Realm status selects both the branding images and the localized status
 * texts and colours. After the first render it reports how a previous self-update ended. On close
 * it hides progress and notices, stops timers, cancels every token source and detaches from
 * language and account events.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using CalreTra.App.Controls;
using CalreTra.App.Localization;
using CalreTra.App.Services;

namespace CalreTra.App;

public partial class MainWindow
{
    /// <summary>
    /// Only an OperationCanceledException raised once the realm token is cancelled is swallowed;
    /// that is how the poll loop ends when the window closes.
    /// </summary>
    private async void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            StartGameDiscovery();
            _newsStarted = true;

            // Start the background loops; the realm probe then repeats every minute.
            NewsLoopAsync(_realmStatusCancellation.Token);
            // These tasks are not awaited, so each loop runs alongside the realm poll below, and
            // all of them end through the same token.
            CountdownLoopAsync(_realmStatusCancellation.Token);
            UpdateLoopAsync(_realmStatusCancellation.Token);
            AccountLoopAsync(_realmStatusCancellation.Token);

            while (!_realmStatusCancellation.IsCancellationRequested)
            {
                // The first status is applied right after start-up, and each later one after a
                // one-minute wait; a cancelled delay leaves the loop through the catch.
                var status = await _realmStatusService.GetStatusAsync(_realmStatusCancellation.Token);
                ApplyRealmStatus(status);

                await Task.Delay(
                    TimeSpan.FromMinutes(1),
                    _realmStatusCancellation.Token);
            }
        }
        catch (OperationCanceledException) when (_realmStatusCancellation.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Swaps the decorative images between their offline and online look.
    /// </summary>
    internal void ApplyRealmStatus(RealmStatus status)
    {
        // An unchanged status returns early, so the branding images are reloaded only when the
        // status actually changes.
        if (_realmStatus == status) return;

        _realmStatus = status;
        var online = status == RealmStatus.Online;
        PlaqueImage.Source = LoadBrandingImage(online ? "plaque-online.png" : "plaque.png");
        FooterCrestImage.Source = LoadBrandingImage(online ? "footer-crest-online.png" : "footer-crest.png");

        ApplyRealmStatusTexts();
    }

    private void ApplyRealmStatusTexts()
    {
        // The default arm covers the checking state and any other value, so an unknown status
        // still gets a text, an icon and a colour.
        var (name, icon, colorHex) = _realmStatus switch
        {
            RealmStatus.Online => ("RealmOnline", FontAwesome.Sharp.IconChar.CircleCheck, "#84AF43"),
            RealmStatus.Offline => ("RealmOffline", FontAwesome.Sharp.IconChar.CircleXmark, "#F06464"),
            RealmStatus.Unavailable => ("RealmUnavailable", FontAwesome.Sharp.IconChar.CircleQuestion, "#D39D37"),
            _ => ("RealmChecking", FontAwesome.Sharp.IconChar.CircleNotch, "#669ABE"),
        };

        var color = (Color)ColorConverter.ConvertFromString(colorHex);
        // The same name yields two keys, for example RealmOffline gives NavRealmOffline here and
        // PlayBarRealmOffline below.
        HomeNavStatusText.Text = Loc.Translate("Nav" + name);
        // The icon and the text share one brush object assigned through the chained assignment.
        HomeNavIcon.Tag = HomeNavStatusText.Tag = NavStatusBrushes.From(color);
        SetPlayBarRealm(icon, color, Loc.Translate("PlayBar" + name));
    }

    private void SetPlayBarRealm(FontAwesome.Sharp.IconChar icon, Color color, string text)
    {
        PlayBarRealmIcon.Icon = icon;
        PlayBarRealmIcon.Foreground = StatusBrush(color);
        PlayBarRealmText.Text = text;
    }

    /// <summary>
    /// Each call creates a new brush.
    /// </summary>
    private static SolidColorBrush StatusBrush(Color color) => new(color);

    /// <summary>
    /// The pack URI loads the image from the application's embedded Assets/Branding resources, not
    /// from disk.
    /// </summary>
    private static BitmapImage LoadBrandingImage(string fileName)
        => new(new Uri($"pack://application:,,,/Assets/Branding/{fileName}", UriKind.Absolute));

    private void MainWindow_OnClosed(object? sender, EventArgs e)
    {
        // Close user-visible progress and notices first.
        EndAddonInstallProgress();
        HideVersionCheckNotice();

        // Stop timers before cancellation so no queued tick or event handler runs
        // against a window whose command state is already being torn down.
        _countdownTimer.Stop();
        _countdownCancellation?.Cancel();
        _gameDiscoveryCancellation?.Cancel();
        _addonScanCancellation?.Cancel();

        Loc.LanguageChanged -= Loc_OnLanguageChanged;
        _accountService.Changed -= AccountServiceChanged;
        // Cancelling the realm token also ends the update loop and makes ShowVersionCheckNotice
        // return early from now on.
        _realmStatusCancellation.Cancel();
        _setupCancellation?.Cancel();
    }

    private void MainWindow_OnContentRendered(object? sender, EventArgs e)
    {
        // Unsubscribing here makes the update report run only on the first render.
        ContentRendered -= MainWindow_OnContentRendered;
        var installed = _updateService.Current.ToString(3);

        // Startup runs on every launch, even though its result is read in only one branch below.
        var startup = _updateService.Startup(Environment.ProcessPath, App.Start.UpdatedToken);
        _replaceProblem = ProgramUpdateService.ReplaceProblem(Environment.ProcessPath, ProgramUpdateService.IsSingleFile);
        // The branches are exclusive, so at most one message shows: a just-finished update, then a
        // failure from this restart, then an unreported earlier failure, then a local start-up
        // error.
        if (App.Start.UpdatedToken is not null)
        {
            // Success is self-evident from the new version number.
            UpdateMessageText.Text = "";
        }
        else if (App.Start.FailedVersion is { } failed)
        {
            ProgramDialog.Show(this,
                Loc.FormatText("UpdateFailedRestarted", failed, UpdateFailureText(App.Start.FailureReason), installed),
                Loc.Translate("WindowTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        else if (!startup.Reported && startup.FailedVersion is { } earlier)
        {
            UpdateMessageText.Text = Loc.FormatText("UpdateFailedEarlier", earlier, UpdateFailureText(startup.FailureReason));
        }
        else if (App.StartupUpdateError is { } localError)
        {
            UpdateMessageText.Text = localError;
        }

        RefreshUpdateStatus();
    }

    /// <summary>Explains the recorded failure without printing an internal value.</summary>
    private static string UpdateFailureText(string? reason)
        => !Enum.TryParse<UpdateFailure>(reason, out var value) || value == UpdateFailure.None
            ? Loc.Translate("UpdateFailureDidNotStart")
            : Loc.Translate("UpdateFailure" + value);

    private async Task UpdateLoopAsync(CancellationToken cancellation)
    {
        try
        {
            // The first check waits 5 seconds after load and repeats every 15 minutes; a cancelled
            // delay ends the loop through the outer catch.
            await Task.Delay(TimeSpan.FromSeconds(5), cancellation);
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    // Passing false keeps automatic rounds from showing the version-check notice.
                    await CheckAndDownloadUpdateAsync(false, cancellation);
                }
                catch (Exception exception) when (exception is HttpRequestException or InvalidDataException)
                {
                    // The failure already shows in the update status; the next round checks again.
                }
                await Task.Delay(TimeSpan.FromMinutes(15), cancellation);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
    }

    private async void CheckUpdates_OnClick(object sender, RoutedEventArgs e)
    {
        // The check has already recorded the error before rethrowing; this handler stops the
        // exception at the click and repaints.
        try { await CheckAndDownloadUpdateAsync(true, CancellationToken.None); }
        catch (HttpRequestException)
        {
            _updateError = Loc.Translate("UpdateOffline");
            RefreshUpdateStatus();
        }
        catch (InvalidDataException ex)
        {
            _updateError = ex.Message;
            RefreshUpdateStatus();
        }
    }

    private void ShowVersionCheckNotice()
    {
        // No notice appears while the window is hidden or after close has started.
        if (!IsVisible || _realmStatusCancellation.IsCancellationRequested) return;

        // Hiding first restarts the timer, so a repeated notice gets a full display period.
        HideVersionCheckNotice();
        VersionCheckNotice.Visibility = Visibility.Visible;
        _versionCheckNoticeTimer.Start();

        // Announce the notice text to screen readers.
        UIElementAutomationPeer
            .CreatePeerForElement(VersionCheckNoticeText)
            ?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    private void HideVersionCheckNotice()
    {
        _versionCheckNoticeTimer.Stop();
        VersionCheckNotice.Visibility = Visibility.Collapsed;
    }
}
