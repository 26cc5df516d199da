/*
 * Handles this window's update button, third-party notices link and custom title bar. Applying an
 * update first checks that one is ready and replaceable. If setup is running, the user must
 * confirm before it is cancelled and awaited. The replacement then runs off the UI thread, and the
 * window closes only if it reports no problem.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CalreTra.App.Controls;
using CalreTra.App.Localization;
using CalreTra.App.Services;

namespace CalreTra.App;

public partial class MainWindow
{
    private async void ApplyUpdate_OnClick(object sender, RoutedEventArgs e)
    {
        // Does nothing unless an update is ready with a feed and no addon install or client
        // maintenance is underway.
        if (!_updateReady || _updateCheck?.Feed is not { } feed || _addonsInstalling || _clientMaintenance) return;
        var target = Environment.ProcessPath;
        if (ProgramUpdateService.ReplaceProblem(target, ProgramUpdateService.IsSingleFile) is { } replaceProblem)
        {
            UpdateMessageText.Text = replaceProblem;
            return;
        }
        if (_setupTask is { } setupTask)
        {
            if (ProgramDialog.Show(this, Loc.Translate("UpdatePauseSetup"), Loc.Translate("WindowTitle"),
                    MessageBoxButton.OKCancel, MessageBoxImage.Question, Loc.Translate("ButtonRestartToUpdate")) != MessageBoxResult.OK) return;
            _setupCancellation?.Cancel();
            // Waiting for the cancelled setup keeps it from overlapping the replacement; its
            // expected cancellation exception is ignored.
            try { await setupTask; } catch (OperationCanceledException) { }
        }
        ApplyUpdateButton.IsEnabled = false;
        // Runs on a thread pool thread so the UI stays responsive; a non-null result is a message
        // to show, after which the update status is refreshed.
        var problem = await Task.Run(() => _updateService.StartReplacement(feed, target, Environment.ProcessId, new SystemUpdateHost()));
        if (problem is not null) { UpdateMessageText.Text = problem; RefreshUpdateStatus(); return; }
        Close();
    }

    private void ThirdPartyNotices_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var notices = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CalreTra-program", "THIRD-PARTY-NOTICES.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(notices)!);
            // Both embedded resources are joined into one file, replacing any earlier copy; a
            // resource that is not found yields null and is skipped.
            using (var file = File.Create(notices))
                foreach (var resource in new[] { "CalreTra.ThirdPartyNotices", "CalreTra.RuntimeNotices" })
                using (var text = typeof(App).Assembly.GetManifestResourceStream(resource))
                    text?.CopyTo(file);
            // Shell execution opens the text file in its associated viewer.
            Process.Start(new ProcessStartInfo(notices) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            UpdateMessageText.Text = Loc.Translate("NoticesOpenFailed");
        }
    }

    /// <summary>
    /// Dragging only on a single click leaves double clicks free for other handling.
    /// </summary>
    private void TitleBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ClickCount == 1) DragMove(); }
    private void Minimize_OnClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Close_OnClick(object sender, RoutedEventArgs e) => Close();
}
