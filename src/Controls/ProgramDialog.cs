/*
 * Builds and shows a themed modal dialog that takes the place of a message box but supports only
 * OK and OK/Cancel, plus purpose-built variants for events, game downloads, addon install review
 * and results, addon removal, repair, setup stop and generic tool windows. Each Create method
 * builds the base window through the constructor, directly or via Readable, then fills or replaces
 * BodyScroll's content using the small builders Stack, Text, PathBox, Line, Summary, More and
 * Table. Each Show method passes its factory to WithResources, which makes sure an Application
 * with resources exists, dims the owner's content, shows the dialog modally and returns Result.
 * Result starts as the dismiss value, and only the primary button sets it to OK.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CalreTra.App.Models;
using CalreTra.App.Services;
using CalreTra.App.ViewModels;
using FontAwesome.Sharp;

namespace CalreTra.App.Controls;

public partial class ProgramDialog
{
    /// <summary>
    /// Hex colour strings shared by the builders; they are parsed by BrushConverter or
    /// ColorConverter, so they must stay in a form those converters accept.
    /// </summary>
    private const string Gold = "#E5C987";
    private const string Muted = "#B9AC96";
    private const string Green = "#A4DA79";
    private const string Amber = "#E4B65A";
    private const string Red = "#F08080";
    private const string Blue = "#9DCCE4";

    /// <summary>
    /// Kept so Cancel_OnClick can tell a one-button dialog, where any dismissal counts as OK, from
    /// a two-button one.
    /// </summary>
    private readonly MessageBoxButton _buttons;

    /// <summary>
    /// Holds the value that closing the window by any route other than the buttons or Escape
    /// returns, because it is set in the constructor before the window can be shown.
    /// </summary>
    internal MessageBoxResult Result { get; private set; }

    internal ProgramDialog(Window owner, string message, string caption,
        MessageBoxButton buttons, MessageBoxImage image,
        string? primaryLabel = null)
    {
        // The window has only a primary and a cancel button, so any other button set throws before
        // any UI is built.
        if (buttons is not (MessageBoxButton.OK or MessageBoxButton.OKCancel))
            throw new ArgumentOutOfRangeException(nameof(buttons));

        _buttons = buttons;
        // Closing without pressing the primary button means OK for a one-button dialog and Cancel
        // for OK/Cancel.
        Result = buttons == MessageBoxButton.OK ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        // Must run before any named element such as BodyScroll or HeadingText is touched, since
        // those fields are null until then.
        InitializeComponent();
        // Registers the AddonScrollBar style as the implicit style for scroll bars inside the
        // body; FindResource throws if the key cannot be found, which is why WithResources creates
        // an App when none exists.
        BodyScroll.Resources[typeof(ScrollBar)] = FindResource("AddonScrollBar");

        Title = caption;
        HeadingText.Text = caption;
        MessageText.Text = message;
        // A caller-supplied label wins; otherwise one-button dialogs say OK and two-button dialogs
        // say Continue.
        PrimaryButton.Content = primaryLabel ?? Localization.Loc.Translate(buttons == MessageBoxButton.OK
            ? "DialogOK" : "DialogContinue");
        CancelButton.Content = Localization.Loc.Translate("DialogCancel");
        CancelButton.Visibility = buttons == MessageBoxButton.OKCancel
            ? Visibility.Visible : Visibility.Collapsed;
        CloseButton.ToolTip = Localization.Loc.Translate("DialogClose");
        // The automation name is copied once from the label, so code that relabels a button
        // afterwards has to set the name again, as CreateSetupStop does for Cancel.
        PrimaryButton.SetValue(System.Windows.Automation.AutomationProperties.NameProperty,
            PrimaryButton.Content);

        // None, Information and any other value fall through to the information icon.
        StateIcon.Icon = image switch
        {
            MessageBoxImage.Error => IconChar.CircleXmark,
            MessageBoxImage.Warning => IconChar.TriangleExclamation,
            MessageBoxImage.Question => IconChar.CircleQuestion,
            _ => IconChar.CircleInfo
        };

        // Error and Warning share the warm red palette and mark the message text as an alert;
        // Question and Information keep the XAML colours.
        if (image is MessageBoxImage.Error or MessageBoxImage.Warning)
        {
            StateIcon.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xAA, 0x8D));
            HeadingText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xD0, 0xC3));
            Controls.InlineAlert.Set(MessageText, true);
        }

        // This pattern also rejects null, which matters because every factory passes owner! even
        // when the caller has no window; WPF refuses an Owner that has not been shown, so such
        // dialogs centre on screen instead.
        if (owner is { IsVisible: true })
            Owner = owner;
        else
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Keeps a 40 px margin inside the work area without going under MinWidth; a 1280 px wide
        // work area gives a MaxWidth of 1240.
        MaxWidth = Math.Max(MinWidth, SystemParameters.WorkArea.Width - 40);
        // The body height is capped at 430. The 210 px reserve leaves room for the header and
        // footer, and the height never drops below 120.
        BodyScroll.MaxHeight = Math.Max(120, Math.Min(430, SystemParameters.WorkArea.Height - 210));
        // Focus is deferred until the window has rendered, so the primary button can actually take
        // keyboard focus.
        ContentRendered += (_, _) => PrimaryButton.Focus();
    }

    /// <summary>
    /// Plain message-box replacement; a null owner is passed through and the constructor's
    /// visibility check handles it.
    /// </summary>
    internal static MessageBoxResult Show(Window? owner, string message, string caption,
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, string? primaryLabel = null)
        => WithResources(() => new ProgramDialog(owner!, message, caption, buttons, icon, primaryLabel));

    internal static MessageBoxResult ShowGameDownload(Window? owner, string folder,
        long downloadSize, long space, long gameSize)
        => WithResources(() => CreateGameDownload(owner, folder, downloadSize, space, gameSize));

    internal static MessageBoxResult ShowEvent(Window? owner, WebsiteEvent item)
        => WithResources(() => CreateEvent(owner, item));

    /// <summary>
    /// With a details link the primary button opens the details and Cancel is relabelled Close, so
    /// a caller reads OK as a request to open the link; without a link the single button is
    /// labelled Close and the result is always OK.
    /// </summary>
    internal static ProgramDialog CreateEvent(Window? owner, WebsiteEvent item)
    {
        var link = item.DetailsUri != null;
        var dialog = new ProgramDialog(owner!, "",
            Localization.Loc.Translate("EventCompletionTitle"),
            link ? MessageBoxButton.OKCancel : MessageBoxButton.OK,
            MessageBoxImage.Information,
            Localization.Loc.Translate(link ? "EventOpenDetails" : "DialogClose"));
        if (link) dialog.CancelButton.Content = Localization.Loc.Translate("DialogClose");
        dialog.StateIcon.Icon = IconChar.CircleCheck;
        // Replaces the information icon and colour that the constructor chose for
        // MessageBoxImage.Information.
        dialog.StateIcon.Foreground = new SolidColorBrush(Color.FromRgb(156, 197, 94));

        var body = new StackPanel();
        // Local helper that shadows the static Text inside this method; it converts the colour to
        // a Color, keeps the default font and uses a line height of size plus 7 instead of plus 6.
        void Text(string value, double size, string color, FontWeight weight, Thickness margin)
            => body.Children.Add(new TextBlock { Text = value, FontSize = size,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)),
                FontWeight = weight, TextWrapping = TextWrapping.Wrap,
                LineHeight = size + 7, Margin = margin });
        Text(item.Title, 20, Gold, FontWeights.SemiBold, new Thickness(0));
        Text(Localization.Loc.Translate("EventScheduled"), 13, "#9CC55E", FontWeights.SemiBold,
            new Thickness(0, 10, 0, 0));
        // An empty description adds no block at all, so the scheduled label is followed directly
        // by the date line.
        if (item.Description.Length > 0)
            Text(item.Description, 14, "#D1C4AD", FontWeights.Normal, new Thickness(0, 12, 0, 0));
        // The countdown runs until the event starts, so the "scheduled start" label is paired
        // with EndsAt, as the home page's "event has started" date is.
        Text(Localization.Loc.Translate("EventScheduledStart") + " "
             + WebsiteEvent.DateLabel(item.EndsAt), 12, "#B8AA8F", FontWeights.Normal,
            new Thickness(0, 16, 0, 0));
        Text(Localization.Loc.Translate("EventRealmHint"), 12, "#B8AA8F", FontWeights.Normal,
            new Thickness(0, 8, 0, 0));
        dialog.BodyScroll.Content = body;
        return dialog;
    }

    /// <summary>
    /// Hosts a caller-built body and footer; the default footer panel is swapped out for actions,
    /// so the primary and cancel buttons are gone and Result stays at its initial OK, even after
    /// Escape.
    /// </summary>
    internal static ProgramDialog CreateTool(Window? owner, string title, UIElement body,
        Panel actions, UIElement? pinnedBody = null)
    {
        var dialog = new ProgramDialog(owner!, "", title, MessageBoxButton.OK,
            MessageBoxImage.Information, null);
        dialog.BodyScroll.Content = body;
        // When the owner provides AddonScrollBar, that style overrides the one the constructor
        // applied from the dialog's own lookup.
        if (owner?.TryFindResource("AddonScrollBar") is Style scrollStyle)
            dialog.BodyScroll.Resources[typeof(ScrollBar)] = scrollStyle;
        dialog.StateIcon.VerticalAlignment = VerticalAlignment.Top;
        dialog.StateIcon.Margin = new Thickness(0, 3, 12, 0);
        ((Border)((Panel)dialog.PrimaryButton.Parent).Parent).Child = actions;
        // A pinned body stays outside the scrolling area: a new Auto row is inserted at index 1,
        // everything from row 1 down moves one row lower, and the scrolling row becomes star-sized
        // so it shrinks first when the grid reaches its MaxHeight.
        if (pinnedBody != null)
        {
            var content = (Grid)dialog.BodyScroll.Parent;
            content.RowDefinitions.Insert(1, new() { Height = GridLength.Auto });
            content.MaxHeight = Math.Min(620, SystemParameters.WorkArea.Height - 70);
            // Index 2 is the row that held BodyScroll before the insertion above, so this line has
            // to run after Insert.
            content.RowDefinitions[2].Height = new(1, GridUnitType.Star);
            // The shift runs before pinnedFrame is added, so the new frame is not moved down along
            // with the existing children.
            foreach (UIElement child in content.Children)
                if (Grid.GetRow(child) >= 1) Grid.SetRow(child, Grid.GetRow(child) + 1);
            var pinnedFrame = new Border { Padding = new(22, 12, 22, 0), Child = pinnedBody };
            Grid.SetRow(pinnedFrame, 1);
            content.Children.Insert(1, pinnedFrame);
            ((Border)actions.Parent).Padding = new(22, 8, 22, 8);
        }
        // Focus goes to the first focusable element of the pinned body if there is one, otherwise
        // to the first element in the actions panel.
        dialog.ContentRendered += (_, _) =>
            (pinnedBody ?? actions).MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        return dialog;
    }

    /// <summary>
    /// Swaps the plain message for the download panel defined in XAML and fills its labels; sizes
    /// are formatted by Loc.Size and step numbers are prefixed as literal text.
    /// </summary>
    internal static ProgramDialog CreateGameDownload(Window? owner, string folder,
        long downloadSize, long space, long gameSize)
    {
        var dialog = new ProgramDialog(owner!, "", Localization.Loc.Translate("DialogDownloadTitle"),
            MessageBoxButton.OKCancel, MessageBoxImage.Question,
            Localization.Loc.Translate("DialogDownloadAction"));
        dialog.StateIcon.Icon = IconChar.Download;
        dialog.MessageText.Visibility = Visibility.Collapsed;
        dialog.GameDownloadPanel.Visibility = Visibility.Visible;
        dialog.DownloadIntroText.Text = Localization.Loc.Translate("DialogDownloadIntro");
        dialog.DownloadSourceText.Text = Localization.Loc.Translate("DialogDownloadSource");
        dialog.DownloadExplanation.Header = Localization.Loc.Translate("DialogDownloadHow");
        dialog.DownloadStep1.Text = "1. " + Localization.Loc.Translate("DialogDownloadStep1");
        dialog.DownloadStep2.Text = "2. " + Localization.Loc.Translate("DialogDownloadStep2");
        dialog.DownloadStep3.Text = "3. " + Localization.Loc.Translate("DialogDownloadStep3");
        dialog.FolderLabelText.Text = Localization.Loc.Translate("DialogDestination");
        dialog.FolderText.Text = folder;
        dialog.DownloadLabelText.Text = Localization.Loc.Translate("DialogDownloadLabel");
        dialog.SpaceLabelText.Text = Localization.Loc.Translate("DialogSpaceLabel");
        dialog.GameLabelText.Text = Localization.Loc.Translate("DialogGameLabel");
        dialog.DownloadSizeText.Text = Localization.Loc.Size(downloadSize);
        dialog.SpaceSizeText.Text = Localization.Loc.Size(space);
        dialog.GameSizeText.Text = Localization.Loc.Size(gameSize);
        dialog.DownloadHintText.Text = Localization.Loc.Translate("DialogDownloadHint");
        return dialog;
    }

    internal static MessageBoxResult ShowAddonReview(Window? owner,
        IReadOnlyList<AddonItemViewModel> addons,
        IReadOnlyDictionary<string, AddonDetection> reviews,
        string destination, string backupRoot)
        => WithResources(() => CreateAddonReview(owner, addons, reviews, destination, backupRoot));

    /// <summary>
    /// Confirmation before installing the selected addons, wide and with the count in the primary
    /// label; OK means go ahead.
    /// </summary>
    internal static ProgramDialog CreateAddonReview(Window? owner,
        IReadOnlyList<AddonItemViewModel> addons,
        IReadOnlyDictionary<string, AddonDetection> reviews,
        string destination, string backupRoot)
    {
        var dialog = Readable(owner, Localization.Loc.Translate("InstallTitle"), true,
            Localization.Loc.Translate("ButtonInstallSelected") + $" ({addons.Count})", true);
        var content = Stack(
            Summary(Localization.Loc.FormatText("DialogSelected", addons.Count),
                Localization.Loc.Translate("DialogInstallIntro"), Gold, IconChar.PuzzlePiece),
            PathBox(Localization.Loc.Translate("DialogDestination"), destination));
        var entries = new List<Row>();
        var detailItems = new StackPanel();
        bool hasBlockingItem = false;
        foreach (var addon in addons)
        {
            // Every selected addon must have an entry in reviews keyed by its definition id, or
            // the indexer throws.
            var review = reviews[addon.Definition.Id];
            // Items the install refuses to replace are shown as skipped in amber. While any are
            // present, the table shows 5 rows instead of 6 to leave room for their warning lines.
            bool blocked = AddonPackageInstallService.IsBlocked(review);
            hasBlockingItem |= blocked;
            // Blocked items are amber whatever their state; otherwise installed is green, update
            // available is red, not installed is blue and any other state is amber.
            string tone = blocked ? Amber : review.State switch
            {
                AddonState.Installed => Green,
                AddonState.UpdateAvailable => Red,
                AddonState.NotInstalled => Blue,
                _ => Amber
            };
            entries.Add(new Row(addon.Name, addon.Version, addon.AvailableEdition,
                blocked ? Localization.Loc.Translate("DialogWillSkip") : review.Status, tone));
            // The detail starts from the review's own text; only when it is null and the addon has
            // folders but is not installed is a changed/missing/added file summary built.
            string? detail = review.Detail;
            if (detail == null && review.HasFolders && review.State != AddonState.Installed)
                detail = Localization.Loc.FormatText("AddonDifferences",
                    review.ChangedFiles, review.MissingFiles, review.AddedFiles);
            // Extra notes are joined with newlines; for example an unmanaged addon with folders in
            // the UpdateAvailable state and no Detail ends up with the file summary, a newline,
            // then the backup note.
            if (review.HasFolders && !review.Managed)
                detail = (detail == null ? "" : detail + "\n")
                         + Localization.Loc.Translate("AddonOriginalBackup");
            if (review.State == AddonState.SimilarAddonInstalled)
                detail = (detail == null ? "" : detail + "\n")
                         + Localization.Loc.Translate("AddonSimilarDetail");
            // Blocked items get an amber bullet in the main body so they are visible without
            // expanding anything, while other details go into the collapsed backup section.
            if (blocked)
                content.Children.Add(Line(addon.Name + " — " + (detail ?? review.Status), Amber));
            else if (!string.IsNullOrEmpty(detail))
            {
                detailItems.Children.Add(Text(addon.Name, 13, tone, true));
                detailItems.Children.Add(Text(detail, 12, "#D1C4AD"));
            }
        }
        // Each table row is 28 px tall, so 5 or 6 visible rows caps the scrolling area at 140 or
        // 168 px.
        content.Children.Add(Table(dialog, entries.ToArray(), hasBlockingItem ? 5 : 6));
        content.Children.Add(Line(Localization.Loc.Translate("DialogCloseGame"), Amber));
        content.Children.Add(Line(Localization.Loc.Translate("DialogProtection"), Muted));
        var backupContent = Stack(
            PathBox(Localization.Loc.Translate("DialogBackupLocation"), backupRoot),
            Line(Localization.Loc.Translate("DialogBackupNaming"), Muted),
            Line(Localization.Loc.Translate("DialogBackupRecovery"), Muted));
        // The per-addon detail list is added only when at least one addon produced a detail.
        if (detailItems.Children.Count > 0) backupContent.Children.Add(detailItems);
        content.Children.Add(More(dialog, Localization.Loc.Translate("DialogBackupDetails"), backupContent));
        dialog.BodyScroll.Content = content;
        return dialog;
    }

    internal static MessageBoxResult ShowAddonResult(Window? owner, string game,
        AddonBatchResult result)
        => WithResources(() => CreateAddonResult(owner, game, result));

    /// <summary>
    /// Reports a batch install: green when everything succeeded, amber when at least one addon
    /// installed, red when none did.
    /// </summary>
    internal static ProgramDialog CreateAddonResult(Window? owner, string game,
        AddonBatchResult result)
    {
        var dialog = Readable(owner, Localization.Loc.Translate("DialogResultTitle"), false,
            Localization.Loc.Translate("DialogOK"), true);
        string tone = result.Succeeded ? Green : result.Installed > 0 ? Amber : Red;
        var icon = result.Succeeded ? IconChar.CircleCheck : IconChar.TriangleExclamation;
        dialog.StateIcon.Icon = icon;
        dialog.StateIcon.Foreground = Brush(tone);
        // An error that kept the install from starting takes precedence over both the success and
        // the partial wording.
        string title = result.Error != null ? Localization.Loc.Translate("DialogInstallNotStarted") :
            result.Succeeded ? Localization.Loc.FormatText("DialogAllInstalled", result.Total) :
            Localization.Loc.FormatText("DialogPartialInstalled", result.Installed, result.Total);
        // For a partial result the hint gets three counts in a fixed order; a batch with one
        // skipped, zero unavailable and one failed row passes 1, 0, 1.
        string hint = result.Error != null ? Localization.Loc.Translate("DialogInstallNotStartedHint") :
            result.Succeeded ? Localization.Loc.Translate("DialogVerified") :
            Localization.Loc.FormatText("DialogPartialHint",
                result.Rows.Count(row => row.Outcome == AddonOutcome.Skipped),
                result.Rows.Count(row => row.Outcome == AddonOutcome.Unavailable),
                result.Rows.Count(row => row.Outcome == AddonOutcome.Failed));
        var content = Stack(
            Summary(title, hint, tone, icon),
            PathBox(Localization.Loc.Translate("DialogSelectedGame"), game));
        // Every outcome other than Installed counts as a problem and gets its own heading and
        // message.
        var problems = result.Rows.Where(row => row.Outcome != AddonOutcome.Installed).ToArray();
        if (problems.Length > 0 || result.Error != null)
        {
            var details = Stack(Text(Localization.Loc.Translate("DialogAttention"), 10.5, Amber, true));
            if (result.Error != null)
                details.Children.Add(Text(result.Error, 12, Red));
            foreach (var problem in problems)
            {
                // Only Failed gets the red heading; skipped, unavailable and any other outcome
                // stay amber, and any outcome outside the two named cases uses the failed label.
                string badge = problem.Outcome == AddonOutcome.Failed ? Red : Amber;
                string key = problem.Outcome switch
                {
                    AddonOutcome.Skipped => "DialogSkipped",
                    AddonOutcome.Unavailable => "DialogUnavailable",
                    _ => "DialogFailed"
                };
                string statusText = Localization.Loc.Translate(key);
                var heading = Text(problem.Name + " — " + statusText, 13, badge, true);
                heading.Margin = new Thickness(0, 9, 0, 0);
                details.Children.Add(heading);
                details.Children.Add(Text(problem.Message, 12, "#D1C4AD"));
            }
            content.Children.Add(new Border
            {
                BorderBrush = Brush("#664B2B"), BorderThickness = new Thickness(1, 0, 0, 0),
                Padding = new Thickness(11, 3, 0, 3), Margin = new Thickness(0, 5, 0, 0),
                Child = details
            });
        }
        // Installed rows are listed in a table with the result column header, collapsed by default
        // beneath the problems.
        var installed = result.Rows.Where(row => row.Outcome == AddonOutcome.Installed)
            .Select(row => new Row(row.Name, row.Version, row.Edition,
                Localization.Loc.Translate("DialogInstalled"), Green))
            .ToArray();
        if (installed.Length > 0)
        {
            content.Children.Add(More(dialog,
                Localization.Loc.FormatText("DialogInstalledList", installed.Length),
                Table(dialog, installed, 6, true)));
        }
        dialog.BodyScroll.Content = content;
        return dialog;
    }

    internal static MessageBoxResult ShowAddonRemoval(Window? owner, string name, string game)
        => WithResources(() => CreateAddonRemoval(owner, name, game));

    /// <summary>
    /// Confirmation before removing one addon; OK means remove.
    /// </summary>
    internal static ProgramDialog CreateAddonRemoval(Window? owner, string name, string game)
    {
        var dialog = Readable(owner, Localization.Loc.Translate("AddonRemove"), true,
            Localization.Loc.Translate("AddonRemoveAction"));
        dialog.BodyScroll.Content = Stack(
            Summary(name, Localization.Loc.Translate("DialogRemoveIntro"), Gold, IconChar.PuzzlePiece),
            PathBox(Localization.Loc.Translate("DialogSelectedGame"), game),
            Line(Localization.Loc.Translate("DialogRestoreFolders"), Muted),
            Line(Localization.Loc.Translate("DialogKeepSettings"), Muted),
            Line(Localization.Loc.Translate("DialogRemoveGuard"), Amber));
        return dialog;
    }

    internal static MessageBoxResult ShowRepair(Window? owner, string game, string source)
        => WithResources(() => CreateRepair(owner, game, source));

    /// <summary>
    /// Confirmation before a repair; the backup path is only displayed here, built as the game
    /// folder plus a fixed subfolder name.
    /// </summary>
    internal static ProgramDialog CreateRepair(Window? owner, string game, string source)
    {
        var dialog = Readable(owner, Localization.Loc.Translate("DialogRepairTitle"), true,
            Localization.Loc.Translate("DialogRepairAction"));
        var content = Stack(
            Summary(Localization.Loc.Translate("DialogRepairIntro"), Localization.Loc.Translate("DialogRepairScope"),
                Gold, IconChar.CircleInfo),
            PathBox(Localization.Loc.Translate("DialogRepairTarget"), game),
            PathBox(Localization.Loc.Translate("DialogRepairSource"), source),
            Line(Localization.Loc.Translate("DialogRepairPreserve"), Muted),
            Line(Localization.Loc.Translate("DialogCloseGame"), Amber));
        content.Children.Add(More(dialog, Localization.Loc.Translate("DialogRepairBackup"),
            PathBox(Localization.Loc.Translate("DialogRepairBackupPath"),
                Path.Combine(game, ".CalreTra-program-repair"))));
        dialog.BodyScroll.Content = content;
        return dialog;
    }

    /// <param name="stopped">False when Cancel merely continues preparation; true after
    /// the user has actually confirmed that the download should stop.</param>
    internal static MessageBoxResult ShowSetupStop(Window? owner, string folder, bool stopped)
        => WithResources(() => CreateSetupStop(owner, folder, stopped));

    /// <summary>
    /// When stopped is false the primary button stops setup and Cancel is relabelled to continue;
    /// when true it is a one-button notice that the folder was kept.
    /// </summary>
    internal static ProgramDialog CreateSetupStop(Window? owner, string folder, bool stopped)
    {
        var dialog = Readable(owner,
            Localization.Loc.Translate(stopped ? "DialogSetupStopped" : "DialogSetupStopTitle"),
            !stopped, Localization.Loc.Translate(stopped ? "DialogOK" : "DialogSetupStopAction"));
        // Overrides the Question icon that Readable assigns to confirmation dialogs.
        dialog.StateIcon.Icon = IconChar.CircleInfo;
        if (!stopped)
        {
            dialog.CancelButton.Content = Localization.Loc.Translate("DialogSetupContinue");
            // The constructor sets an automation name only for the primary button, so the
            // relabelled Cancel button gets its name here.
            dialog.CancelButton.SetValue(System.Windows.Automation.AutomationProperties.NameProperty,
                dialog.CancelButton.Content);
        }
        dialog.BodyScroll.Content = Stack(
            Summary(Localization.Loc.Translate(stopped ? "DialogSetupKept" : "DialogSetupNoDelete"),
                Localization.Loc.Translate(stopped ? "DialogSetupKeptHint" : "DialogSetupStopHint"),
                Blue, IconChar.CircleInfo),
            PathBox(Localization.Loc.Translate("DialogSetupFolder"), folder),
            Line(Localization.Loc.Translate("DialogSetupResume"), Muted),
            Line(Localization.Loc.Translate(stopped ? "DialogSetupSpace" : "DialogSetupIncomplete"), Muted));
        return dialog;
    }

    /// <summary>
    /// Common base for the readable dialogs: confirm chooses OK/Cancel with a question icon,
    /// otherwise OK with an information icon.
    /// </summary>
    private static ProgramDialog Readable(Window? owner, string title, bool confirm,
        string primary, bool wide = false)
    {
        var dialog = new ProgramDialog(owner!, "", title,
            confirm ? MessageBoxButton.OKCancel : MessageBoxButton.OK,
            confirm ? MessageBoxImage.Question : MessageBoxImage.Information, primary);
        // Wide dialogs ask for 760 px but never exceed the MaxWidth already derived from the work
        // area.
        if (wide) dialog.Width = Math.Min(760, dialog.MaxWidth);
        // Allows a taller body than the constructor's 430 cap; a 600 px work area gives min(458,
        // 390) = 390, and a 300 px one falls back to the floor of 120.
        dialog.BodyScroll.MaxHeight = Math.Max(120,
            Math.Min(458, SystemParameters.WorkArea.Height - 210));
        return dialog;
    }

    /// <summary>
    /// Parses a colour string into a new brush on every call.
    /// </summary>
    private static Brush Brush(string color)
        => (Brush)new BrushConverter().ConvertFromString(color)!;

    private static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Shared text factory for the readable dialogs: Segoe UI, wrapping, and a line height 6 px
    /// above the font size.
    /// </summary>
    private static TextBlock Text(string value, double size = 13, string color = "#D1C4AD",
        bool bold = false) => new()
    {
        Text = value,
        FontFamily = new FontFamily("Segoe UI"),
        FontSize = size,
        Foreground = Brush(color),
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
        LineHeight = size + 6
    };

    /// <summary>
    /// Shows a labelled path in a dark box; the label is upper-cased with invariant rules and the
    /// path uses a monospace font in gold.
    /// </summary>
    private static Border PathBox(string label, string path)
    {
        var value = Text(path, 11.5, Gold);
        value.FontFamily = new FontFamily("Consolas");
        value.Margin = new Thickness(0, 4, 0, 0);
        return new()
        {
            Background = Brush("#100E09"), BorderBrush = Brush("#44351F"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2),
            Padding = new Thickness(11, 8, 11, 9),
            Margin = new Thickness(0, 11, 0, 10),
            Child = Stack(Text(label.ToUpperInvariant(), 10.5, Muted), value)
        };
    }

    /// <summary>
    /// Bullet line: the mark is docked left and the text, as the last DockPanel child, fills and
    /// wraps in the remaining width.
    /// </summary>
    private static UIElement Line(string text, string color = Muted)
    {
        var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        var mark = Text("•", 13, color);
        mark.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(mark, Dock.Left);
        row.Children.Add(mark);
        row.Children.Add(Text(text, 12, color));
        return row;
    }

    /// <summary>
    /// Heading block with a 2 px left bar in the tone colour, an icon docked beside the title, and
    /// a description below.
    /// </summary>
    private static Border Summary(string title, string detail, string tone, IconChar icon)
    {
        var content = new DockPanel();
        var iconView = new IconBlock
        {
            Icon = icon,
            FontSize = 16,
            Foreground = Brush(tone),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 9, 0)
        };
        DockPanel.SetDock(iconView, Dock.Left);
        content.Children.Add(iconView);
        content.Children.Add(Text(title, 16, tone, true));
        var description = Text(detail, 12, "#D1C4AD");
        description.Margin = new Thickness(0, 5, 0, 0);
        return new Border
        {
            BorderBrush = Brush(tone),
            BorderThickness = new Thickness(2, 0, 0, 0),
            Padding = new Thickness(11, 3, 0, 3),
            Child = Stack(content, description)
        };
    }

    /// <summary>
    /// Collapsible section that needs the CompactDetails style to be resolvable from the dialog.
    /// </summary>
    private static Expander More(ProgramDialog dialog, string title, UIElement content,
        bool open = false) => new()
    {
        Header = title,
        IsExpanded = open,
        Content = content,
        Style = (Style)dialog.FindResource("CompactDetails"),
        FontFamily = new FontFamily("Segoe UI"),
        Margin = new Thickness(0, 9, 0, 0)
    };

    /// <summary>
    /// The header row sits outside the scroller, so it stays in place while entries scroll;
    /// MaxHeight is 28 px per visible row to match the entry height from BuildRow.
    /// </summary>
    private static UIElement Table(ProgramDialog dialog, Row[] entries, int visible = 7,
        bool result = false)
    {
        var rows = new StackPanel();
        var table = new StackPanel { Margin = new Thickness(0, 9, 0, 0) };
        table.Children.Add(BuildRow(null, 0, result));
        for (int i = 0; i < entries.Length; i++)
            rows.Children.Add(BuildRow(entries[i], i, result));
        var scroller = new ScrollViewer
        {
            Content = rows,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = 28 * visible, CanContentScroll = false,
            Padding = new Thickness(0, 0, 3, 0)
        };
        // Gives the inner scroller the same scroll bar style as the body.
        scroller.Resources[typeof(ScrollBar)] = dialog.FindResource("AddonScrollBar");
        table.Children.Add(scroller);
        return table;
    }

    /// <summary>
    /// A null row builds the 25 px header; entries are 28 px and alternate background by index
    /// parity, so the first entry uses the lighter shade.
    /// </summary>
    private static Grid BuildRow(Row? row, int index, bool result)
    {
        var grid = new Grid
        {
            Height = row == null ? 25 : 28,
            Background = Brush(row == null ? "#15110B" : index % 2 == 0 ? "#1A160F" : "#12100C")
        };
        // Name takes the remaining width while version and status use fixed 144 and 142 px
        // columns, which keeps columns aligned across separately built rows.
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(144) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(142) });
        // The header's third column reads as a result column in the install-result table and as a
        // file-status column in the review table.
        string[] values = row == null
            ? ["ADDON", Localization.Loc.Translate("DialogVersionEdition"),
                Localization.Loc.Translate(result ? "DialogResultColumn" : "DialogFileStatus")]
            : [row.Name, row.Version + " · " + row.Edition, row.Status];
        for (int column = 0; column < 3; column++)
        {
            // Header cells are 10.5 px in the header colour; in entries the name is 13 px, the
            // others 12 px, and only the status is bold and tinted with the row's colour.
            var label = Text(values[column], row == null ? 10.5d :
                column == 0 ? 13 : 12, row == null ? "#B79653" :
                column == 2 ? row.Color : column == 1 ? Muted : "#E7E0D4", column == 2 && row != null);
            // No wrapping plus ellipsis keeps every row at its fixed height; the tooltip carries
            // the full text, and the version column adds an explanatory line.
            label.TextWrapping = TextWrapping.NoWrap;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.ToolTip = column == 1
                ? values[column] + "\n" + Localization.Loc.Translate("AddonDLMeaning")
                : values[column];
            label.Margin = new Thickness(9, 0, 8, 0);
            label.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(label, column);
            grid.Children.Add(label);
        }
        return grid;
    }

    /// <summary>
    /// Runs a dialog factory and shows the result modally, returning the dialog's Result.
    /// </summary>
    private static MessageBoxResult WithResources(Func<ProgramDialog> create)
    {
        App? temporaryApp = null;
        // Without a running Application the XAML resources that FindResource needs would be
        // missing, so a temporary App is created and loaded; OnExplicitShutdown keeps closing the
        // dialog from ending it, and it is shut down in the outer finally.
        if (Application.Current == null)
        {
            temporaryApp = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            temporaryApp.InitializeComponent();
        }
        try
        {
            var dialog = create();
            // Owner is null when the owner window was null or hidden, so such dialogs show with no
            // scrim.
            Panel? host = dialog.Owner?.Content as Panel;
            Border? scrim = null;
            if (host != null)
            {
                scrim = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0))
                };
                if (host is Grid grid)
                {
                    // A Grid without explicit definitions reports zero rows and columns, so the
                    // span is at least 1.
                    Grid.SetRowSpan(scrim, Math.Max(1, grid.RowDefinitions.Count));
                    Grid.SetColumnSpan(scrim, Math.Max(1, grid.ColumnDefinitions.Count));
                }
                // The maximum Z index keeps the scrim above every other child of the host panel.
                Panel.SetZIndex(scrim, int.MaxValue);
                host.Children.Add(scrim);
            }
            // The scrim is removed even if ShowDialog throws, so the owner is never left dimmed.
            try { dialog.ShowDialog(); }
            finally { if (scrim != null) host!.Children.Remove(scrim); }
            return dialog.Result;
        }
        finally { temporaryApp?.Shutdown(); }
    }

    private void Primary_OnClick(object sender, RoutedEventArgs e)
    {
        // The only path that sets OK on an OK/Cancel dialog.
        Result = MessageBoxResult.OK;
        Close();
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        // A one-button dialog reports OK however it is dismissed.
        Result = _buttons == MessageBoxButton.OK ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        Close();
    }

    /// <summary>
    /// Escape behaves exactly like the cancel button and is marked handled so it goes no further.
    /// </summary>
    private void Window_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;
        Cancel_OnClick(sender, e);
        e.Handled = true;
    }

    private void Header_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is valid only while the left button is down; presses that come straight from a
        // Button are left alone so buttons in the header still click.
        if (e.ButtonState == MouseButtonState.Pressed && e.OriginalSource is not Button)
            DragMove();
    }

    /// <summary>
    /// One table entry; Color is a hex string applied to the status column.
    /// </summary>
    internal sealed record Row(string Name, string Version, string Edition, string Status,
        string Color);
}
