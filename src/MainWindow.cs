/*
 * Keeps the window's account header and play-bar guidance in step with the account service,
 * refreshes the account in the background, and drives the add-on install progress panel. Account
 * changes come in through AccountServiceChanged, which queues RefreshAccountHeader on the
 * dispatcher. That method ends by calling RefreshGameAccessGuidance, so the launch message
 * reflects whether game access needs repair. An add-on install calls BeginAddonInstallProgress to
 * get a reporter callback, and EndAddonInstallProgress when it is done. The callback writes each
 * report into a shared session and throttles UI refreshes, while a one-second timer keeps the
 * elapsed time and remaining-time estimate moving between reports.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CalreTra.App.Controls;
using CalreTra.App.Localization;
using CalreTra.App.Models;
using CalreTra.App.ViewModels;
using CalreTra.App.Services;

namespace CalreTra.App;

public partial class MainWindow
{
    private readonly ProgramAccountService _accountService;
    private bool _clientMaintenance;
    private CancellationTokenSource? _gameDiscoveryCancellation;
    private readonly HashSet<string> _automaticClientFolders;
    private bool _gameDiscoveryRunning;
    private readonly CountdownService _countdownService;
    private readonly DispatcherTimer _countdownTimer;
    private IReadOnlyList<WebsiteEvent> _countdowns;
    private CancellationTokenSource? _countdownCancellation;
    private AppLanguage? _countdownLanguage;
    private TimeSpan _countdownClockOffset;
    private readonly HashSet<string> _seenEvents;
    private bool _eventDialogOpen;
    private bool _addonSortDescending;
    private bool _addonSortPending;
    private string? _releaseNotesKey;
    private string? _availableReleaseVersion;
    private bool _changingAddonOrder;
    private bool _changingReleaseHistory;
    private string? _displayedReleaseVersion;
    private bool? _releaseNotesDetailOverride;
    private bool _releaseNotesLayoutPending;
    private readonly WowClientService _wowClientService;
    private readonly WowLaunchService _wowLaunchService;
    private readonly RealmStatusService _realmStatusService;
    private readonly RealmlistService _realmlistService;
    private readonly CacheCleanupService _cacheCleanupService;
    private readonly AddonPackageInstallService _addonInstallService;
    /// <summary>
    /// Besides realm status, this token is read as a shutdown signal: once it is cancelled, account
    /// change events no longer queue header refreshes.
    /// </summary>
    private readonly CancellationTokenSource _realmStatusCancellation;
    private string? _wowDirectory;
    private readonly List<string> _knownClientFolders;
    private WowClientDetection _clientDetection;
    private RealmStatus _realmStatus;
    private GameSetupProgress _setup;
    private readonly SetupStepRow[] _setupRows;
    private (string Folder, long Size)? _setupFinished;
    private bool _setupCleanupPending;
    private readonly GameSetupService _setupService;
    private CancellationTokenSource? _setupCancellation;
    private Task<GameSetupResult>? _setupTask;
    private string? _setupFolder;
    private string? _setupMessage;
    private bool _setupFailed;
    private IReadOnlyList<NewsCard> _news;
    private bool _newsLoaded;
    private bool _newsStarted;
    private readonly NewsService _newsService;
    private readonly Dictionary<AppLanguage, IReadOnlyList<NewsCard>> _newsByLanguage;
    private CancellationTokenSource? _newsCancellation;
    private DateTimeOffset _nextNewsRefresh;
    private readonly ProgramUpdateService _updateService;
    private UpdateCheck _updateCheck;
    private bool _updateChecking;
    private bool _updateReady;
    private (long Received, long Total)? _updateDownload;
    private string? _updateError;
    private bool _addonsInstalling;
    private bool _addonsScanning;
    private CancellationTokenSource? _addonScanCancellation;
    private long _updateReceived;
    private string? _replaceProblem;
    private readonly DispatcherTimer _versionCheckNoticeTimer;

    /// <summary>
    /// Rebuilds the header text, the CP and XP badges, the tooltip and the accessible name from the
    /// service's current snapshot, then re-evaluates the game access guidance.
    /// </summary>
    private void RefreshAccountHeader()
    {
        // The named header elements are only usable after initialization, and service events can
        // arrive before it.
        if (!IsInitialized) return;
        var account = _accountService.Snapshot?.Account;
        bool connected = _accountService.Connected && account != null;
        // A connected service with no account in its snapshot shows a generic "connected" label
        // instead of a name.
        AccountHeaderText.Text = _accountService.Connected
            ? account == null ? Loc.Translate("ProgramConnectedAccount") : account.DisplayName
            : Loc.Translate("ProgramConnectAccount");
        // The name gets less width when the CP and XP badges sit beside it.
        AccountHeaderText.MaxWidth = connected ? 100 : 180;
        AccountCpBadge.Visibility = AccountXpBadge.Visibility = AccountHeaderDivider.Visibility =
            connected ? Visibility.Visible : Visibility.Collapsed;
        AccountCpText.Text = connected
            ? account!.CreditPoints.ToString("N0", Loc.Culture) + " CP" : "";
        AccountXpText.Text = connected
            ? account!.Xp.ToString("N0", Loc.Culture) + " XP" : "";
        // When offline, the badges are dimmed because they show last-known values.
        AccountCpBadge.Opacity = AccountXpBadge.Opacity =
            _accountService.Offline ? 0.65 : 1;
        AccountCpBadge.ToolTip = AccountCpText.Text + " · " + Loc.Translate("ProgramAccountCpHint");
        AccountXpBadge.ToolTip = AccountXpText.Text + " · " + Loc.Translate("ProgramAccountXpHint");
        var state = Loc.Translate(_accountService.Connected && _accountService.Offline
            ? "ProgramAccountLastKnown" : "ProgramAccountHeading");
        var hint = connected
            ? account!.DisplayName + " · " + AccountCpText.Text + " · " + AccountXpText.Text
                + "\n" + state
            : state;
        var access = _accountService.GameAccess;
        // The repair description is appended only when access needs repair, so the hint stays
        // short otherwise.
        if (access?.RequiresRepair == true)
            hint += "\n" + ProgramGameAccessText.Describe(access, _accountService.GameAccessOffline);
        AccountHeaderButton.ToolTip = hint;
        // The screen reader name mirrors the tooltip, so both carry the same account summary.
        AutomationProperties.SetName(AccountHeaderButton, hint);
        RefreshGameAccessGuidance();
    }

    /// <summary>
    /// Takes over the launch message only when it shows a result, earlier account guidance, or an
    /// error, so other play-bar messages are left alone.
    /// </summary>
    private void RefreshGameAccessGuidance()
    {
        if (!IsInitialized
            || (PlayLaunchMessageText.Tag as string is not ("Result" or "AccountGuidance") && !InlineAlert.IsError(PlayLaunchMessageText)))
            return;
        // Guidance is shown only while launching is otherwise possible; a disabled launch button
        // already has its own reason.
        bool blocked = LaunchGameButton.IsEnabled && _accountService.Connected
            && _accountService.GameAccess?.RequiresRepair == true;
        if (blocked)
        {
            // The tag marks the message as ours, so a later call knows to clear it.
            PlayLaunchMessageText.Tag = "AccountGuidance";
            InlineAlert.Set(PlayLaunchMessageText, false);
            PlayLaunchMessageText.Text = Loc.Translate("GameAccessPlayHint");
            PlayLaunchMessageText.ToolTip = ProgramGameAccessText.Describe(
                _accountService.GameAccess, _accountService.GameAccessOffline);
            SetPlayBarReason(false, Warning);
        }
        else if (PlayLaunchMessageText.Tag as string == "AccountGuidance")
        {
            PlayLaunchMessageText.Tag = null;
            PlayLaunchMessageText.ToolTip = null;
            RefreshPlayStatus();
        }
    }

    private void AccountServiceChanged()
    {
        // InvokeAsync queues the refresh on the UI thread whichever thread raised the change. It
        // is skipped once shutdown has begun, so no work is queued onto a closing dispatcher.
        if (!_realmStatusCancellation.IsCancellationRequested && !Dispatcher.HasShutdownStarted)
            Dispatcher.InvokeAsync(RefreshAccountHeader);
    }

    private void Diagnostics_OnClick(object sender, RoutedEventArgs e) =>
        new ProgramDiagnosticsWindow(this, _accountService).ShowDialog();

    private void NewSupportTicket_OnClick(object sender, RoutedEventArgs e) =>
        new ProgramDiagnosticsWindow(this, _accountService, true).ShowDialog();

    private void Account_OnClick(object sender, RoutedEventArgs e) =>
        new ProgramAccountWindow(this, _accountService).ShowDialog();

    /// <summary>
    /// Refreshes the account, then waits one minute, until cancelled. The wait follows each
    /// refresh, so the interval is measured from when a refresh finishes.
    /// </summary>
    private async Task AccountLoopAsync(CancellationToken cancellation)
    {
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                // Any failure other than this loop's own cancellation is swallowed, so one bad
                // refresh does not stop later ones.
                try { await _accountService.RefreshAsync(cancellation); }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
                catch { }
                await Task.Delay(TimeSpan.FromMinutes(1), cancellation);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    }

    /// <summary>
    /// Run counter: each Begin and End increments it, and callbacks holding an older value do
    /// nothing.
    /// </summary>
    private int _addonProgressRun;
    /// <summary>
    /// Holds the newest report; the reporter writes it and the UI thread reads it.
    /// </summary>
    private AddonProgressSession? _addonProgressSession;
    private readonly Stopwatch _addonProgressClock = new();
    /// <summary>
    /// Replaced on every run, so remaining-time estimates never mix samples from different
    /// installs.
    /// </summary>
    private AddonTimeEstimate _addonTimeEstimate = new();
    private DispatcherTimer? _addonProgressTimer;

    /// <summary>
    /// Resets the clock, estimate and panel for a new batch and returns the reporter the installer
    /// calls with each progress value.
    /// </summary>
    internal Action<AddonBatchProgress> BeginAddonInstallProgress(int total, string destination)
    {
        var run = ++_addonProgressRun;
        var session = new AddonProgressSession(
            new AddonBatchProgress("", AddonInstallPhase.Preparing, 0, total, 0, false, 0));
        _addonProgressSession = session;
        _addonProgressClock.Restart();
        _addonTimeEstimate = new AddonTimeEstimate();
        AddonInstallProgressPanel.ToolTip = destination;
        AddonInstallProgressPanel.Visibility = Visibility.Visible;
        // The timer is created once and reused by later runs; between reports it keeps elapsed and
        // remaining time current.
        _addonProgressTimer ??= new DispatcherTimer(TimeSpan.FromSeconds(1),
            DispatcherPriority.Background, (_, _) => RefreshAddonInstallProgress(), Dispatcher);
        _addonProgressTimer.Start();
        RefreshAddonInstallProgress();

        // Throttle state captured by the returned callback: when it last posted to the UI, and
        // which phase and completed count it last saw.
        long last = 0;
        AddonInstallPhase? phase = null;
        int completed = -1;

        return value =>
        {
            // Reports from a run that was ended or replaced are dropped.
            if (run != Volatile.Read(ref _addonProgressRun)) return;
            // The latest value is stored on every report, even a throttled one, so the next timer
            // tick shows it.
            Volatile.Write(ref session.Latest, value);
            var now = Stopwatch.GetTimestamp();
            // UI posts are skipped when phase and completed count are unchanged and under 100 ms
            // have passed. For example, two reports 40 ms apart in the same phase post once. A
            // finished report always posts.
            if (!value.Finished && phase == value.Phase && completed == value.Completed
                && Stopwatch.GetElapsedTime(last, now).TotalMilliseconds < 100) return;
            last = now;
            phase = value.Phase;
            completed = value.Completed;
            if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // The run is checked again on the UI thread, because End or a new Begin may
                    // have run before this queued refresh.
                    if (run == _addonProgressRun) RefreshAddonInstallProgress();
                }));
        };
    }

    internal void EndAddonInstallProgress()
    {
        // Incrementing the run makes outstanding reporter callbacks and queued refreshes from this
        // run no-ops.
        ++_addonProgressRun;
        _addonProgressTimer?.Stop();
        _addonProgressClock.Stop();
        AddonInstallProgressPanel.Visibility = Visibility.Collapsed;
        _addonProgressSession = null;
    }

    private void RefreshAddonInstallProgress()
    {
        // Does nothing when no install is in progress or the panel is hidden.
        if (AddonInstallProgressPanel.Visibility != Visibility.Visible
            || _addonProgressSession is not { } session) return;
        var value = Volatile.Read(ref session.Latest);
        var preparing = value.Phase == AddonInstallPhase.Preparing;
        var success = value.Finished && value.Failures == 0;
        var failed = value.Finished && value.Failures > 0;
        // Green means finished with no failures, red means finished with failures, and amber means
        // still running.
        string accent = success ? "#A4DA79" : failed ? "#F06464" : "#E5C987";
        AddonInstallHeading.Foreground = AddonInstallPercentText.Foreground =
            (Brush)new BrushConverter().ConvertFromString(accent)!;
        AddonInstallProgressPanel.BorderBrush = (Brush)new BrushConverter().ConvertFromString(
            success ? "#526D32" : failed ? "#8F4641" : "#72562D")!;
        AddonInstallHeading.Text = Loc.Translate(preparing ? "AddonProgressPreparing"
            : success ? "AddonProgressComplete" : failed ? "AddonProgressError" : "AddonProgressInstalling");
        // The percentage is floored, so 99.7 shows as 99 and 100 appears only when the value
        // reaches it.
        AddonInstallPercentText.Text = preparing
            ? ""
            : Loc.FormatText("AddonProgressPercent", (int)Math.Floor(value.Percent));
        AddonInstallBar.IsIndeterminate = preparing;
        AddonInstallBar.Value = value.Percent;
        // The verification phases get their own bar appearance, distinct from plain running.
        AddonInstallBar.Appearance = success ? ProgressAppearance.Complete
            : failed ? ProgressAppearance.Error
            : value.Phase is AddonInstallPhase.VerifyingPackage or AddonInstallPhase.CheckingExisting
                or AddonInstallPhase.VerifyingStaging or AddonInstallPhase.VerifyingInstalled
                ? ProgressAppearance.Verifying : ProgressAppearance.Running;
        // The resource key is built from the phase name, for example "AddonProgress" plus
        // "VerifyingPackage".
        var step = Loc.Translate("AddonProgress" + value.Phase);
        // When finished, this counts successes: 10 completed with 2 failures shows 8 of the total.
        AddonInstallPhaseText.Text = value.Finished
            ? Loc.FormatText("AddonProgressCount", value.Completed - value.Failures, value.Total)
            : value.Name.Length == 0 ? step : value.Name + " · " + step;
        AddonInstallPhaseText.ToolTip = AddonInstallPhaseText.Text;
        // A finished batch shows the total time or a pointer to result details. While running, it
        // shows the count plus an estimate from AddonTimeEstimate, or "estimating" while that
        // returns null.
        AddonInstallTimeText.Text = value.Finished
            ? failed ? Loc.Translate("AddonProgressResultDetails")
                : Loc.FormatText("AddonProgressTook", AddonDuration(_addonProgressClock.Elapsed))
            : preparing ? Loc.Translate("AddonProgressCalculating")
            : Loc.FormatText("AddonProgressCount", value.Completed, value.Total)
              + " · " + (_addonTimeEstimate.Observe(
                            _addonProgressClock.Elapsed, value.Percent) is { } remaining
                        ? Loc.FormatText("AddonProgressRemaining", AddonDuration(remaining))
                        : Loc.Translate("AddonProgressEstimating"));
        // Stopping the timer and clock here freezes the reported duration at the moment the batch
        // finished.
        if (value.Finished)
        {
            _addonProgressTimer?.Stop();
            _addonProgressClock.Stop();
        }
    }

    /// <summary>
    /// Under 90 s, the value is rounded up to a multiple of 5 seconds, at least 1. From 90 s on,
    /// whole minutes are rounded up.
    /// </summary>
    private static string AddonDuration(TimeSpan time) => time.TotalSeconds < 90
        ? Loc.FormatText("AddonProgressSeconds", Math.Max(1, (int)Math.Ceiling(time.TotalSeconds / 5) * 5))
        : Loc.FormatText("AddonProgressMinutes", (int)Math.Ceiling(time.TotalMinutes));
}
