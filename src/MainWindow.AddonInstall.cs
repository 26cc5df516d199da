/*
 * Drives add-on installation and removal from the main window. Selection changes flow into
 * UpdateSelectionSummary, which enables Install and the removal actions only when no install or
 * scan is running and a client is detected. An install click first inspects every selected add-on
 * on a worker thread and shows the review dialog. Only after the user accepts does it hand the
 * batch, with per-add-on work weights, to the install service. The shared _addonsInstalling flag
 * is raised before any awaited work and cleared in finally, and while it is set it also keeps the
 * apply-update button disabled through RefreshUpdateStatus.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalreTra.App.Controls;
using CalreTra.App.Localization;
using CalreTra.App.Models;
using CalreTra.App.Services;
using CalreTra.App.ViewModels;

namespace CalreTra.App;

public partial class MainWindow
{
    /// <summary>
    /// Refreshes the selected-add-on counter and Install button copy.
    /// </summary>
    private void UpdateSelectionSummary()
    {
        // The count drives both texts below; for example, 12 add-ons with 3 ticked gives a summary
        // built from (12, 3) and a button caption built from 3.
        var selectedCount = Addons.Count(addon => addon.IsSelected);
        SelectionSummaryText.Text = Loc.FormatText("AddonSelectionCount", Addons.Count, selectedCount);
        InstallSelectedButton.Content = Loc.FormatText("AddonInstallCount", selectedCount);
        // Install is enabled only when at least one add-on is ticked, no install or scan is
        // running, and detection has positively found a client, so a null detection also counts as
        // not found.
        InstallSelectedButton.IsEnabled = selectedCount > 0 && !_addonsInstalling && !_addonsScanning && _clientDetection?.IsDetected == true;

        AddonSelectionToolbar.IsEnabled = !_addonsInstalling;
        SelectRecommendedButton.ToolTip = AddonCatalog.RecommendedDescription;
        // Removal actions follow the same busy and detection rules as Install but do not depend on
        // the selection count.
        AddonRemovalActions.IsEnabled = !_addonsInstalling && !_addonsScanning && _clientDetection?.IsDetected == true;
    }

    private async void InstallSelected_OnClick(object sender, RoutedEventArgs e)
    {
        var selected = Addons.Where(addon => addon.IsSelected).ToArray();
        if (selected.Length == 0)
        {
            ProgramDialog.Show(this, Loc.Translate("InstallChooseAddonFirst"), Loc.Translate("WindowTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Both the stored directory and a positive detection are required, so a directory chosen
        // but not verified is still refused.
        if (string.IsNullOrWhiteSpace(_wowDirectory) || _clientDetection is not { IsDetected: true })
        {
            ProgramDialog.Show(this, Loc.Translate("ChooseVerifiedFirst"), Loc.Translate("WindowTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var client = _clientDetection!;
        var clientDirectory = client.Directory;
        // A second guard against re-entry; it is checked after the dialogs above, so a click that
        // slips through while a batch runs exits without touching any state.
        if (_addonsInstalling) return;

        // The flag is raised and the buttons are repainted before the first await, so nothing can
        // be clicked again while the inspection runs.
        _addonsInstalling = true;
        UpdateSelectionSummary();
        RefreshUpdateStatus();
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            var preparation = BeginAddonInstallProgress(selected.Length, clientDirectory);
            // Content review inspects every selected add-on; keep that pass off
            // the UI dispatcher.
            var reviews = await Task.Run(() => selected.ToDictionary(
                addon => addon.Definition.Id,
                addon =>
                {
                    // Each add-on reports the Preparing phase just before its inspection, so the
                    // progress view names the add-on currently being inspected.
                    preparation.Invoke(new AddonBatchProgress(addon.Name, AddonInstallPhase.Preparing, 0, selected.Length, 0d, false, 0));
                    return AddonContentInspection.Detect(clientDirectory, addon.Definition, default);
                }));
            // Preparation progress and the wait cursor are cleared before the modal review dialog,
            // which needs normal interaction.
            EndAddonInstallProgress();
            Mouse.OverrideCursor = null;
            var addonsDirectory = Path.Combine(clientDirectory, "Interface", "AddOns");
            var backupRecordDirectory = Path.Combine(
                clientDirectory, "Interface", "CalreTra-program-backup", "backups");
            // Any answer other than OK ends the click here; the finally block still clears the
            // busy flag and closes progress.
            if (ProgramDialog.ShowAddonReview(this, selected, reviews, addonsDirectory, backupRecordDirectory)
                != MessageBoxResult.OK) return;

            Mouse.OverrideCursor = Cursors.Wait;
            var progress = BeginAddonInstallProgress(selected.Length, clientDirectory);
            // The same reviews dictionary the user just approved is passed to the install, instead
            // of inspecting again.
            var result = await Task.Run<AddonBatchResult>(() => InstallAddonBatch(
                client, selected, AddonPayloadSource.Open, reviews, progress));
            RefreshAddonInstallProgress();
            RevalidateSelection();
            // The cursor is restored before the modal result dialog opens.
            Mouse.OverrideCursor = null;
            ProgramDialog.ShowAddonResult(this, clientDirectory, result);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // File-system failures are reported at the click site.
            EndAddonInstallProgress();
            // Progress is closed before the warning dialog opens, so the dialog does not sit under
            // the progress view; the finally block then repeats the same cleanup harmlessly.
            Mouse.OverrideCursor = null;
            ProgramDialog.Show(this, ex.Message, Loc.Translate("InstallTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on every exit path, including the early return after a declined review, so the
            // busy flag can never stay set.
            EndAddonInstallProgress();
            _addonsInstalling = false;
            Mouse.OverrideCursor = null;
            UpdateSelectionSummary();
            RefreshUpdateStatus();
        }
    }

    /// <summary>
    /// Installs the given add-ons into the detected client and returns the
    /// result message. The optional <paramref name="progress"/> callback
    /// reports the current batch phase.
    /// </summary>
    internal string InstallAddons(
        IReadOnlyList<AddonItemViewModel> selected,
        Func<AddonPayloadSource?> openPayload,
        Action<AddonBatchProgress>? progress = null)
        => InstallAddonBatch(_clientDetection, selected, openPayload, null, progress).ToMessage();

    /// <summary>
    /// Hands the selected add-ons to the install service, each weighted by its package's work.
    /// </summary>
    internal AddonBatchResult InstallAddonBatch(
        WowClientDetection? client,
        IReadOnlyList<AddonItemViewModel> selected,
        Func<AddonPayloadSource?> openPayload,
        IReadOnlyDictionary<string, AddonDetection>? reviews,
        Action<AddonBatchProgress>? progress)
        => _addonInstallService.InstallBatch(client,
            selected.Select(addon => (addon.Definition, GetAddonWorkWeight(addon))).ToArray(), openPayload, reviews, progress);

    /// <summary>
    /// Uninstalls the add-on shown in the details pane. The snapshot of its last scan is what the
    /// user saw, so a change since then stops the removal.
    /// </summary>
    private async void RemoveAddon_OnClick(object sender, RoutedEventArgs e)
    {
        // One combined guard: the clicked element must carry an add-on, no batch may be running,
        // the detected client must have a non-null directory (bound to game), and the user must
        // confirm; any failure returns without side effects.
        if ((sender as FrameworkElement)?.DataContext is not AddonItemViewModel addon || _addonsInstalling
            || _clientDetection is not { IsDetected: true, Directory: { } game } client
            || ProgramDialog.ShowAddonRemoval(this, addon.Name, game) != MessageBoxResult.OK)
            return;
        var definition = addon.Definition;
        // The definition and snapshot are read on the UI thread before the await, so the removal
        // compares against what was on screen.
        var snapshot = addon.Detection.Snapshot;
        // The install flag also freezes the other add-on actions and the update button meanwhile.
        _addonsInstalling = true;
        UpdateSelectionSummary();
        RefreshUpdateStatus();
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // The removal result carries its own success flag and message, which choose the dialog
            // icon and text.
            var result = await Task.Run(() => _addonInstallService.Remove(client, definition, snapshot));
            Mouse.OverrideCursor = null;
            ProgramDialog.Show(this, result.Message, Loc.Translate("AddonRemove"), MessageBoxButton.OK,
                result.Succeeded ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally
        {
            _addonsInstalling = false;
            Mouse.OverrideCursor = null;
            // The selection is revalidated after every removal attempt, whether or not it
            // succeeded.
            RevalidateSelection();
            UpdateSelectionSummary();
            RefreshUpdateStatus();
        }
    }

    private void SelectAll_OnClick(object sender, RoutedEventArgs e)
        => SetAddonSelection(_ => true);

    private void SelectRecommended_OnClick(object sender, RoutedEventArgs e)
        => SetAddonSelection(addon => AddonCatalog.RecommendedIds.Contains(addon.Definition.Id));

    private void SelectNone_OnClick(object sender, RoutedEventArgs e)
        => SetAddonSelection(_ => false);

    private void SetAddonSelection(Func<AddonItemViewModel, bool> select)
    {
        // Setting IsSelected one item at a time means each change can raise its own property
        // notification.
        foreach (var addon in Addons)
            addon.IsSelected = select(addon);
    }

    private void Addon_OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The is pattern binds tighter than &&, so this reads as (IsSelected or Detection) and
        // IsInitialized.
        if (e.PropertyName is nameof(AddonItemViewModel.IsSelected) or nameof(AddonItemViewModel.Detection)
            && IsInitialized)
        {
            UpdateSelectionSummary();
        }
        // Order refresh receives every property change, not only selection and detection changes,
        // and leaves the filtering to RefreshAddonOrder.
        if (IsInitialized) RefreshAddonOrder(e);
    }
}
