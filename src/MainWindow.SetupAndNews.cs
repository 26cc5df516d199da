/*
 * Drives the game-client setup run, the play-tab launch controls, the news feed on the home page
 * and the game-folder picker for the main window. RunSetupAsync hands the folder in _setupFolder
 * to the setup service and feeds its progress back into the window. On success it saves the folder
 * as the client folder and configures the realmlist. StopSetup_OnClick clears _setupFolder before
 * cancelling, so a run that finishes afterwards leaves the state alone. LoadNewsAsync shows cached
 * cards per language, fetches fresh items under its own linked cancellation source and then loads
 * thumbnails, and NewsLoopAsync repeats it on a timer.
 */
using FontAwesome.Sharp;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Threading;
using CalreTra.App.Controls;
using CalreTra.App.Localization;
using CalreTra.App.Models;
using CalreTra.App.Services;
using CalreTra.App.ViewModels;
using Microsoft.Win32;

namespace CalreTra.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns at once when no setup folder is chosen or a run is already in flight, because
        /// _setupTask being non-null marks an active run and a second call would start a concurrent
        /// one.
        /// </summary>
        private async Task RunSetupAsync()
        {
            var folder = _setupFolder;
            if (folder == null || _setupTask != null) return;
            _setupMessage = null;
            _setupFailed = false;
            _setupCancellation = new CancellationTokenSource();
            // Progress<T> posts each update to the synchronization context captured here. The
            // _setupFolder check drops late updates that arrive after StopSetup_OnClick has
            // abandoned the run.
            var progress = new Progress<GameSetupProgress>(update =>
            {
                if (_setupFolder != null) ApplySetupProgress(update);
            });
            // Resumes from the last known progress when there is one. Otherwise it builds a fresh
            // state with GameSetupPlan.StepCount steps, each Waiting at 0.
            var initial = _setup ?? new GameSetupProgress(0,
                new System.Collections.ObjectModel.ReadOnlyCollection<(SetupStepState, double)>(
                    new List<(SetupStepState, double)>(Enumerable.Repeat((SetupStepState.Waiting, 0d), GameSetupPlan.StepCount))),
                0, null, null, false);
            // Clears Paused before the first report so the window shows the run as active straight
            // away.
            ApplySetupProgress(initial with { Paused = false });
            _setupTask = _setupService.RunAsync(folder, progress, _setupCancellation.Token, _updateService.ResolveGameSetupMirrorAsync);
            GameSetupResult result;
            try { result = await _setupTask; }
            finally { _setupTask = null; _setupCancellation.Dispose(); _setupCancellation = null; }
            // A null folder here means the user stopped the setup while it ran. StopSetup_OnClick
            // then does its own cleanup, so the result is ignored.
            if (_setupFolder == null) return;
            if (result.Succeeded)
            {
                _setupFolder = null;
                // Clearing the saved setup folder keeps the finished setup from being offered
                // again, and the folder becomes the remembered client folder.
                AppSettings.SaveSetupFolder(null);
                AppSettings.SaveClientFolder(folder);
                var detection = _wowClientService.Validate(folder);
                // A null realmlist address is passed as an empty string, and the outcome decides
                // which diagnostic event is recorded.
                var realmlist = _realmlistService.Configure(detection, BralalorServer.RealmlistAddress ?? "");
                var diagnostic = SetupDiagnostics.Record(
                    realmlist.Succeeded ? "server-configured" : "server-configuration-failed",
                    folder, detail: realmlist.Succeeded ? null : realmlist.Message);
                _setup = null;
                // Only a successful realmlist configuration records the finished folder and the
                // bytes freed.
                _setupFinished = realmlist.Succeeded
                    ? (folder, result.FreedBytes)
                    : null;
                _setupCleanupPending = result.CleanupPending;
                ApplyClientDetection(detection);
                RefreshNavStatus();
                if (!realmlist.Succeeded)
                {
                    var text = Loc.FormatText("SetupServerFailed", realmlist.Message);
                    if (result.CleanupPending) text += "\n\n" + result.CleanupWarning;
                    // The log location is added only when the diagnostic was written. It is
                    // skipped when cleanup is pending and the result carries a diagnostic path of
                    // its own.
                    if (diagnostic && (!result.CleanupPending || result.DiagnosticPath == null))
                        text += "\n\n" + Loc.FormatText("SetupLogLocation", SetupDiagnostics.FilePath);
                    // The failure text goes to both the play bar and a warning dialog.
                    ShowPlayResult(false, text);
                    ProgramDialog.Show(this, text, Loc.Translate("SetupConfirmTitle"), icon: MessageBoxImage.Warning);
                }
                else if (result.CleanupPending)
                {
                    ProgramDialog.Show(this, Loc.Translate("SetupReadyCleanupPending") + "\n\n" + result.CleanupWarning,
                        Loc.Translate("SetupConfirmTitle"), icon: MessageBoxImage.Warning);
                }
                return;
            }
            // A paused result is not marked as a failure and shows no dialog. Any other failure
            // keeps its message and is reported in a warning.
            _setupMessage = result.Message;
            _setupFailed = !result.Paused;
            // Keeps the step progress but marks it paused and clears speed and time left, since no
            // transfer is running.
            if (_setup != null) ApplySetupProgress(_setup with { Paused = true, BytesPerSecond = null, TimeLeft = null });
            if (!result.Paused)
            {
                ProgramDialog.Show(this,
                    result.Message, Loc.Translate("SetupConfirmTitle"), icon: MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Asks for confirmation first. Clearing _setupFolder before cancelling makes RunSetupAsync
        /// ignore both its late progress and its result. Awaiting the task makes sure the run has
        /// ended before the saved folder and progress are reset.
        /// </summary>
        private async void StopSetup_OnClick(object sender, RoutedEventArgs e)
        {
            var folder = _setupFolder;
            if (folder == null) return;
            if (ProgramDialog.ShowSetupStop(this, folder, stopped: false) != MessageBoxResult.OK) return;
            _setupFolder = null;
            _setupCancellation?.Cancel();
            if (_setupTask != null)
            {
                try { await _setupTask; } catch (OperationCanceledException) { }
            }
            AppSettings.SaveSetupFolder(null);
            _setupMessage = null;
            _setupFailed = false;
            // Passing null removes the setup progress from the window.
            ApplySetupProgress(null);
            ProgramDialog.ShowSetupStop(this, folder, stopped: true);
        }

        /// <summary>
        /// While setup state exists, the button cancels a running run, or it restarts RunSetupAsync
        /// from the last progress when no task is running. Without setup state it opens the folder
        /// chooser.
        /// </summary>
        private void PlaySecond_OnClick(object sender, RoutedEventArgs e)
        {
            if (_setup != null)
            {
                if (_setupTask != null) _setupCancellation?.Cancel();
                else _ = RunSetupAsync();
                return;
            }
            ChooseClientFolder_OnClick(sender, e);
        }

        private void LaunchGame_OnClick(object sender, RoutedEventArgs e)
        {
            // Refuses to launch a detected client whose realmlist does not point to the server. An
            // undetected client still goes to the launch service.
            if (_clientDetection is { IsDetected: true } detection
                && !_realmlistService.Detect(detection).PointsToBralalorServer)
            {
                ShowPlayResult(false, Loc.Translate("PlayHintServer"));
                return;
            }
            var result = _wowLaunchService.Launch(_clientDetection);
            PlayLaunchMessageText.Tag = "Result";
            ApplyClientDetection(result.Detection);
            ShowResult(PlayLaunchMessageText, result.Started, result.Message);
            SetPlayBarReason(result.Started, result.Started ? Good : Warning);
            // The window closes only when the game started and the close-after-launch box is
            // checked.
            if (result.Started && CloseAfterGameLaunchCheckBox.IsChecked == true) Close();
        }

        private void CloseAfterGameLaunch_OnClick(object sender, RoutedEventArgs e)
        {
            // When saving fails, the box is put back to the stored value so it does not show a
            // setting that was not kept.
            if (AppSettings.SaveCloseAfterGameLaunch(CloseAfterGameLaunchCheckBox.IsChecked == true)) return;
            CloseAfterGameLaunchCheckBox.IsChecked = AppSettings.LoadCloseAfterGameLaunch();
            ProgramDialog.Show(this, Loc.Translate("SettingsSaveFailed"), Loc.Translate("NavSettings"),
                icon: MessageBoxImage.Error);
        }

        internal void ApplyNews(IReadOnlyList<NewsItem> news)
        {
            // Each item is wrapped with its position in the list.
            ShowNews(news.Select((item, index) => new NewsCard(item, index)).ToArray());
        }

        private void ShowNews(IReadOnlyList<NewsCard> news)
        {
            _news = news;
            // ItemsSource is reassigned only for a different instance, so re-showing the same
            // cards does not rebuild the list.
            if (!ReferenceEquals(NewsList.ItemsSource, news)) NewsList.ItemsSource = news;
            NewsFallbackPanel.Visibility = news.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The fallback says "loading" until a load has answered or a cache exists, and
            // "unavailable" after that.
            NewsFallbackText.Text = Loc.Translate(_newsLoaded ? "HomeNewsUnavailable" : "HomeNewsLoading");
        }

        private async Task LoadNewsAsync()
        {
            // Nothing is loaded once the realm-status token has been cancelled. The linked source
            // below also cancels this load when that token fires.
            if (_realmStatusCancellation.IsCancellationRequested)
                return;
            // Cancels any earlier load so only the newest request can update the list.
            _newsCancellation?.Cancel();
            using var request = CancellationTokenSource.CreateLinkedTokenSource(_realmStatusCancellation.Token);
            _newsCancellation = request;
            var language = Loc.Language;
            _newsByLanguage.TryGetValue(language, out var cached);
            _newsLoaded = cached != null;
            // Cached cards for the current language are shown right away, or an empty list until
            // the fetch answers.
            ShowNews(cached ?? Array.Empty<NewsCard>());
            try
            {
                var items = await _newsService.LoadAsync(language, request.Token);
                // The answer is dropped if this request was cancelled, replaced by a newer one, or
                // the language changed while it was loading.
                if (request.IsCancellationRequested || !ReferenceEquals(_newsCancellation, request)
                    || Loc.Language != language) return;
                _newsLoaded = true;
                // An empty answer is retried sooner: 30 seconds instead of 5 minutes.
                _nextNewsRefresh = DateTimeOffset.UtcNow + (items.Count > 0 ? TimeSpan.FromMinutes(5) : TimeSpan.FromSeconds(30));
                if (items.Count == 0)
                {
                    // An empty answer keeps the cached cards and does not overwrite the cache.
                    ShowNews(cached ?? Array.Empty<NewsCard>());
                    return;
                }
                // An identical answer reuses the cached array. Otherwise new cards take the image
                // of a cached card with the same link and thumbnail. For example, with three items
                // of which one is new, two get their old images and only the new one starts
                // without an image.
                var news = cached != null && items.SequenceEqual(cached.Select(card => card.Item))
                    ? cached
                    : items.Select((item, index) => new NewsCard(item, index,
                        cached?.FirstOrDefault(card => card.Item.Link == item.Link && card.Item.Thumbnail == item.Thumbnail)?.Image)).ToArray();
                _newsByLanguage[language] = news;
                ShowNews(news);
                // Thumbnails load in parallel. _newsCancellation stays set until all have
                // finished, so NewsLoopAsync does not start another load meanwhile.
                await Task.WhenAll(news.Select(card => LoadNewsThumbnailAsync(card, request.Token)));
            }
            catch (OperationCanceledException) when (request.IsCancellationRequested) { }
            finally
            {
                // The field is cleared only if it still holds this request, because a newer load
                // may already have replaced it.
                if (ReferenceEquals(_newsCancellation, request)) _newsCancellation = null;
            }
        }

        private async Task LoadNewsThumbnailAsync(NewsCard card, CancellationToken cancellation)
        {
            var source = card.Item.Thumbnail;
            // Cards without a thumbnail keep their current image. A null or cancelled result also
            // leaves the card unchanged.
            if (source == null) return;
            var image = await _newsService.LoadThumbnailAsync(source, cancellation);
            if (image != null && !cancellation.IsCancellationRequested) card.SetImage(image);
        }

        private async Task NewsLoopAsync(CancellationToken cancellation)
        {
            try
            {
                while (!cancellation.IsCancellationRequested)
                {
                    // The loop wakes every 30 seconds and loads only when no load is running and
                    // the refresh time set by LoadNewsAsync has passed. Cancelling the delay ends
                    // the loop without an error.
                    if (_newsCancellation == null && DateTimeOffset.UtcNow >= _nextNewsRefresh)
                        await LoadNewsAsync();
                    await Task.Delay(TimeSpan.FromSeconds(30), cancellation);
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        }

        private void News_OnClick(object sender, RoutedEventArgs e)
        {
            // Uses the Uri stored in the clicked element's Tag, falling back to the website when
            // there is none.
            OpenWebsite((sender as FrameworkElement)?.Tag as Uri ?? BralalorServer.WebsiteUri);
        }
        private void Website_OnClick(object sender, RoutedEventArgs e) => OpenWebsite(BralalorServer.WebsiteUri);
        private void Discord_OnClick(object sender, RoutedEventArgs e) => OpenWebsite(BralalorServer.DiscordUri);
        private void BugTracker_OnClick(object sender, RoutedEventArgs e) => OpenWebsite(BralalorServer.BugTrackerUri);

        private void ConnectionGuide_OnClick(object sender, RoutedEventArgs e)
        {
            OpenWebsite(BralalorServer.ConnectionGuideUri);
        }

        private void CommunityPoints_OnClick(object sender, RoutedEventArgs e)
        {
            OpenWebsite(BralalorServer.CommunityPointsUri);
        }

        private void Changelog_OnClick(object sender, RoutedEventArgs e)
        {
            OpenWebsite(BralalorServer.ChangelogUri);
        }

        private static void OpenWebsite(Uri address)
        {
            try
            {
                // Shell execution opens the address with the system's default handler. The Process
                // object is disposed at once, and start failures are swallowed, so a link that
                // cannot open does nothing.
                using var process = Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
            {
            }
        }

        private void ChooseClientFolder_OnClick(object sender, RoutedEventArgs e)
        {
            // The dialog opens at the current game directory, or at the desktop when none is set.
            var dialog = new OpenFolderDialog
            {
                Title = Loc.Translate("DialogChooseClientFolder"),
                Multiselect = false,
                InitialDirectory = _wowDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            var detection = _wowClientService.Validate(dialog.FolderName);
            // The detection is applied even when it fails, so the window reflects the folder just
            // chosen. Only a detected client's folder is saved.
            ApplyClientDetection(detection);
            if (!detection.IsDetected)
            {
                ProgramDialog.Show(this, detection.DisplayPath, Loc.Translate("WindowTitle"), icon: MessageBoxImage.Warning);
                return;
            }
            AppSettings.SaveClientFolder(detection.Directory);
        }

        private void RefreshGameFolderPicker()
        {
            PlaySingleGamePathPanel.Visibility = Visibility.Collapsed;
            PlayGamePickerButton.Visibility = Visibility.Visible;
            // The setup picker and its button are visible only while setup state exists.
            PlaySetupGamePickerPanel.Visibility = _setup == null ? Visibility.Collapsed : Visibility.Visible;
            PlaySetupGamePickerButton.Visibility = PlaySetupGamePickerPanel.Visibility;
            PlaySetupChangeFolderLink.Visibility = Visibility.Collapsed;
            PlaySelectedGamePathText.Text = _clientDetection?.DisplayPath ?? Loc.Translate("StatusChooseVerifiedFolder");
            PlayGamePickerButton.ToolTip = PlaySelectedGamePathText.Text;
            PlaySetupGamePickerButton.ToolTip = PlaySelectedGamePathText.Text + "\n" + Loc.Translate("PlayChangeGameFolderHint");
        }

        private void GameFolderPicker_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            // The menu is rebuilt on every click so that folder existence and the search label
            // match the current state.
            button.ContextMenu = CreateGameFolderMenu(button);
            button.ContextMenu.IsOpen = true;
        }

        private ContextMenu CreateGameFolderMenu(Button button)
        {
            var menu = new ContextMenu
            {
                PlacementTarget = button,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                Style = (Style)FindResource("GameFolderMenu"),
                Width = Math.Min(520, Math.Max(410, button.ActualWidth))
            };
            menu.HorizontalOffset = button.ActualWidth - menu.Width;
            foreach (var folder in _knownClientFolders)
            {
                // The current directory loses its trailing separator and is compared
                // case-insensitively. The remembered folders are compared as they are.
                var selected = string.Equals(folder, _wowDirectory == null
                    ? null : Path.TrimEndingDirectorySeparator(_wowDirectory), StringComparison.OrdinalIgnoreCase);
                // Folders without Wow.exe stay listed but disabled, and their tooltip says the
                // game is missing.
                var exists = File.Exists(Path.Combine(folder, "Wow.exe"));
                var header = new StackPanel();
                header.Children.Add(new TextBlock
                {
                    Text = Path.GetFileName(folder) + (selected ? Loc.Translate("GamePickerSelectedSuffix") : ""),
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                });
                header.Children.Add(new TextBlock
                {
                    Text = folder, FontSize = 11, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0)
                });
                header.Children.Add(new TextBlock
                {
                    Text = Loc.Translate(_automaticClientFolders.Contains(folder) ? "GamePickerAutomatic" : "GamePickerManual"),
                    FontSize = 10,
                    Margin = new Thickness(0, 2, 0, 0)
                });
                var item = new MenuItem { Header = header, Style = (Style)FindResource("GameFolderMenuItem"),
                    IsEnabled = exists,
                    ToolTip = exists ? folder : Loc.Translate("GamePickerMissing"), Tag = selected ? "Selected" : null };
                item.Click += (_, _) => SelectRememberedGame(folder);
                menu.Items.Add(item);
            }
            var browse = new MenuItem { Header = Loc.Translate("GamePickerBrowse"),
                Style = (Style)FindResource("GameFolderMenuItem"),
                Foreground = StatusBrush(Warning), FontSize = 12 };
            browse.Click += ChooseClientFolder_OnClick;
            menu.Items.Add(browse);
            var discover = new MenuItem { Header = Loc.Translate(_gameDiscoveryRunning ? "GamePickerSearching" : "GamePickerSearch"),
                Style = (Style)FindResource("GameFolderMenuItem"),
                FontSize = 12, Tag = "GameDiscovery" };
            discover.Click += DiscoveryAction_OnClick;
            menu.Items.Add(discover);
            return menu;
        }

        private void SelectRememberedGame(string folder)
        {
            var detection = _wowClientService.Validate(folder);
            // Unlike the folder chooser, a failed validation here leaves the current detection in
            // place and only shows a warning.
            if (!detection.IsDetected)
            {
                ProgramDialog.Show(this, detection.DisplayPath, Loc.Translate("WindowTitle"), icon: MessageBoxImage.Warning);
                return;
            }
            ApplyClientDetection(detection);
            AppSettings.SaveClientFolder(detection.Directory);
        }

    }
}
