/*
 * Shows a WPF dialog that reads local diagnostic sections, lets the user choose which ones to
 * include, and sends them through ProgramAccountService. The sections go either to an existing
 * support ticket or into a new ticket. The identity is either the connected account or a guest
 * device code, which is obtained by browser verification and polling. When the window loads, it
 * reads the diagnostics and then loads the ticket workspace if an identity exists. Each input
 * change and async step calls Render, which derives visibility and enabled state from the shared
 * flags busy, inputLocked, workspaceReady and delivered.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using CalreTra.App.Localization;
using CalreTra.App.Services;

namespace CalreTra.App.Controls;

public partial class ProgramDiagnosticsWindow : Window
{
    private readonly ProgramAccountService service;
    /// <summary>
    /// Closing the window cancels this token, and every async handler catches the resulting
    /// OperationCanceledException and returns without touching the UI.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly bool startWithNew;
    private readonly Action<Uri> openBrowser;
    private ProgramAccountProfile? account;
    private string? guest;
    private ProgramConnection? pairing;
    private IReadOnlyList<DiagnosticSection> sections = Array.Empty<DiagnosticSection>();
    /// <summary>
    /// Kept after a failed send so that a retry submits the same key; it is cleared only for the
    /// error codes that also unlock input.
    /// </summary>
    private string? requestKey;
    private bool workspaceReady;
    private bool busy;
    private bool inputLocked;
    /// <summary>
    /// Ticket id returned by a successful send; once it is nonzero, sending and the options stay
    /// disabled, and it forms the tracker link.
    /// </summary>
    private uint delivered;

    /// <summary>
    /// The synthetic entry with Id 0, appended after the server's tickets, stands for creating a
    /// new ticket.
    /// </summary>
    private bool IsNew => TicketList.SelectedItem is Destination { Id: 0 };
    private bool Czech => Loc.Language == AppLanguage.Czech;

    internal ProgramDiagnosticsWindow(Window owner, ProgramAccountService service, bool startWithNew = false, Action<Uri>? openBrowser = null)
    {
        InitializeComponent();
        Owner = owner;
        this.service = service;
        this.startWithNew = startWithNew;
        this.openBrowser = openBrowser ?? StartBrowser;
        Title = Heading.Text = Loc.Translate(startWithNew ? "SupportNewTicket" : "SupportSendDiagnostics");
        LogDetails.IsExpanded = !startWithNew;
        Setup.Checked += InputChanged;
        Setup.Unchecked += InputChanged;
        Account.Checked += InputChanged;
        Account.Unchecked += InputChanged;
        TicketList.SelectionChanged += InputChanged;
        Category.SelectionChanged += InputChanged;
        Subject.TextChanged += InputChanged;
        Description.TextChanged += InputChanged;
        Loaded += Initialise;
        // Cancel runs before Dispose so that pending awaits observe the cancellation.
        Closed += (_, _) => { lifetime.Cancel(); lifetime.Dispose(); };
    }

    private async void Initialise(object sender, RoutedEventArgs e)
    {
        try
        {
            // Sections are read before anything else so that Render always has something to
            // preview.
            sections = await ProgramDiagnostics.ReadAsync(lifetime.Token);
            SetIdentity();
            if (account is not null || guest is not null) await ReloadWorkspace();
            else Render();
        }
        catch (OperationCanceledException) { }
    }

    private void SetIdentity()
    {
        // Only the account is refreshed here; guest is left alone, so the label reads as
        // email-verified whenever a guest code exists without an account.
        account = service.Connected ? service.Snapshot?.Account : null;
        ConnectedAccount.Text = account?.DisplayName ?? Loc.Translate(guest is null ? "SupportUnlinked" : "SupportEmailVerified");
    }

    private async Task LoadWorkspace()
    {
        workspaceReady = false;
        Status.Text = Loc.Translate("SupportLoadingTickets");
        try
        {
            // Cancellation propagates to the caller; any other failure leaves workspaceReady
            // false, so Render offers Reload while an identity remains.
            var workspace = await service.ReadSupportAsync(account?.Id, guest, Czech, lifetime.Token);
            var destinations = workspace.Tickets.Select(ticket => new Destination(ticket.Id, ticket.Display)).ToList();
            destinations.Add(new(0, Loc.Translate("SupportNewTicket")));
            TicketList.ItemsSource = destinations;
            // With three tickets the list has four entries, so startWithNew selects index 3, the
            // new-ticket entry. With no tickets, index 0 is that entry in both modes.
            TicketList.SelectedIndex = startWithNew ? destinations.Count - 1 : 0;
            Category.ItemsSource = workspace.Categories;
            Category.SelectedItem = workspace.Categories.FirstOrDefault(item => item.Key == (startWithNew ? "support_other" : "support_program")) ?? workspace.Categories[0];
            TicketHint.Text = Loc.Translate(guest is null ? "SupportAccountTickets" : "SupportGuestTickets");
            workspaceReady = true;
            Status.Text = "";
        }
        catch (ProgramAccountException error)
        {
            // Clearing both identities makes Render show the identity choice again.
            if (error.Code == "invalid_token")
            {
                guest = null;
                account = null;
            }
            Status.Text = ErrorText(error);
        }
    }

    private void InputChanged(object sender, RoutedEventArgs e) => Render();

    private void Render()
    {
        // Sections labelled "Setup" follow the Setup checkbox and every other section follows the
        // Account checkbox, so unchecking both yields an empty preview.
        Preview.Text = ProgramDiagnostics.Format(sections.Where(section => section.Label == "Setup" ? Setup.IsChecked == true : Account.IsChecked == true));
        IdentityChoice.Visibility = account is null && guest is null ? Visibility.Visible : Visibility.Collapsed;
        TicketControls.Visibility = workspaceReady ? Visibility.Visible : Visibility.Collapsed;
        NewTicketFields.Visibility = IsNew ? Visibility.Visible : Visibility.Collapsed;
        Reload.Visibility = !workspaceReady && (account is not null || guest is not null) && !busy ? Visibility.Visible : Visibility.Collapsed;
        LinkAccount.IsEnabled = !busy;
        // Stays enabled during polling, because a click then only reopens the browser.
        Verify.IsEnabled = !busy || pairing is not null;
        Verify.Content = Loc.Translate(pairing is null ? "SupportVerifyEmail" : "SupportReopenBrowser");
        PairCode.Text = pairing is null ? "" : Loc.FormatText("SupportPairCode", pairing.DisplayCode);
        PairCode.Visibility = pairing is null ? Visibility.Collapsed : Visibility.Visible;
        TicketControls.IsEnabled = Options.IsEnabled = !busy && !inputLocked && delivered == 0;
        // For a new ticket, the label tells whether logs will be attached, based on whether the
        // preview is empty.
        Send.Content = Loc.Translate(IsNew ? Preview.Text.Length == 0 ? "SupportCreate" : "SupportCreateWithLogs" : "DiagnosticsSend");
        // Logs are optional for a new ticket, but category, subject and description are required;
        // an existing ticket needs a non-empty preview.
        Send.IsEnabled = workspaceReady && !busy && delivered == 0
            && TicketList.SelectedItem is Destination
            && (IsNew
                ? Category.SelectedItem is ProgramSupportCategory
                  && !string.IsNullOrWhiteSpace(Subject.Text)
                  && !string.IsNullOrWhiteSpace(Description.Text)
                : Preview.Text.Length > 0);
    }

    private async void Reload_OnClick(object sender, RoutedEventArgs e) => await ReloadWorkspace();

    private async Task ReloadWorkspace()
    {
        busy = true;
        Render();
        // On cancellation, busy is left set because the window is closing.
        try { await LoadWorkspace(); }
        catch (OperationCanceledException) { return; }
        busy = false;
        Render();
    }

    private async void Link_OnClick(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        new ProgramAccountWindow(this, service).ShowDialog();
        SetIdentity();
        // Only a linked account triggers a reload; if the dialog ended without one, help text is
        // shown instead.
        if (account is not null) await ReloadWorkspace();
        else Status.Text = Loc.Translate("SupportConnectHelp");
    }

    private async void Verify_OnClick(object sender, RoutedEventArgs e)
    {
        // A second click during verification only reopens the browser and starts no new pairing.
        if (pairing is not null)
        {
            OpenVerification(pairing);
            return;
        }
        if (busy) return;
        busy = true;
        Status.Text = "";
        Render();
        try
        {
            pairing = await service.BeginSupportAsync(lifetime.Token);
            ProgramAccountService.SupportBrowserAddress(pairing, Czech);
            OpenVerification(pairing);
            Render();
            // The server values are clamped.
            var deadline = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(pairing.ExpiresIn, 1, 1800));
            var interval = TimeSpan.FromSeconds(Math.Clamp(pairing.Interval, 5, 15));
            // Pending results and retryable or slow_down errors keep polling; "verified" ends the
            // loop with a guest identity, and any other result ends it without one. For example,
            // ExpiresIn 600 and Interval 2 give a 600-second deadline at 5-second steps, so at
            // most about 120 checks.
            while (DateTimeOffset.UtcNow < deadline)
            {
                await Task.Delay(interval, lifetime.Token);
                string result;
                try { result = await service.CheckSupportAsync(pairing.DeviceCode, lifetime.Token); }
                catch (ProgramAccountException error) when (error.Retryable || error.Code == "slow_down") { continue; }
                if (result == "pending") continue;
                if (result != "verified") break;
                // The device code then serves as the guest credential for ReadSupportAsync and
                // SubmitSupportAsync.
                guest = pairing.DeviceCode;
                break;
            }
            if (guest is not null)
            {
                SetIdentity();
                await LoadWorkspace();
            }
            else Status.Text = Loc.Translate("SupportVerificationExpired");
        }
        catch (OperationCanceledException) { return; }
        catch (ProgramAccountException error) { Status.Text = ErrorText(error); }
        finally { pairing = null; }
        // Reached after success, expiry or a service error, but not after cancellation.
        busy = false;
        Render();
    }

    private void OpenVerification(ProgramConnection connection)
    {
        try { OpenUri(ProgramAccountService.SupportBrowserAddress(connection, Czech)); }
        catch (ProgramAccountException error) { Status.Text = ErrorText(error); }
    }

    private async void Send_OnClick(object sender, RoutedEventArgs e)
    {
        if (!Send.IsEnabled || TicketList.SelectedItem is not Destination destination) return;
        // A draft exists only for a new ticket; null means the logs are added to the selected
        // existing ticket.
        ProgramSupportDraft? draft = IsNew && Category.SelectedItem is ProgramSupportCategory category
            ? new(category.Key, Subject.Text.Trim(), Description.Text.Trim())
            : null;
        busy = true;
        inputLocked = true;
        // ??= reuses the key from an earlier failed attempt, so a retry carries the same key.
        requestKey ??= Guid.NewGuid().ToString("N");
        Status.Text = Loc.Translate("DiagnosticsSending");
        Render();
        try
        {
            delivered = await service.SubmitSupportAsync(account?.Id, guest, destination.Id, draft, Preview.Text, requestKey, Czech, lifetime.Token);
            Status.Text = Loc.FormatText(draft is null ? "DiagnosticsSent" : "SupportCreated", delivered);
            OpenTicket.Visibility = Visibility.Visible;
        }
        catch (OperationCanceledException) { return; }
        catch (ProgramAccountException error)
        {
            // These codes unlock input and drop the key so that the next send is a fresh request;
            // other errors keep input locked and the key unchanged, so a retry resends identical
            // content.
            if (error.Code is "diagnostic_invalid" or "diagnostic_unavailable" or "ticket_limit" or "invalid_token")
            {
                requestKey = null;
                inputLocked = false;
            }
            // Hides the ticket controls and brings back Reload, forcing the list to be read again.
            if (error.Code == "diagnostic_unavailable") workspaceReady = false;
            if (error.Code == "invalid_token") { guest = null; account = null; workspaceReady = false; }
            Status.Text = ErrorText(error);
        }
        busy = false;
        Render();
    }

    /// <summary>
    /// "unavailable" gets its own message only when it is not retryable; every unlisted code falls
    /// back to the generic retry text.
    /// </summary>
    private static string ErrorText(ProgramAccountException error) => Loc.Translate(error.Code switch
    {
        "invalid_token" => "SupportVerificationExpired",
        "diagnostic_unavailable" => "SupportTicketGone",
        "diagnostic_invalid" => "SupportInvalidInput",
        "slow_down" => "DiagnosticsRate",
        "ticket_limit" => "SupportDailyLimit",
        "unavailable" when !error.Retryable => "SupportServiceUnavailable",
        _ => "DiagnosticsRetry"
    });

    private void Tracker_OnClick(object sender, RoutedEventArgs e)
    {
        // Guest and account tickets use different portal paths, both keyed by the delivered ticket
        // id.
        var path = guest is null ? $"/bugtracker/report/{delivered}" : $"/support-access/ticket/{delivered}";
        OpenUri(new($"https://www.support-portal.example{path}?lang={(Czech ? "cs" : "en")}"));
    }

    private void OpenUri(Uri uri)
    {
        try { openBrowser(uri); }
        catch (System.ComponentModel.Win32Exception) { Status.Text = Loc.Translate("SupportBrowserError"); }
    }

    private static void StartBrowser(Uri uri)
        => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();

    private void Title_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

    /// <summary>
    /// Id is the server ticket id, or 0 for the new-ticket entry; Label is the text shown in the
    /// list.
    /// </summary>
    private sealed record Destination(uint Id, string Label);
}
