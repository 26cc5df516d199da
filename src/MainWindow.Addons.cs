/*
 * Runs the add-on page and the game file check of the main window. The file check refuses to start
 * while add-ons are installing or setup is running, and needs a detected client in the chosen
 * folder. While its modal screen is open, `_clientMaintenance` stays set, and the screen can lead
 * into a game download once it closes. Add-on sorting rebuilds the sort descriptions of the
 * `FilteredAddons` view from the sort box index and a direction flag, then restores the selection
 * and expander state. `_changingAddonOrder` tells the selection handler that a change came from
 * re-sorting, and `RefreshAddonOrder` batches re-sorts caused by item property changes into one
 * dispatcher call.
 */
using System.ComponentModel;
using System.Windows;
using FontAwesome.Sharp;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Controls;
using CalreTra.App.Controls;
using CalreTra.App.Localization;
using CalreTra.App.Services;
using CalreTra.App.ViewModels;

namespace CalreTra.App;

public partial class MainWindow
{
    private void GameFileCheck_OnClick(object sender, RoutedEventArgs e)
    {
        // Returns without a message when a check is already open, since the flag stays set for the
        // whole modal dialog.
        if (_clientMaintenance)
            return;
        if (_addonsInstalling || _setupTask is not null)
        {
            ProgramDialog.Show(this, Loc.Translate("FilesBusy"), Loc.Translate("FilesTitle"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var detection = _wowClientService.Validate(_wowDirectory ?? "");
        if (!detection.IsDetected)
        {
            ProgramDialog.Show(this, Loc.Translate("ChooseVerifiedFirst"), Loc.Translate("FilesTitle"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The flag stays set until the modal screen closes; the finally block clears it,
        // revalidates and refreshes status even if the screen throws.
        _clientMaintenance = true;
        RefreshUpdateStatus();
        GameFileCheckScreen? screen = null;
        try
        {
            screen = new GameFileCheckScreen(this, detection, null, null, _setupFolder == null);
            screen.Dialog.ShowDialog();
        }
        finally
        {
            _clientMaintenance = false;
            RevalidateSelection();
            RefreshUpdateStatus();
        }
        // The download runs only after the finally block has cleared the maintenance flag and
        // refreshed status.
        if (screen?.DownloadRequested == true)
            DownloadGame_OnClick(sender, e);
    }

    private void AddonHistory_OnClick(object sender, RoutedEventArgs e)
    {
        if (AddonsList.SelectedItem is AddonItemViewModel addon)
        {
            AddonHistoryScreen.Create(this, addon.Definition).ShowDialog();
        }
    }

    private void AddonSort_OnChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized)
            return;
        var index = AddonSortBox.SelectedIndex;
        // Indexes 1 (package date) and 3 (selected) sort descending, and 0 (name) and 2 (status)
        // ascending; choosing a sort discards any manual reversal.
        _addonSortDescending = index is 1 or 3;
        ApplyAddonSort();
    }

    private void ReverseAddonSort_OnClick(object sender, RoutedEventArgs e)
    {
        _addonSortDescending = !_addonSortDescending;
        ApplyAddonSort();
    }

    private void ApplyAddonSort()
    {
        var selected = AddonsList.SelectedItem;
        var expanded = AddonDetailsExpander.IsExpanded;
        // Any other index, including -1 when nothing is chosen, sorts by name.
        var key = AddonSortBox.SelectedIndex switch
        {
            1 => nameof(AddonItemViewModel.PackageDate),
            2 => nameof(AddonItemViewModel.StatusOrder),
            3 => nameof(AddonItemViewModel.IsSelected),
            _ => nameof(AddonItemViewModel.Name)
        };
        // Selection changes raised by re-sorting must not collapse the details expander;
        // `AddonSelection_OnChanged` checks this flag.
        _changingAddonOrder = true;
        try
        {
            // `DeferRefresh` re-sorts the view once, when disposed, instead of after each
            // description change.
            using (FilteredAddons.DeferRefresh())
            {
                FilteredAddons.SortDescriptions.Clear();
                FilteredAddons.SortDescriptions.Add(
                    new(key, _addonSortDescending ? ListSortDirection.Descending : ListSortDirection.Ascending));
                // Name breaks ties, e.g. two add-ons with the same status stay alphabetical; it
                // stays ascending even when the main key is reversed.
                if (key != nameof(AddonItemViewModel.Name))
                FilteredAddons.SortDescriptions.Add(
                    new(nameof(AddonItemViewModel.Name), ListSortDirection.Ascending));
            }
            // The selection and expander state come back only if the item is still in the filtered
            // view.
            if (selected != null && FilteredAddons.Contains(selected))
            {
                AddonsList.SelectedItem = selected;
                AddonDetailsExpander.IsExpanded = expanded;
            }
        }
        finally
        {
            _changingAddonOrder = false;
        }
        AddonSortDirectionIcon.Icon = _addonSortDescending ? IconChar.ArrowDownWideShort : IconChar.ArrowUpShortWide;
    }

    private void RefreshAddonOrder(System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Re-sorts only when the changed property is the active key: `State` under status sort
        // (index 2), `IsSelected` under selected sort (index 3); it also returns when a re-sort is
        // already queued.
        if (_addonSortPending
            || (AddonSortBox.SelectedIndex != 2 || e.PropertyName != nameof(AddonItemViewModel.State))
            && (AddonSortBox.SelectedIndex != 3 || e.PropertyName != nameof(AddonItemViewModel.IsSelected)))
            return;
        // When many items change at once, e.g. selecting all, this queues a single
        // `ApplyAddonSort` on the dispatcher instead of one per item.
        _addonSortPending = true;
        Dispatcher.BeginInvoke(() =>
        {
            _addonSortPending = false;
            ApplyAddonSort();
        });
    }

    private void AddonSelection_OnChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only user-made selection changes collapse the details; the null check covers events
        // raised while the expander field is still null.
        if (!_changingAddonOrder && AddonDetailsExpander is not null)
            AddonDetailsExpander.IsExpanded = false;
    }

    private void AddonFolderMenu_OnClick(object sender, RoutedEventArgs e)
    {
        // Anchors the context menu to the button before opening it, so a plain click shows it
        // there.
        AddonFolderMenuButton.ContextMenu.PlacementTarget = AddonFolderMenuButton;
        AddonFolderMenuButton.ContextMenu.IsOpen = true;
    }
}
