using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using CalreTra.App.Controls;
using CalreTra.App.Localization;
using CalreTra.App.Models;
using CalreTra.App.Services;
using CalreTra.App.ViewModels;

namespace CalreTra.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Measures each release note offscreen and reports whether all of them stacked fit inside the
    /// scroll viewer's content area. It builds each item from the list's own template, copies the
    /// list's text and layout settings onto it, and adds up the measured heights. It returns false
    /// as soon as the running total passes the available height, or when the viewer has no usable
    /// size yet. An empty array fits whenever there is room.
    /// </summary>
    private bool FullReleaseNotesFit(string[] items)
    {
        // The content width is the viewer's actual width minus padding and border on both sides.
        // For example, 400 wide with 8 padding and a 1 border on each side leaves 382.
        var width = UpdateNotesScrollViewer.ActualWidth
            - UpdateNotesScrollViewer.Padding.Left
            - UpdateNotesScrollViewer.Padding.Right
            - UpdateNotesScrollViewer.BorderThickness.Left
            - UpdateNotesScrollViewer.BorderThickness.Right;
        var height = UpdateNotesScrollViewer.ActualHeight
            - UpdateNotesScrollViewer.Padding.Top
            - UpdateNotesScrollViewer.Padding.Bottom
            - UpdateNotesScrollViewer.BorderThickness.Top
            - UpdateNotesScrollViewer.BorderThickness.Bottom;
        // Before the first layout pass ActualWidth and ActualHeight are 0, so nothing can be
        // measured. Reporting no fit is the cautious answer.
        if (width <= 0 || height <= 0)
        {
            return false;
        }
        // The list's own vertical padding is counted once at the start, not once per item.
        var listHeight = UpdateNotesList.Padding.Top + UpdateNotesList.Padding.Bottom;
        width -= UpdateNotesList.Padding.Left + UpdateNotesList.Padding.Right;
        if (width <= 0)
        {
            return false;
        }
        foreach (var item in items)
        {
            // LoadContent builds a fresh, detached copy of the template on every call, so items
            // share no visual state. The cast assumes the template root is a FrameworkElement.
            var element = (FrameworkElement)UpdateNotesList.ItemTemplate.LoadContent();
            element.DataContext = item;
            // Setting Text directly means the measurement sees the note text without waiting for
            // the binding to update. Only bound TextBlocks that are direct children of a root
            // Panel are handled this way.
            if (element is Panel panel)
            {
                foreach (var text in panel.Children.OfType<TextBlock>())
                {
                    if (BindingOperations.IsDataBound(text, TextBlock.TextProperty))
                    {
                        text.Text = item;
                    }
                }
            }
            // A detached element inherits nothing from the list, so direction, rounding and the
            // font properties are copied over. Without them the text would be measured in the
            // default font and wrap at different points.
            element.FlowDirection = UpdateNotesList.FlowDirection;
            element.UseLayoutRounding = UpdateNotesList.UseLayoutRounding;
            TextElement.SetFontFamily(element, UpdateNotesList.FontFamily);
            TextElement.SetFontSize(element, UpdateNotesList.FontSize);
            TextElement.SetFontWeight(element, UpdateNotesList.FontWeight);
            TextElement.SetFontStyle(element, UpdateNotesList.FontStyle);
            TextElement.SetFontStretch(element, UpdateNotesList.FontStretch);
            // The width is fixed and the height unbounded, so DesiredSize gives the height the
            // item needs when wrapped to the list's width.
            element.Measure(new Size(width, double.PositiveInfinity));
            listHeight += element.DesiredSize.Height;
            // The total is rounded up and the room rounded down, so a fractional overshoot counts
            // as not fitting.
            if (Math.Ceiling(listHeight) > Math.Floor(height))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The order matters here. Services, settings-backed sets and the add-on collection are created
    /// first. DataContext is then set, and only then does InitializeComponent create the controls.
    /// Event wiring comes after the controls exist, and client detection, news and setup restore
    /// run last, once every control they write to is in place.
    /// </summary>
    public MainWindow()
    {
        _accountService = new ProgramAccountService();
        _addonProgressClock = new Stopwatch();
        _addonTimeEstimate = new AddonTimeEstimate();
        // Automatic client folders are compared ignoring case, which matches Windows path rules.
        _automaticClientFolders = new HashSet<string>(AppSettings.LoadAutomaticClientFolders(), StringComparer.OrdinalIgnoreCase);
        _countdownService = new CountdownService(null);
        _countdownTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _countdowns = Array.Empty<WebsiteEvent>();
        _seenEvents = new HashSet<string>(AppSettings.LoadSeenEvents());
        _wowClientService = new WowClientService();
        _realmStatusService = new RealmStatusService();
        _realmStatusCancellation = new CancellationTokenSource();
        _knownClientFolders = AppSettings.LoadClientFolders().ToList();
        // One row is created per setup step, indexed 0 to StepCount - 1, and bound to
        // PlaySetupSteps later.
        _setupRows = Enumerable.Range(0, GameSetupPlan.StepCount).Select(index => new SetupStepRow(index)).ToArray();
        _setupService = new GameSetupService(SetupHttp);
        _news = Array.Empty<NewsCard>();
        _newsService = new NewsService();
        _newsByLanguage = new Dictionary<AppLanguage, IReadOnlyList<NewsCard>>();
        _updateService = new ProgramUpdateService(UpdateHttp);
        _versionCheckNoticeTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(3) };
        _wowLaunchService = new WowLaunchService(_wowClientService);
        _realmlistService = new RealmlistService(_wowClientService);
        _cacheCleanupService = new CacheCleanupService(_wowClientService);
        _addonInstallService = new AddonPackageInstallService(_wowClientService);
        Addons = new ObservableCollection<AddonItemViewModel>(AddonCatalog.All.Select(definition => new AddonItemViewModel(definition, true)));
        // GetDefaultView returns the shared view over Addons, so the filter set here applies to
        // every control bound to that collection.
        FilteredAddons = CollectionViewSource.GetDefaultView(Addons);
        // An add-on is kept when the trimmed search text appears in its name or description,
        // compared culture-aware and ignoring case. Empty or whitespace text shows everything; for
        // example, "  quest " matches a name containing "Quest". The null-conditional guards
        // filter calls made before InitializeComponent has created the search box.
        FilteredAddons.Filter = item => item is AddonItemViewModel addon
            && (string.IsNullOrWhiteSpace(AddonSearchBox?.Text)
                || addon.Name.Contains(AddonSearchBox.Text.Trim(), StringComparison.CurrentCultureIgnoreCase)
                || addon.Description.Contains(AddonSearchBox.Text.Trim(), StringComparison.CurrentCultureIgnoreCase));
        foreach (var addon in Addons)
        {
            // The catalog add-ons are a fixed set, so each one is subscribed once here.
            addon.PropertyChanged += Addon_OnPropertyChanged;
        }

        // The window is its own binding source, so Addons and FilteredAddons resolve as soon as
        // InitializeComponent builds the XAML.
        DataContext = this;
        InitializeComponent();
        _versionCheckNoticeTimer.Tick += (_, _) => HideVersionCheckNotice();
        _countdownTimer.Tick += (_, _) => RefreshCountdown();
        // Activation queues a countdown refresh at background priority instead of running it
        // inside the activation event. The returned operation is discarded.
        Activated += (_, _) => _ = Dispatcher.BeginInvoke(new Action(RefreshCountdown), DispatcherPriority.Background);
        Deactivated += (_, _) => HideVersionCheckNotice();
        CloseAfterGameLaunchCheckBox.IsChecked = AppSettings.LoadCloseAfterGameLaunch();
        PlaySetupSteps.ItemsSource = _setupRows;
        ApplyAddonSort();
        AddonsList.SelectedIndex = 0;

        Loaded += MainWindow_OnLoaded;
        ContentRendered += MainWindow_OnContentRendered;
        Closed += MainWindow_OnClosed;
        Loc.LanguageChanged += Loc_OnLanguageChanged;
        _accountService.Changed += AccountServiceChanged;
        ApplyLanguageTexts();

        // A null saved folder makes Detect search on its own. When it finds a folder that way, the
        // folder is recorded as discovered, and the automatic set is reloaded from settings so it
        // includes that folder.
        var savedFolder = AppSettings.LoadClientFolder();
        var detection = _wowClientService.Detect(savedFolder);
        if (savedFolder is null && detection.Directory is { } discoveredFolder)
        {
            AppSettings.RememberDiscoveredClientFolders([discoveredFolder]);
            _automaticClientFolders.UnionWith(AppSettings.LoadAutomaticClientFolders());
        }
        // Applying the detection fills the add-on, play, tools, backups and nav statuses before
        // the window is first shown.
        ApplyClientDetection(detection);
        ShowNews(_news);
        RestoreUnfinishedSetup();
    }

    public ObservableCollection<AddonItemViewModel> Addons { get; }
    public ICollectionView FilteredAddons { get; }

    /// <summary>
    /// Stores the detection as the current client state. A detected folder is normalized to a full
    /// path without a trailing separator, then added to the known folders and to settings only if
    /// it is not already there ignoring case. For example, "C:\Game\" and "c:\game" count as one
    /// folder. Every dependent status is refreshed afterwards.
    /// </summary>
    private void ApplyClientDetection(WowClientDetection detection)
    {
        _clientDetection = detection;
        _wowDirectory = detection.Directory;
        if (detection.IsDetected)
        {
            var detectedFolder = detection.Directory;
            if (detectedFolder is not null
                && !_knownClientFolders.Contains(Path.TrimEndingDirectorySeparator(Path.GetFullPath(detectedFolder)), StringComparer.OrdinalIgnoreCase))
            {
                _knownClientFolders.Add(Path.TrimEndingDirectorySeparator(Path.GetFullPath(detectedFolder)));
                AppSettings.RememberClientFolder(Path.TrimEndingDirectorySeparator(Path.GetFullPath(detectedFolder)));
            }
        }

        RefreshAddonContent();
        RefreshPlayStatus();
        RefreshToolsStatus();
        RefreshBackupsStatus();
        RefreshNavStatus();
    }

    /// <summary>
    /// Starts a new add-on scan and cancels any earlier one. Each scan owns its own
    /// CancellationTokenSource, and _addonScanCancellation marks the current scan, so the
    /// ReferenceEquals checks below drop results from a scan that has been replaced. Without a
    /// verified folder, every add-on is marked not installed and no scan runs.
    /// </summary>
    private async void RefreshAddonContent()
    {
        _addonScanCancellation?.Cancel();
        var scan = new CancellationTokenSource();
        _addonScanCancellation = scan;

        // Only a detected client counts; a directory that failed validation is treated as no
        // folder.
        var folder = _clientDetection?.IsDetected == true ? _wowDirectory : null;
        AddonFolderText.Text = folder is null
            ? Loc.Translate("StatusChooseVerifiedFolder")
            : Path.Combine(folder, "Interface", "AddOns");
        AddonFolderText.ToolTip = AddonFolderText.Text;
        OpenAddonFolderButton.IsEnabled = folder is not null;
        _addonsScanning = folder is not null;

        // Every add-on is reset before scanning, so results from a previous folder or language do
        // not stay on screen.
        foreach (var addon in Addons)
        {
            addon.ApplyDetection(new AddonDetection(folder is null ? AddonState.NotInstalled : AddonState.Checking, Loc.Translate(folder is null ? "AddonNotInstalled" : "AddonChecking"), null, null, null, 0, 0, 0, null, false, false, null, null, null));
        }
        UpdateSelectionSummary();
        if (folder is null)
        {
            // The field is cleared before disposal, so no later call cancels a disposed source.
            _addonScanCancellation = null;
            scan.Dispose();
            return;
        }

        try
        {
            // An interrupted add-on operation is recovered first, so the scan, the reviews and the
            // snapshots see the recovered folders. A running install finishes its own journal.
            var client = _clientDetection;
            // The detection is captured in a local, so the background recovery uses this client
            // even if the field changes meanwhile.
            if (!_addonsInstalling && await Task.Run(() => _addonInstallService.RecoverPending(client), scan.Token) is { } recovery)
            {
                ProgramDialog.Show(this, recovery.Message, Loc.Translate("AddonsTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // The collection is copied with ToArray because, after the first
            // ConfigureAwait(false), the loop continues on a thread-pool thread.
            foreach (var addon in Addons.ToArray())
            {
                // ConfigureAwait(false) keeps the loop off the UI thread between items. Each
                // result is therefore marshalled back through Dispatcher.InvokeAsync before it
                // touches the view model.
                var result = await Task.Run(() => AddonContentInspection.Detect(folder, addon.Definition, scan.Token), scan.Token).ConfigureAwait(false);
                if (scan.IsCancellationRequested)
                {
                    break;
                }
                await Dispatcher.InvokeAsync(() =>
                {
                    // A newer scan has replaced this one while the result was in flight, so the
                    // result is discarded.
                    if (!ReferenceEquals(_addonScanCancellation, scan))
                    {
                        return;
                    }
                    addon.ApplyDetection(result);
                }, DispatcherPriority.Normal, scan.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Completion runs on the UI thread. Only the scan that is still current clears the
            // field and the scanning flag, so a cancelled older scan cannot mark a newer one as
            // finished.
            try
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!ReferenceEquals(_addonScanCancellation, scan))
                    {
                        return;
                    }
                    _addonScanCancellation = null;
                    _addonsScanning = false;
                    UpdateSelectionSummary();
                    RefreshNavStatus();
                });
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // The source is disposed only after its last use, including the token passed to
                // the dispatcher calls above.
                scan.Dispose();
            }
        }
    }

    /// <summary>
    /// Refreshing reapplies the filter. If the selected add-on was filtered out, the selection
    /// drops to -1 and is moved to the first visible item. The IsInitialized checks skip this work
    /// for text changes raised before the window has finished initializing.
    /// </summary>
    private void AddonSearch_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        FilteredAddons.Refresh();
        if (IsInitialized && AddonsList.SelectedIndex < 0 && AddonsList.Items.Count > 0)
        {
            AddonsList.SelectedIndex = 0;
        }
        if (IsInitialized)
        {
            UpdateSelectionSummary();
        }
    }

    private void OpenAddonFolder_OnClick(object sender, RoutedEventArgs e)
    {
        // Without a client directory there is no folder to open, and the same dialog is shown as
        // for a folder that does not exist.
        var folder = _wowDirectory is null ? null : Path.Combine(_wowDirectory, "Interface", "AddOns");
        if (folder is null || !Directory.Exists(folder))
        {
            ProgramDialog.Show(this, Loc.Translate("AddonFolderMissing"), Loc.Translate("AddonsTitle"), icon: MessageBoxImage.Information);
            return;
        }
        try
        {
            // Use Explorer's ShellExecute path. Passing a folder with UseShellExecute=false
            // makes .NET try to execute it as a file.
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
        {
            ProgramDialog.Show(this, exception.Message, Loc.Translate("AddonsTitle"), icon: MessageBoxImage.Warning);
        }
    }

    private void Home_OnClick(object sender, RoutedEventArgs e) => ShowSection(Section.Home);
    /// <summary>
    /// The remembered folder is validated again before the page is shown, so the page reflects what
    /// is on disk now.
    /// </summary>
    private void Play_OnClick(object sender, RoutedEventArgs e)
    {
        RevalidateSelection();
        ShowSection(Section.Play);
    }
    private void Addons_OnClick(object sender, RoutedEventArgs e)
    {
        RevalidateSelection();
        ShowSection(Section.Addons);
    }
    private void Tools_OnClick(object sender, RoutedEventArgs e)
    {
        RevalidateSelection();
        // Messages left from earlier tool actions are cleared each time the Tools page is opened.
        ToolsRealmlistMessageText.Text = "";
        ToolsCacheMessageText.Text = "";
        BackupsMessageText.Text = "";
        ShowSection(Section.Tools);
    }
    private void Settings_OnClick(object sender, RoutedEventArgs e) => ShowSection(Section.Settings);

    /// <summary>
    /// Validating again reruns every status refresh through ApplyClientDetection. It does nothing
    /// when no folder is known.
    /// </summary>
    private void RevalidateSelection()
    {
        if (_wowDirectory is not null)
        {
            ApplyClientDetection(_wowClientService.Validate(_wowDirectory));
        }
    }

    /// <summary>
    /// Shows exactly one page. The local function makes the page visible and checks its nav toggle
    /// only for the matching section, and collapses and unchecks all the others.
    /// </summary>
    private void ShowSection(Section section)
    {
        void ApplySectionVisibility(FrameworkElement page, FrameworkElement button, Section owner)
        {
            page.Visibility = section == owner ? Visibility.Visible : Visibility.Collapsed;
            if (button is System.Windows.Controls.Primitives.ToggleButton toggle)
            {
                toggle.IsChecked = section == owner;
            }
        }
        ApplySectionVisibility(HomePage, HomeNavButton, Section.Home);
        ApplySectionVisibility(PlayPage, PlayNavButton, Section.Play);
        ApplySectionVisibility(AddonsPage, AddonsNavButton, Section.Addons);
        ApplySectionVisibility(ToolsPage, ToolsNavButton, Section.Tools);
        ApplySectionVisibility(SettingsPage, SettingsNavButton, Section.Settings);
        RefreshCountdown();
    }

    /// <summary>
    /// Writes the short status text under each nav button. Settings shows either update-ready or
    /// the current language name. Play shows setup progress first, then not-ready, then the
    /// realmlist state. The method returns early before initialization or before the first
    /// detection.
    /// </summary>
    private void RefreshNavStatus()
    {
        if (!IsInitialized || _clientDetection is null)
        {
            return;
        }
        ApplyRealmStatusTexts();
        if (_updateReady && _updateCheck?.Feed is not null)
        {
            SetNavStatus(SettingsNavStatusText, Loc.Translate("NavStatusUpdateReady"), Color.FromRgb(224, 174, 80));
        }
        else
        {
            var language = Loc.Language == AppLanguage.Czech ? "Čeština" : "English";
            SetNavStatus(SettingsNavStatusText, language, Muted);
        }

        if (_setup is not null)
        {
            // The percentage is floored and capped at 99, so a running setup never shows 100
            // before it finishes; for example, 99.7 shows as 99.
            SetNavStatus(PlayNavStatusText, Loc.FormatText("PlayBarSetup", Math.Min(99, Math.Floor(_setup.Percent))), Color.FromRgb(224, 174, 80));
        }
        else if (!_clientDetection.IsDetected)
        {
            SetNavStatus(PlayNavStatusText, Loc.Translate("PlayClientNotReady"), Warning);
        }

        // Without a client, Add-ons and Tools both show the awaiting text; Play was already set
        // above.
        if (!_clientDetection.IsDetected)
        {
            foreach (var status in new[] { AddonsNavStatusText, ToolsNavStatusText })
            {
                SetNavStatus(status, Loc.Translate("StatusAwaitingClient"), Muted);
            }
            return;
        }

        var realmlist = _realmlistService.Detect(_clientDetection);
        if (_setup is null)
        {
            // Play gets its realmlist-based status only when no setup is running, because setup
            // progress takes precedence.
            SetNavStatus(PlayNavStatusText, Loc.Translate(realmlist.PointsToBralalorServer ? "NavStatusReady" : "NavStatusOneStep"), realmlist.PointsToBralalorServer ? ReadyGreen : Warning);
        }

        var installed = Addons.Count(addon => addon.State == AddonState.Installed);
        var updates = Addons.Count(addon => addon.State == AddonState.UpdateAvailable);
        // The Add-ons label prefers, in order, the scanning text, then the update count, then
        // installed out of total. The colour is a warning when updates exist, green when any
        // add-on is installed, and muted otherwise. For example, 2 of 5 installed with no updates
        // shows the installed count in green.
        SetNavStatus(AddonsNavStatusText, _addonsScanning ? Loc.Translate("AddonChecking") : updates > 0 ? Loc.FormatText("AddonUpdatesCount", updates) : Loc.FormatText("NavStatusAddons", installed, Addons.Count), updates > 0 ? Warning : installed > 0 ? ReadyGreen : Muted);
        // This reads back the text from the Tools cache card, so RefreshToolsStatus must run
        // first, as it does in ApplyClientDetection.
        SetNavStatus(ToolsNavStatusText, Loc.FormatText("NavStatusCache", ToolsCacheStatusText.Text), Muted);
    }

    private void EnglishLanguage_OnClick(object sender, RoutedEventArgs e) => ChooseLanguage(AppLanguage.English);
    private void CzechLanguage_OnClick(object sender, RoutedEventArgs e) => ChooseLanguage(AppLanguage.Czech);

    private static void ChooseLanguage(AppLanguage language)
    {
        Loc.Language = language;
        AppSettings.SaveLanguage(language);
    }

    /// <summary>
    /// Rebuilds all language-dependent content: the window texts, the install progress, every
    /// add-on item and the filtered view. Messages left in the old language are cleared. News and
    /// countdowns are reloaded if loading has already started, otherwise they are re-rendered from
    /// what is held. The client is then validated again so every status is written in the new
    /// language.
    /// </summary>
    private void Loc_OnLanguageChanged(object? sender, EventArgs e)
    {
        ApplyLanguageTexts();
        RefreshAddonInstallProgress();
        foreach (var addon in Addons)
        {
            addon.RefreshLanguage();
        }
        FilteredAddons.Refresh();
        ToolsRealmlistMessageText.Text = ToolsCacheMessageText.Text = BackupsMessageText.Text = PlayLaunchMessageText.Text = UpdateMessageText.Text = "";
        if (_newsStarted)
        {
            LoadNewsAsync();
        }
        else
        {
            ApplyNews(_news.Select(card => card.Item).ToArray());
        }
        if (_newsStarted)
        {
            LoadCountdownsAsync();
        }
        else
        {
            RefreshCountdown();
        }
        // With a known directory that folder is validated again; otherwise automatic detection
        // runs.
        if (_clientDetection?.Directory is not null)
        {
            ApplyClientDetection(_wowClientService.Validate(_clientDetection.Directory!));
        }
        else
        {
            ApplyClientDetection(_wowClientService.Detect(null));
        }
    }

    private void ApplyLanguageTexts()
    {
        Title = Loc.Translate("WindowTitle");
        RefreshAccountHeader();
        EnglishLanguageButton.Tag = Loc.Language == AppLanguage.English ? "Selected" : null;
        CzechLanguageButton.Tag = Loc.Language == AppLanguage.Czech ? "Selected" : null;
        UpdateSelectionSummary();
        ApplyRealmStatusTexts();
        RefreshUpdateStatus();
    }

    /// <summary>
    /// Summarizes what can be restored: a managed realmlist, and the number of preserved add-on
    /// folders counted across all install records. The title picks both, connection only, add-ons
    /// only, or empty. For example, a managed realmlist with 3 preserved folders shows the
    /// both-saved title and the restore summaries with 3.
    /// </summary>
    private void RefreshBackupsStatus()
    {
        if (!IsInitialized || _clientDetection is null)
        {
            return;
        }
        if (!_clientDetection.IsDetected)
        {
            BackupsSummaryTitleText.Text = Loc.Translate("BackupsChooseGameTitle");
            BackupsConnectionSummaryText.Text = Loc.Translate("BackupsChooseGameSummary");
            BackupsAddonSummaryText.Text = "";
            OpenBackupFolderButton.IsEnabled = false;
            return;
        }

        var realmlist = _realmlistService.Detect(_clientDetection);
        var addons = _addonInstallService.ListRecords(_clientDetection).Sum(record => record.PreservedFolders.Count);
        var connection = realmlist.IsManaged;
        var title = connection && addons > 0 ? "BackupsBothSavedTitle"
            : connection ? "BackupsConnectionSavedTitle"
            : addons > 0 ? "BackupsAddonsSavedTitle"
            : "BackupsEmptyTitle";
        BackupsSummaryTitleText.Text = Loc.Translate(title);
        var empty = !realmlist.IsManaged && addons == 0;
        BackupsConnectionSummaryText.Text = Loc.Translate(empty ? "BackupsEmptySummary"
            : realmlist.IsManaged ? "BackupsRestoreConnectionSummary"
            : "BackupsConnectionUnchangedSummary");
        BackupsAddonSummaryText.Text = empty
            ? Loc.Translate("BackupsBeforeChangeSummary")
            : addons > 0 ? Loc.FormatText("BackupsRestoreAddonsSummary", addons)
                : Loc.Translate("BackupsNoOriginalAddonsSummary");
        // The button depends only on the backup folder existing on disk, not on the counts above.
        OpenBackupFolderButton.IsEnabled = Directory.Exists(BackupFolder());
    }

    /// <summary>
    /// The backup folder lives under the client's Interface folder.
    /// </summary>
    private string BackupFolder() => Path.Combine(_clientDetection?.Directory ?? "", "Interface", "CalreTra-program-backup");

    private void UseBralalorServer_OnClick(object sender, RoutedEventArgs e)
    {
        // A null server address is passed on as an empty string. The statuses are refreshed
        // afterwards, because a realmlist change affects the Tools, Backups, Play and nav states.
        var result = _realmlistService.Configure(_clientDetection, BralalorServer.RealmlistAddress ?? "");
        ShowResult(ToolsRealmlistMessageText, result.Succeeded, result.Message);
        RefreshToolsStatus();
        RefreshBackupsStatus();
        RefreshPlayStatus();
        RefreshNavStatus();
    }

    private void RestoreRealmlist_OnClick(object sender, RoutedEventArgs e)
    {
        // Nothing changes unless the user confirms with OK.
        if (ProgramDialog.Show(this, Loc.Translate("ConfirmRestoreRealmlist"), Loc.Translate("ConfirmRestoreRealmlistTitle"), MessageBoxButton.OKCancel, MessageBoxImage.Question, Loc.Translate("ButtonRestoreOriginal")) != MessageBoxResult.OK)
        {
            return;
        }
        var result = _realmlistService.Restore(_clientDetection);
        ShowResult(ToolsRealmlistMessageText, result.Succeeded, result.Message);
        RefreshToolsStatus();
        RefreshBackupsStatus();
        RefreshPlayStatus();
        RefreshNavStatus();
    }

    private void ClearCache_OnClick(object sender, RoutedEventArgs e)
    {
        if (ProgramDialog.Show(this, Loc.Translate("ConfirmClearCache"), Loc.Translate("ConfirmClearCacheTitle"), MessageBoxButton.OKCancel, MessageBoxImage.Question, Loc.Translate("ButtonClearCache")) != MessageBoxResult.OK)
        {
            return;
        }
        // After clearing, only the Tools and nav statuses are refreshed, since those two show the
        // cache state.
        var result = _cacheCleanupService.Clear(_clientDetection);
        ShowResult(ToolsCacheMessageText, result.Succeeded, result.Message);
        RefreshToolsStatus();
        RefreshNavStatus();
    }

    private void OpenBackupFolder_OnClick(object sender, RoutedEventArgs e)
    {
        var folder = BackupFolder();
        if (!Directory.Exists(folder))
        {
            return;
        }
        try
        {
            // Explorer receives the folder as a separate ArgumentList entry with UseShellExecute
            // off, so a path containing spaces is passed as a single argument.
            var info = new ProcessStartInfo("explorer.exe");
            info.ArgumentList.Add(folder);
            info.UseShellExecute = false;
            Process.Start(info)?.Dispose();
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            ShowResult(BackupsMessageText, false, Loc.Translate("BackupsOpenFailed"));
        }
    }

    /// <summary>
    /// Fills the Tools page's realmlist and cache cards. The cache status holds a short value, since
    /// the nav status reads it back as "Cache: {0}".
    /// </summary>
    private void RefreshToolsStatus()
    {
        // The status is skipped before initialization or before any detection has run.
        if (!IsInitialized || _clientDetection is null)
        {
            return;
        }
        var address = BralalorServer.RealmlistAddress;
        var canSet = RealmlistService.IsValidAddress(address);
        // The tooltip shows the server address when it is valid, or explains that no address is
        // configured.
        ToolsSetRealmlistButton.ToolTip = canSet ? Loc.FormatText("ToolsSetRealmlistTooltip", address) : Loc.Translate("ToolsAddressNotConfiguredTooltip");
        if (!_clientDetection.IsDetected)
        {
            SetStatus(ToolsRealmlistStatusText, ToolsRealmlistDetailText, Loc.Translate("StatusAwaitingClient"), Loc.Translate("StatusChooseVerifiedFolder"), Muted);
            SetStatus(ToolsCacheStatusText, ToolsCacheDetailText, Loc.Translate("StatusAwaitingClient"), Loc.Translate("StatusChooseVerifiedFolder"), Muted);
            ToolsSetRealmlistButton.IsEnabled = ToolsRestoreRealmlistButton.IsEnabled = ToolsClearCacheButton.IsEnabled = false;
            return;
        }

        var realmlist = _realmlistService.Detect(_clientDetection);
        // Statuses are checked in order: pointing at the server is good, any state other than
        // Found is a warning, a found file without a realmlist is a warning, and anything else is
        // the original address, shown neutral.
        var (status, color) = realmlist.PointsToBralalorServer ? ("ToolsRealmlistBralalor", Good)
            : realmlist.State != RealmlistState.Found ? ("ToolsRealmlistNeedsAttention", Warning)
            : realmlist.CurrentRealmlist is null ? ("ToolsRealmlistNotSet", Warning)
            : ("ToolsRealmlistOriginal", Neutral);
        SetStatus(ToolsRealmlistStatusText, ToolsRealmlistDetailText, Loc.Translate(status), realmlist.Message, color);
        // Setting the address needs a valid address and a realmlist not already pointing at the
        // server. The file must also be either found or missing. The "is Found or FileMissing"
        // pattern applies to State and is then combined with the other conditions.
        ToolsSetRealmlistButton.IsEnabled = canSet && !realmlist.PointsToBralalorServer
            && realmlist.State is RealmlistState.Found or RealmlistState.FileMissing;
        ToolsRestoreRealmlistButton.IsEnabled = realmlist.IsManaged;

        // A null measurement means the cache could not be read. Zero files shows as empty;
        // otherwise the size and file count are shown.
        var cache = CacheCleanupService.Measure(_clientDetection.Directory!);
        if (cache is not { } contents)
        {
            SetStatus(ToolsCacheStatusText, ToolsCacheDetailText, Loc.Translate("ToolsCacheUnreadable"), Loc.Translate("ToolsCacheUnreadableDetail"), Warning);
        }
        else if (contents.Files == 0)
        {
            SetStatus(ToolsCacheStatusText, ToolsCacheDetailText, Loc.Translate("ToolsCacheEmpty"), Loc.Translate("ToolsCacheNothing"), Muted);
        }
        else
        {
            SetStatus(ToolsCacheStatusText, ToolsCacheDetailText, Loc.Size(contents.Bytes), Loc.FormatText("ToolsCacheFiles", contents.Files), Neutral);
        }
        // The clear button stays enabled when the cache is unreadable (null) or has files. It is
        // disabled only when the cache is known to be empty.
        ToolsClearCacheButton.IsEnabled = cache is not { Files: 0 };
    }

    private static void SetStatus(TextBlock status, TextBlock detail, string statusText, string detailText, Color color)
    {
        status.Text = statusText;
        status.Foreground = StatusBrush(color);
        detail.Text = detailText;
    }

    /// <summary>
    /// InlineAlert marks a failure on the target. Only a success sets the foreground colour here.
    /// </summary>
    private static void ShowResult(TextBlock target, bool succeeded, string message)
    {
        target.Text = message;
        InlineAlert.Set(target, !succeeded);
        if (succeeded)
        {
            target.Foreground = StatusBrush(Good);
        }
    }
}
