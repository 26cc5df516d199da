/*
 * Shared helpers for the main window: palette colors, two HTTP clients with two-minute timeouts,
 * the addon search filter, section switching that shows one page and tags its nav tile, nav status
 * text with a normal and a dimmed brush, and an atomic counter of received update bytes.
 * SetupStepRow turns one setup step's state, percent and pause flag into bound display text,
 * visibilities and bar values, raising change notifications only for what changed.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CalreTra.App.Models;
using CalreTra.App.Controls;
using CalreTra.App.Services;
using CalreTra.App.ViewModels;
using CalreTra.App.Localization;

namespace CalreTra.App;

public partial class MainWindow
{
    /// <summary>
    /// Holds the most recent batch progress snapshot; Latest is a plain field that is overwritten
    /// as new progress arrives.
    /// </summary>
    private sealed class AddonProgressSession
    {
        internal AddonBatchProgress Latest;
        public AddonProgressSession(AddonBatchProgress initial) => Latest = initial;
    }

    private static readonly Color Good = Color.FromRgb(0x84, 0xAF, 0x43);
    private static readonly Color Warning = Color.FromRgb(0xD3, 0x9D, 0x37);
    private static readonly Color Neutral = Color.FromRgb(0xB8, 0xAA, 0x8F);
    private static readonly Color Muted = Color.FromRgb(0xA9, 0x9C, 0x86);
    private static readonly Color Body = Color.FromRgb(0xD1, 0xC4, 0xAD);
    private static readonly Color ReadyGreen = Color.FromRgb(0x9C, 0xC5, 0x5E);
    private static readonly HttpClient SetupHttp = new() { Timeout = TimeSpan.FromMinutes(2) };
    private static readonly HttpClient UpdateHttp = new() { Timeout = TimeSpan.FromMinutes(2) };
    /// <summary>
    /// Non-addon items never pass; a blank search box passes every addon; otherwise the trimmed
    /// text must appear in the name or description, ignoring case, so " map " matches "Minimap".
    /// </summary>
    private bool MatchesAddonSearch(object item) => item is AddonItemViewModel addon && (string.IsNullOrWhiteSpace(AddonSearchBox?.Text) ||
        addon.Name.Contains(AddonSearchBox.Text.Trim(), StringComparison.CurrentCultureIgnoreCase) ||
        addon.Description.Contains(AddonSearchBox.Text.Trim(), StringComparison.CurrentCultureIgnoreCase));
    private void OnVersionNoticeClosed(object? sender, EventArgs e) => HideVersionCheckNotice();
    private void OnCountdownTick(object? sender, EventArgs e) => RefreshCountdown();
    /// <summary>
    /// Queued at Background priority, so the refresh runs after higher-priority dispatcher work
    /// instead of inside the raising event.
    /// </summary>
    private void ScheduleCountdownRefresh(object? sender, EventArgs e) => Dispatcher.BeginInvoke(new Action(RefreshCountdown), DispatcherPriority.Background);
    private void OnVersionNoticeHidden(object? sender, EventArgs e) => HideVersionCheckNotice();

    /// <summary>
    /// The page becomes visible and its tile is tagged "Selected" only when current equals owner;
    /// otherwise the page collapses and the tag is cleared.
    /// </summary>
    private static void ApplySectionVisibility(FrameworkElement page, FrameworkElement navTile, Section owner, ref Section current)
    {
        page.Visibility = current == owner ? Visibility.Visible : Visibility.Collapsed;
        navTile.Tag = current == owner ? "Selected" : null;
    }

    internal static void SetNavStatus(TextBlock target, string text, Color color)
    {
        target.Text = text;
        // Tag carries a brush pair rather than a single brush, so styles can pick the normal or
        // selected brush.
        target.Tag = NavStatusBrushes.From(color);
    }
    /// <summary>
    /// Falls back to a weight of 1 when the addon has no approved manifest, so it still counts in
    /// the batch total.
    /// </summary>
    internal static double GetAddonWorkWeight(AddonItemViewModel addon) => AddonPackageRepository.ApprovedFor(addon.Definition.Id) is { } manifest
        ? AddonInstallProgress.Work(manifest.Files) : 1;
    /// <summary>
    /// The selected brush uses integer division of each channel by 3; for example, Good's red 0x84
    /// (132) becomes 44.
    /// </summary>
    private sealed record NavStatusBrushes(Brush Normal, Brush Selected)
    { public static NavStatusBrushes From(Color color) => new(StatusBrush(color), StatusBrush(Color.FromRgb((byte)(color.R / 3), (byte)(color.G / 3), (byte)(color.B / 3)))); }
    /// <summary>
    /// Interlocked makes the addition atomic, so byte counts added from several threads are not
    /// lost.
    /// </summary>
    private void AddUpdateReceived(long delta)
        => Interlocked.Add(ref _updateReceived, delta);

    private enum Section
    {
        Home,
        Play,
        Addons,
        Tools,
        Settings,
    }
}

/// <summary>
/// index is zero-based; the step number and translation keys use index + 1.
/// </summary>
internal sealed class SetupStepRow(int index) : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private SetupStepState state;
    private double percent;
    private bool paused;
    private AppLanguage language = Loc.Language;
    public void Apply(SetupStepState newState, double newPercent, bool isPaused)
    {
        // A language change counts as a phase change, so every text is re-read in the new
        // language.
        bool phaseChanged = state != newState || paused != isPaused || language != Loc.Language;
        bool percentChanged = percent != newPercent;
        state = newState; percent = newPercent; paused = isPaused;
        language = Loc.Language;
        // A null property name tells bindings that all properties changed; a percent-only change
        // raises just the two percent properties.
        if (phaseChanged) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null)); return; }
        if (percentChanged) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PercentLabel))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BarPercent))); }
    }
    public string Number => Loc.Number(index + 1);
    public string Name => Loc.Translate($"PlayStep{index + 1}");
    /// <summary>
    /// Index 4 and any other value fall through to the step 5 text.
    /// </summary>
    public string Detail => index switch { 0 => Loc.FormatText("PlayStep1Detail", Loc.Size(GameSetupPlan.DiscBytes)),
        1 => Loc.FormatText("PlayStep2Detail", Loc.Size(GameSetupPlan.UpdateBytes)), 2 => Loc.FormatText("PlayStep3Detail", Loc.Number(GameSetupPlan.RebuiltSounds)),
        3 => Loc.Translate("PlayStep4Detail"), _ => Loc.FormatText("PlayStep5Detail", GameSetupPlan.ClientFiles, Loc.Size(GameSetupPlan.ClientBytes)) };
    public string State => Loc.Translate(state == SetupStepState.Done ? "PlayStepDone" : "PlayStepWaiting");
    /// <summary>
    /// Flooring makes the capped 99.9 display as 99.
    /// </summary>
    public string PercentLabel => Loc.FormatText("PlayPercent", Math.Floor(BarPercent));
    public Visibility PauseVisibility => paused ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DoneVisibility => state == SetupStepState.Done ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ActiveVisibility => state == SetupStepState.Active ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Capped at 99.9 until the step is Done, so a running step never shows a full bar or reads
    /// "100%".
    /// </summary>
    public double BarPercent => state == SetupStepState.Done ? 100 : Math.Clamp(percent, 0, 99.9);
    /// <summary>
    /// Done takes precedence over paused; Verifying applies only to index 4 while it is neither
    /// done nor paused.
    /// </summary>
    public ProgressAppearance BarAppearance => state == SetupStepState.Done ? ProgressAppearance.Complete
        : paused ? ProgressAppearance.Paused : index == 4 ? ProgressAppearance.Verifying : ProgressAppearance.Running;
}
