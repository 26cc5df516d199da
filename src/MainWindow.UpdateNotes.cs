/*
 * Builds the release history list on the settings page and shows notes for the chosen release.
 * `RefreshReleaseHistory` merges the built-in history with the update feed, orders releases newest
 * first and picks an entry. It skips all of this when a signature of language, version and note
 * texts is unchanged. `RefreshSelectedReleaseNotes` chooses summary or detailed notes in the
 * current language, falling back to the other language. It takes detailed mode from the user's
 * toggle or from whether the details fit. Selection, toggle, resize and header-update events all
 * lead back to it, with flags that suppress re-entry during rebuilds and batch resize work.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using CalreTra.App.Localization;
using CalreTra.App.Services;

namespace CalreTra.App;

public partial class MainWindow
{
    private void RefreshReleaseHistory(ProgramUpdateFeed? feed)
    {
        var czech = Loc.Language == AppLanguage.Czech;
        // Any change of language, feed version or note text changes the signature and forces a
        // rebuild; a repeat call with the same feed returns here.
        var signature = $"{czech}|{feed?.Version}|{feed?.NotesFor(czech)}|{feed?.Notes?.Details?.EnglishText}|{feed?.Notes?.Details?.CzechText}";
        if (_releaseNotesKey == signature)
            return;
        _releaseNotesKey = signature;
        var selected = (ReleaseHistoryBox.SelectedItem as ProgramReleaseNotes)?.Version;
        // A newer feed version is auto-selected only the first time it is seen, so later refreshes
        // keep the user's choice.
        if (feed != null && feed.ParsedVersion > _updateService.Current && _availableReleaseVersion != feed.Version)
        {
            selected = feed.Version;
            _availableReleaseVersion = feed.Version;
        }
        var releases = ProgramReleaseHistory.All.ToList();
        if (feed != null)
        {
            // Feed notes in the current language replace a built-in entry of the same version; a
            // newer version without such notes still gets an empty entry if it is not listed yet.
            if (!string.IsNullOrWhiteSpace(feed.NotesFor(czech)))
            {
                releases.RemoveAll(item => item.Version == feed.Version);
                releases.Add(new(feed.Version, feed.Notes));
            }
            else if (feed.ParsedVersion > _updateService.Current && releases.All(item => item.Version != feed.Version))
            {
                releases.Add(new(feed.Version, new(null, null, null)));
            }
        }
        // Orders by the parsed version rather than the version text.
        var ordered = releases
            .OrderByDescending(item => ProgramUpdateFeed.ParseVersion(item.Version))
            .ToArray();
        // Suppresses `ReleaseHistory_OnChanged` during the swap; the notes are refreshed once at
        // the end instead.
        _changingReleaseHistory = true;
        try
        {
            ReleaseHistoryBox.ItemsSource = ordered;
            ReleaseHistoryBox.SelectedItem = ordered.FirstOrDefault(item => item.Version == selected) ?? ordered.FirstOrDefault();
        }
        finally
        {
            _changingReleaseHistory = false;
        }
        UpdateNotesPanel.Visibility = ordered.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        RefreshSelectedReleaseNotes();
    }

    private void HeaderUpdate_OnClick(object sender, RoutedEventArgs e)
    {
        ShowSection(Section.Settings);
        // Only an available update jumps to its own notes; otherwise the settings page opens with
        // the current selection.
        if (_updateCheck is { Status: UpdateCheckStatus.Available, Feed: { } feed })
        {
            RefreshReleaseHistory(feed);
            ReleaseHistoryBox.SelectedItem = ReleaseHistoryBox.Items.OfType<ProgramReleaseNotes>()
                .FirstOrDefault(release => release.Version == feed.Version);
            UpdateNotesScrollViewer.ScrollToTop();
        }
    }

    private void ReleaseHistory_OnChanged(object sender, SelectionChangedEventArgs e)
    {
        // The null check covers selection events raised while the details button field is still
        // null.
        if (_changingReleaseHistory || ReleaseNoteDetailsButton == null)
            return;
        RefreshSelectedReleaseNotes();
    }

    private void ReleaseDetails_OnClick(object sender, RoutedEventArgs e)
    {
        // The user's toggle overrides the automatic choice until a different release is shown.
        _releaseNotesDetailOverride = ReleaseNoteDetailsButton.IsChecked == true;
        RefreshSelectedReleaseNotes();
    }

    private void UpdateNotesViewport_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Resize events coalesce into one refresh, run at Loaded priority after layout has
        // settled.
        if (_releaseNotesLayoutPending)
            return;
        _releaseNotesLayoutPending = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            _releaseNotesLayoutPending = false;
            RefreshSelectedReleaseNotes();
        });
    }

    private void RefreshSelectedReleaseNotes()
    {
        if (ReleaseHistoryBox.SelectedItem is not ProgramReleaseNotes selected)
            return;
        // Showing a different release resets the manual toggle and scrolls to the top.
        if (_displayedReleaseVersion != selected.Version)
        {
            _displayedReleaseVersion = selected.Version;
            _releaseNotesDetailOverride = null;
            UpdateNotesScrollViewer.ScrollToTop();
        }
        var czech = Loc.Language == AppLanguage.Czech;
        var releaseNotes = ReleaseNoteItems.Parse(czech
            ? selected.Notes.Cs ?? selected.Notes.En
            : selected.Notes.En ?? selected.Notes.Cs);
        var detailedNotes = ReleaseNoteItems.Parse(czech
            ? selected.Notes.Details?.CzechText ?? selected.Notes.Details?.EnglishText
            : selected.Notes.Details?.EnglishText ?? selected.Notes.Details?.CzechText);
        // With no summary in either language, a single placeholder line is shown.
        if (releaseNotes.Length == 0)
            releaseNotes = [Loc.Translate("ReleaseNotesUnavailable")];
        var hasDetails = detailedNotes.Length > 0;
        ReleaseNoteDetailsButton.Visibility = hasDetails ? Visibility.Visible : Visibility.Collapsed;
        // Without details the summary is always shown and the button is hidden; otherwise the
        // toggle decides, or `FullReleaseNotesFit` when no toggle is set.
        var expanded = hasDetails && (_releaseNotesDetailOverride ?? FullReleaseNotesFit(detailedNotes));
        ReleaseNoteDetailsButton.IsChecked = expanded;
        ReleaseNoteDetailsButton.Content = Loc.Translate(expanded ? "ReleaseNotesSummary" : "WorkspaceDetails");
        var items = expanded ? detailedNotes : releaseNotes;
        // Reassigns `ItemsSource` only when the lines differ, so resize-driven refreshes do not
        // rebuild the list.
        if (UpdateNotesList.ItemsSource is not string[] current || !current.SequenceEqual(items))
            UpdateNotesList.ItemsSource = items;
        UpdateNotesHeadingText.Text = Loc.FormatText("ReleaseNotesCount", items.Length);
    }
}
