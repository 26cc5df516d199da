/*
 * Covers two home-page features: background discovery of game client folders and the event
 * countdown card. `StartGameDiscovery` runs the discovery service on a worker thread and collects
 * found folders through `Progress`; after the search it adds them to the known and automatic
 * folder lists. A cancellation source field lets the menu action stop the search and also marks
 * which run may clear the running state. The countdown loop reloads the event feed every five
 * minutes, and `LoadCountdownsAsync` cancels any earlier request and drops stale or wrong-language
 * results. `ApplyCountdowns` stores events and a server clock offset, and `RefreshCountdown` drops
 * old events, fills the card and may announce a finished event once.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using CalreTra.App.Controls;
using CalreTra.App.Localization;
using CalreTra.App.Services;

namespace CalreTra.App;

public partial class MainWindow
{
    private readonly WowClientDiscoveryService _gameDiscoveryService = new();

    /// <summary>
    /// Adds a folder found by discovery to the picker's list, marked automatic unless it was
    /// already remembered by hand, and keeps it in the settings.
    /// </summary>
    private void RememberDiscoveredClient(string folder)
    {
        // Normalizes to a full path without a trailing separator, so "C:\Game\" and "C:\Game"
        // match; the comparison below also ignores case.
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        // Settings receive every discovered path, even ones already listed; only new paths join
        // the in-memory lists and are marked automatic.
        AppSettings.RememberDiscoveredClientFolders([path]);
        if (_knownClientFolders.Contains(path, StringComparer.OrdinalIgnoreCase))
            return;
        _knownClientFolders.Add(path);
        _automaticClientFolders.Add(path);
    }

    private async void StartGameDiscovery()
    {
        // Does nothing while a search is running or once `_realmStatusCancellation` has been
        // cancelled.
        if (_gameDiscoveryRunning || _realmStatusCancellation.IsCancellationRequested)
            return;
        using var cancellation = new CancellationTokenSource();
        _gameDiscoveryCancellation = cancellation;
        _gameDiscoveryRunning = true;
        RefreshOpenDiscoveryActions();
        // The worker reads copies taken here on the UI thread rather than the live fields.
        var remembered = _knownClientFolders.ToArray();
        var setupFolder = _setupFolder;
        var discovered = new List<string>();
        // `Progress` captures the UI thread's synchronization context here and posts each report
        // to it.
        var results = new Progress<string>(path =>
        {
            discovered.Add(path);
        });
        try
        {
            await Task.Run(() =>
            {
                _gameDiscoveryService.Discover(remembered, setupFolder, ((IProgress<string>)results).Report, cancellation.Token);
            }, cancellation.Token);
            // Folders are added only after the search returns; a cancelled or failed search adds
            // none.
            foreach (var path in discovered)
                RememberDiscoveredClient(path);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
        finally
        {
            // Only the run still recorded in the field resets the running state and the menu
            // headers.
            if (ReferenceEquals(_gameDiscoveryCancellation, cancellation))
            {
                _gameDiscoveryCancellation = null;
                _gameDiscoveryRunning = false;
                RefreshOpenDiscoveryActions();
            }
        }
    }

    private void DiscoveryAction_OnClick(object sender, RoutedEventArgs e)
    {
        // The same menu item stops a running search or starts a new one.
        if (_gameDiscoveryRunning)
            _gameDiscoveryCancellation?.Cancel();
        else
            StartGameDiscovery();
    }

    private void RefreshOpenDiscoveryActions()
    {
        // Updates the discovery item in both picker menus and skips any menu not yet created.
        foreach (var menuButton in new Button[] { PlayGamePickerButton, PlaySetupGamePickerButton })
        {
            var menu = menuButton.ContextMenu;
            if (menu is null)
                continue;
            foreach (var item in menu.Items.OfType<MenuItem>())
            {
                // The discovery item is found by its Tag, not by its position in the menu.
                if (!Equals(item.Tag, "GameDiscovery"))
                    continue;
                item.Header = Loc.Translate(_gameDiscoveryRunning ? "GamePickerSearching" : "GamePickerSearch");
            }
        }
    }

    private async Task CountdownLoopAsync(CancellationToken cancellation)
    {
        try
        {
            // The first load runs at once and then every five minutes; cancelling during the delay
            // ends the loop quietly, while other exceptions from `LoadCountdownsAsync` propagate.
            while (!cancellation.IsCancellationRequested)
            {
                await LoadCountdownsAsync();
                await Task.Delay(TimeSpan.FromMinutes(5), cancellation);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
    }

    private async Task LoadCountdownsAsync()
    {
        // A new load cancels any request still running, so only the latest one can apply results.
        _countdownCancellation?.Cancel();
        // Linked to the realm status token, so cancelling that also cancels this request.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(_realmStatusCancellation.Token);
        _countdownCancellation = request;
        var language = Loc.Language;
        // After a language change, the old-language events are cleared at once rather than shown
        // until the new feed arrives.
        if (_countdownLanguage != language)
            ApplyCountdowns(null);
        _countdownLanguage = language;
        try
        {
            var feed = await _countdownService.LoadAsync(language, request.Token);
            // Results are dropped when this request was cancelled, replaced by a newer one, or the
            // language changed while it ran.
            if (request.IsCancellationRequested || !ReferenceEquals(_countdownCancellation, request) || Loc.Language != language)
                return;
            ApplyCountdowns(feed);
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
        }
        finally
        {
            // Clears the field only if no newer request has replaced it.
            if (ReferenceEquals(_countdownCancellation, request))
                _countdownCancellation = null;
        }
    }

    internal void ApplyCountdowns(CountdownFeed? feed)
    {
        // Keeps the selected event by Id across reloads and falls back to the first event, or to
        // none for an empty feed.
        var selected = (HomeEventChoice.SelectedItem as WebsiteEvent)?.Id;
        // A null feed clears the list and the offset; if the server time is 10 s ahead of the
        // local clock, the offset is +10 s, added to local time in `RefreshCountdown`.
        _countdowns = feed?.Events ?? [];
        // Offset of server clock from the local clock, so every countdown follows server time.
        _countdownClockOffset = feed == null ? TimeSpan.Zero : feed.ServerTime - DateTimeOffset.UtcNow;
        HomeEventChoice.ItemsSource = _countdowns;
        HomeEventChoice.SelectedItem = _countdowns.FirstOrDefault(item => item.Id == selected) ?? _countdowns.FirstOrDefault();
        RefreshCountdown();
    }

    private void HomeEventChoice_OnSelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshCountdown();

    private void RefreshCountdown()
    {
        var now = DateTimeOffset.UtcNow + _countdownClockOffset;
        // Events that ended more than a day ago leave the list, keeping the selection by Id if it
        // survives; recently ended events stay so their completed state can show.
        if (_countdowns.Any(item => item.EndsAt <= now.AddDays(-1)))
        {
            var selected = HomeEventChoice.SelectedItem as WebsiteEvent;
            _countdowns = _countdowns.Where(item => item.EndsAt > now.AddDays(-1)).ToArray();
            HomeEventChoice.ItemsSource = _countdowns;
            HomeEventChoice.SelectedItem = _countdowns.FirstOrDefault(choice => choice.Id == selected?.Id) ?? _countdowns.FirstOrDefault();
        }
        var item = HomeEventChoice.SelectedItem as WebsiteEvent;
        HomeEventsCard.Visibility = item == null ? Visibility.Collapsed : Visibility.Visible;
        // The choice box appears only with two or more events; a single event gets a plain heading
        // instead.
        HomeEventChoice.Visibility = _countdowns.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        HomeEventSingleHeading.Visibility = _countdowns.Count == 1 ? Visibility.Visible : Visibility.Collapsed;
        // The timer runs only while an event is selected and the home page is visible.
        _countdownTimer.IsEnabled = item != null && HomePage.Visibility == Visibility.Visible;
        HomeEventDetailsButton.Visibility = item?.DetailsUri == null ? Visibility.Collapsed : Visibility.Visible;
        if (item == null)
            return;
        // Rounds up so the display reaches zero only at the end, and past events clamp to 0.
        var remaining = Math.Max(0L, (long)Math.Ceiling((item.EndsAt - now).TotalSeconds));
        // An event counts as complete from its exact end instant, when remaining has already
        // reached 0.
        var complete = item.EndsAt <= now;
        HomeEventTimer.Visibility = complete ? Visibility.Collapsed : Visibility.Visible;
        HomeEventCompleted.Visibility = complete ? Visibility.Visible : Visibility.Collapsed;
        // Example: 90 062 s remaining gives 01 days, 01 hours (25 % 24), 01 minutes (1501 % 60)
        // and 02 seconds.
        HomeEventDays.Text = (remaining / 86_400).ToString("00", Loc.Culture);
        HomeEventHours.Text = (remaining / 3_600 % 24).ToString("00", Loc.Culture);
        HomeEventMinutes.Text = (remaining / 60 % 60).ToString("00", Loc.Culture);
        HomeEventSeconds.Text = (remaining % 60).ToString("00", Loc.Culture);
        HomeEventDate.Text = WebsiteEvent.DateLabel(item.EndsAt);
        HomeEventDate.ToolTip = HomeEventDate.Text;
        HomeEventDate.Visibility = complete ? Visibility.Visible : Visibility.Collapsed;
        // Finished events move the details button to row 2 below the completion text; running ones
        // keep it in row 0.
        Grid.SetRow(HomeEventDetailsButton, complete ? 2 : 0);
        HomeEventDetailsButton.Margin = complete ? new Thickness(0, 5, 0, 0) : new Thickness(0, 0, 44, 4);
        HomeEventProgress.Value = item.Elapsed(now);
        HomeEventProgress.Accent = item.Accent;
        HomeEventProgress.ToolTip = Loc.Translate("EventElapsed");
        // Caps the percentage at 99.9 while running, so 100 % appears only once the event is
        // complete.
        HomeEventPercentage.Text = (complete ? 100 : Math.Min(99.9, item.Elapsed(now))).ToString("0.0", Loc.Culture) + " %";
        HomeEventStart.Text = WebsiteEvent.DateLabel(item.StartsAt);
        HomeEventEnd.Text = WebsiteEvent.DateLabel(item.EndsAt);
        HomeEventDescription.Text = item.Description;
        HomeEventDescription.ToolTip = item.Description;
        HomeEventDescription.Visibility = complete && item.Description.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        HomeEventStart.Visibility = HomeEventEnd.Visibility = HomeEventElapsed.Visibility = complete ? Visibility.Collapsed : Visibility.Visible;
        HomeEventChoice.ToolTip = item.Title;
        HomeEventSingleTitle.Text = item.Title;
        HomeEventSingleTitle.ToolTip = item.Title;
        // Position label, e.g. "2 / 3" for the second of three events; it is empty with one event.
        HomeEventCount.Text = _countdowns.Count > 1 ? $"{_countdowns.ToList().FindIndex(entry => entry.Id == item.Id) + 1} / {_countdowns.Count}" : "";
        // Announces at most the first event `ShouldAnnounce` accepts, and only while the window is
        // enabled and no event dialog or owned window is open; whether the window is active on the
        // home page is passed in.
        if (!_eventDialogOpen && IsEnabled && OwnedWindows.Count == 0 && _countdowns.FirstOrDefault(entry => entry.ShouldAnnounce(now, IsActive && HomePage.Visibility == Visibility.Visible, _seenEvents)) is { } completionEvent)
            ShowEventCompletion(completionEvent);
    }

    private void HomeEventDetails_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: Uri url })
            OpenWebsite(url);
    }

    private void ShowEventCompletion(WebsiteEvent item)
    {
        // Guards against re-entry, since `RefreshCountdown` keeps running on the timer while the
        // modal dialog is open.
        if (_eventDialogOpen)
            return;
        _eventDialogOpen = true;
        // The event is marked seen in memory and in settings before the dialog opens, so it is not
        // announced again even if the dialog throws.
        _seenEvents.Add(item.CompletionKey);
        AppSettings.RememberEvent(item.CompletionKey);
        try
        {
            if (ProgramDialog.ShowEvent(this, item) == MessageBoxResult.OK && item.DetailsUri is { } url)
                OpenWebsite(url);
        }
        finally
        {
            _eventDialogOpen = false;
        }
    }
}
