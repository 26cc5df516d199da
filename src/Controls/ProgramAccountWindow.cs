/*
 * Shows a borderless card that links the program to a web account through a device-code sign-in,
 * shows the state of the two rewards, and offers a game-access check and a disconnect. The
 * constructor builds the whole visual tree once. Render then rewrites every text, visibility and
 * enabled state from the service's properties plus a few local flags: waiting, busy, errorCode and
 * connection. Each handler therefore changes those flags and calls Render again. PrimaryAsync
 * drives linking by beginning a request, opening the browser, polling with a growing delay until a
 * grant or error arrives, then connecting. Closing the window cancels both token sources and
 * unhooks the service and language events.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using CalreTra.App.Localization;
using CalreTra.App.Services;
using FontAwesome.Sharp;

namespace CalreTra.App.Controls;

internal sealed class ProgramAccountWindow : Window
{
    private readonly ProgramAccountService service;
    /// <summary>
    /// Cancelled when the window closes and passed to every service call, so pending awaits end
    /// with the window; it is also the parent of each linking token source.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Exists only during a link attempt. It is linked to lifetime and cancels itself after ten
    /// minutes, and the secondary button can cancel it; PrimaryAsync's finally disposes it and sets
    /// it back to null.
    /// </summary>
    private CancellationTokenSource? linking;
    /// <summary>
    /// Result of BeginAsync, holding the display code and device code; it is non-null only while
    /// waiting, after BeginAsync has returned.
    /// </summary>
    private ProgramConnection? connection;
    /// <summary>
    /// waiting marks a link attempt in progress and busy marks any running service call. closed
    /// makes late Render calls do nothing. cancelledByUser separates a user cancel from a timeout.
    /// gameCheckRequested keeps the game notice shown after a check, and gameChecking swaps its
    /// labels.
    /// </summary>
    private bool waiting, busy, closed, cancelledByUser, gameCheckRequested, gameChecking;
    /// <summary>
    /// Key that Render maps to a status message; null hides the status line, and "retrying" is
    /// shown without the alert marking.
    /// </summary>
    private string? errorCode;
    /// <summary>
    /// Created empty; Render supplies every text so a language switch only needs another Render.
    /// </summary>
    private readonly TextBlock title = Text("", 21, "#E8CC89"), headline = Text("", 17, "#E8DABC");
    private readonly TextBlock description = Text("", 14, "#D1C4AD"), rule = Text("", 12, "#AE9D7E");
    private readonly TextBlock status = Text("", 12, "#E2B45F"), optional = Text("", 12, "#B7AA92");
    private readonly TextBlock code = Text("", 18, "#E8CC89");
    private readonly TextBlock gameNotice = Text("", 13, "#AE9D7E");
    private readonly StackPanel gameActions = new()
    {
        Orientation = Orientation.Horizontal,
        Margin = new Thickness(0, 0, 0, 16),
    };
    private readonly Button gameCheckLink, gameRepairLink;
    private readonly TextBlock firstXp, firstNote, dailyXp, dailyNote;
    private readonly Border firstCard, dailyCard;
    private readonly Button primary, secondary, accountLink, disconnectLink;
    private readonly StackPanel links = new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 15, 0, 0),
    };

    /// <summary>
    /// Read on every call, so each T call picks the text for the language active at render time.
    /// </summary>
    private static bool Cs => Loc.Language == AppLanguage.Czech;
    private static string T(string cs, string en) => Cs ? cs : en;

    /// <summary>
    /// Parses the color string on every call; the cast assumes the string parses to a solid color.
    /// </summary>
    private static SolidColorBrush Brush(string color) =>
        (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;

    /// <summary>
    /// Wrapping text block with the app's body font; FindResource throws if the resource key is
    /// missing.
    /// </summary>
    private static TextBlock Text(string value, int size = 14, string color = "#D1C4AD") => new()
    {
        Text = value,
        FontSize = size,
        Foreground = Brush(color),
        TextWrapping = TextWrapping.Wrap,
        FontFamily = (FontFamily)Application.Current.FindResource("BodyFont"),
    };

    /// <summary>
    /// gold picks the accent style used for the primary action; every other button gets the outline
    /// style.
    /// </summary>
    private static Button Button(string text, bool gold = false) => new()
    {
        Content = text,
        Style = (Style)Application.Current.FindResource(gold ? "GoldActionButton" : "WebOutlineButton"),
        MinWidth = 150,
        Margin = new Thickness(5, 0, 5, 0),
    };

    internal ProgramAccountWindow(Window owner, ProgramAccountService service)
    {
        this.service = service;
        Owner = owner;
        // Width is fixed while height follows content up to the work-area height minus 30, e.g. a
        // 1040 px work area caps at 1010 and a 400 px one still allows 480.
        Width = 634;
        // Core content remains fully visible on standard displays; the card stays
        // within the working area and scrolls only if Windows scaling is severe.
        SizeToContent = SizeToContent.Height;
        // The window is at least 480 px tall even on small work areas.
        MaxHeight = Math.Max(480, SystemParameters.WorkArea.Height - 30);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // WPF only allows transparency with WindowStyle.None, which is set just above; the
        // transparent background lets the rounded card and its shadow show alone.
        AllowsTransparency = true;
        Background = Brush("#00000000");

        // Row one auto-sizes to the title bar; row two takes the remaining height for the
        // scrollable body.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var top = new Grid { Margin = new Thickness(22, 16, 16, 16) };
        title.FontFamily = (FontFamily)Application.Current.FindResource("DisplayFont");
        top.Children.Add(title);
        var close = new Button
        {
            Style = (Style)Application.Current.FindResource("ChromeCloseButton"),
            Content = "×", FontSize = 18, Width = 24, Height = 24,
            HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true,
        };
        // IsCancel lets Escape trigger this too; Close raises Closed, where all cleanup happens.
        close.Click += (_, _) => Close();
        top.Children.Add(close);
        // Without system chrome, the title row is the drag handle; the check matters because
        // DragMove throws when the left button is not down.
        top.MouseLeftButtonDown += (_, e) =>
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        };
        root.Children.Add(top);

        var body = new StackPanel { Margin = new Thickness(24, 0, 24, 22) };
        // A small emergency scroller keeps zoomed/high-scaling systems usable
        // without showing an empty scroll region during normal operation.
        var scrolling = new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        Grid.SetRow(scrolling, 1);
        root.Children.Add(scrolling);
        headline.FontWeight = FontWeights.SemiBold;
        headline.Margin = new Thickness(0, 0, 0, 9);
        body.Children.Add(headline);
        description.LineHeight = 21;
        description.Margin = new Thickness(0, 0, 0, 18);
        body.Children.Add(description);
        gameNotice.Margin = new Thickness(0, 0, 0, 10);
        body.Children.Add(gameNotice);
        gameCheckLink = new Button
        {
            Style = (Style)Application.Current.FindResource("LinkButton"),
            Margin = new Thickness(0, 0, 18, 0),
        };
        gameRepairLink = new Button { Style = (Style)Application.Current.FindResource("LinkButton") };
        // Click handlers return void, so awaiting here runs the check on the UI thread and any
        // unhandled exception surfaces there.
        gameCheckLink.Click += async (_, _) => await CheckGameAccessAsync();
        // The language query follows the current language when clicked, not when the window was
        // built.
        gameRepairLink.Click += (_, _) =>
            OpenBrowser(new Uri($"https://www.community-portal.example/account/?s=manage&lang={(Cs ? "cs" : "en")}"));
        gameActions.Children.Add(gameCheckLink);
        gameActions.Children.Add(gameRepairLink);
        body.Children.Add(gameActions);
        code.FontFamily = new FontFamily("Consolas");
        code.Margin = new Thickness(0, 0, 0, 14);
        // Hidden until Render sees a known connection during waiting.
        code.Visibility = Visibility.Collapsed;
        body.Children.Add(code);

        // The CP amounts are fixed here; Reward hands back the XP and note blocks so Render can
        // update them without walking the tree.
        firstCard = Reward(IconChar.Gift, "+15 CP", out firstXp, out firstNote);
        dailyCard = Reward(IconChar.CalendarCheck, "+1 CP", out dailyXp, out dailyNote);
        body.Children.Add(firstCard);
        body.Children.Add(dailyCard);
        rule.Margin = new Thickness(0, 2, 0, 16);
        body.Children.Add(rule);
        status.Margin = new Thickness(0, 0, 0, 12);
        body.Children.Add(status);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        secondary = Button("");
        primary = Button("", true);
        actions.Children.Add(secondary);
        actions.Children.Add(primary);
        body.Children.Add(actions);
        // During a link attempt the flag is set before cancelling, so PrimaryAsync's cancellation
        // handler treats it as deliberate and shows no expiry message; otherwise the button just
        // closes.
        secondary.Click += (_, _) =>
        {
            if (waiting) { cancelledByUser = true; linking?.Cancel(); }
            else Close();
        };
        primary.Click += async (_, _) => await PrimaryAsync();

        accountLink = new Button
        {
            Style = (Style)Application.Current.FindResource("LinkButton"),
            Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        // Always opens the same profile page, with no language parameter.
        accountLink.Click += (_, _) => OpenBrowser(new Uri("https://www.community-portal.example/profile"));
        links.Children.Add(accountLink);
        disconnectLink = new Button
        {
            Style = (Style)Application.Current.FindResource("DisconnectOutlineButton"),
            Height = 24,
            MinHeight = 24,
            Padding = new Thickness(8, 0, 8, 0),
            FontSize = 11,
        };
        // DisconnectAsync asks for confirmation before calling the service.
        disconnectLink.Click += async (_, _) => await DisconnectAsync();
        links.Children.Add(disconnectLink);
        body.Children.Add(links);

        optional.TextAlignment = TextAlignment.Center;
        optional.Margin = new Thickness(0, 16, 0, 0);
        body.Children.Add(optional);

        // Transparent outer frame contains the card shadow without adding a white
        // background or visible rectangle behind the borderless window.
        Content = new Border
        {
            Margin = new Thickness(12),
            Background = Brush("#171108"), BorderBrush = Brush("#9A7435"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Effect = new DropShadowEffect { BlurRadius = 20, ShadowDepth = 3, Opacity = .7 },
            Child = root,
        };

        // Both subscriptions are removed in Closed, so the service and language events stop
        // reaching this window after it closes.
        service.Changed += Changed;
        Loc.LanguageChanged += LanguageChanged;
        // closed is set first so Render calls triggered by the cancelled awaits below return at
        // once; linking is cancelled before lifetime, though cancelling lifetime would also reach
        // it.
        Closed += (_, _) =>
        {
            closed = true;
            linking?.Cancel();
            lifetime.Cancel();
            service.Changed -= Changed;
            Loc.LanguageChanged -= LanguageChanged;
        };
        // Initial fill of all texts; without it the labels stay empty until an event arrives.
        Render();
    }

    /// <summary>
    /// Child order is relied on by RewardStyle: grid child 0 is the icon, child 1 stacks the amount
    /// then the XP line, and child 2 stacks the label then the note.
    /// </summary>
    private static Border Reward(IconChar icon, string amount, out TextBlock xp, out TextBlock note)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new IconBlock { Icon = icon, FontSize = 19, Foreground = Brush("#D8B969"), VerticalAlignment = VerticalAlignment.Center });
        var reward = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        reward.Children.Add(Text(amount, 25, "#F0D79A"));
        xp = Text("", 13, "#A2BFD2"); xp.Margin = new Thickness(0, 3, 0, 0); reward.Children.Add(xp);
        Grid.SetColumn(reward, 1); grid.Children.Add(reward);
        var copy = new StackPanel();
        copy.Children.Add(Text("", 14, "#E8DABC"));
        note = Text("", 12, "#B7AA92"); note.Margin = new Thickness(0, 4, 0, 0); copy.Children.Add(note);
        Grid.SetColumn(copy, 2); grid.Children.Add(copy);
        return new Border
        {
            Background = Brush("#211A10"), BorderBrush = Brush("#4B3A20"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3), Padding = new Thickness(15, 13, 15, 13), Margin = new Thickness(0, 0, 0, 10),
            Child = grid,
        };
    }

    /// <summary>
    /// Switches the card border, icon, amount and XP colors between the earned and unearned
    /// palettes, and sets the label; the casts fail if Reward's layout changes.
    /// </summary>
    private static void RewardStyle(Border card, string label, bool earned)
    {
        card.Background = Brush(earned ? "#192013" : "#211A10");
        card.BorderBrush = Brush(earned ? "#42532B" : "#4B3A20");
        var grid = (Grid)card.Child;
        ((IconBlock)grid.Children[0]).Foreground = Brush(earned ? "#9AC353" : "#D8B969");
        var stack = (StackPanel)grid.Children[1];
        ((TextBlock)stack.Children[0]).Foreground = Brush(earned ? "#9AC353" : "#F0D79A");
        ((TextBlock)stack.Children[1]).Foreground = Brush(earned ? "#9AC353" : "#A2BFD2");
        var copy = (StackPanel)grid.Children[2];
        ((TextBlock)copy.Children[0]).Text = label;
    }

    /// <summary>
    /// May be raised off the UI thread, so Render is queued on the dispatcher and the returned
    /// operation is discarded; it is skipped when the window has closed or the dispatcher is
    /// shutting down.
    /// </summary>
    private void Changed()
    {
        if (closed || Dispatcher.HasShutdownStarted) return;
        _ = Dispatcher.InvokeAsync(Render);
    }

    /// <summary>
    /// Runs Render directly, unlike Changed.
    /// </summary>
    private void LanguageChanged(object? sender, EventArgs e) => Render();

    private void Render()
    {
        if (closed) return;
        // ready needs a connection, online state and a snapshot; connected but offline, or with no
        // snapshot yet, gives the pending wording.
        bool connected = service.Connected, ready = connected && !service.Offline && service.Snapshot is not null;
        var snapshot = service.Snapshot;
        Title = title.Text = T("Účet a odměny", "Account and rewards");
        // Priority is waiting, then ready, then connected, then not connected; the description
        // below uses the same order.
        headline.Text = waiting ? T("Potvrď propojení na community-portal.example", "Approve the connection on community-portal.example")
            : ready ? T("Účet je propojený", "Your account is connected")
            : connected ? T("Účet je propojený, ověření čeká", "Account connected, verification pending")
            : T("Malá odměna za používání programu", "A little reward for using the program");
        headline.Foreground = Brush(ready ? "#A7CD65" : "#E8DABC");
        description.Text = waiting ? T("V prohlížeči se přihlas ke svému účtu a porovnej potvrzovací kód. Heslo do programu nezadáváš.", "Sign in to your account in the browser and compare the confirmation code. You do not enter your password in the program.")
            : ready ? T("CP využiješ na webu, XP zvyšují úroveň komunity. Odměny připisujeme automaticky na propojený účet.", "Spend CP on the website; XP advances your community level. Rewards are credited automatically to your connected account.")
            : connected ? T("Program můžeš dál používat. Odměnu ověříme po připojení; čekající odměnu nepočítáme jako připsanou.", "Keep using the program. We will verify rewards when connected; pending rewards are not shown as credited.")
            : T("Propoj účet z community-portal.example. CP i XP připíšeme automaticky; nemusíš nic ručně vyzvedávat.", "Connect your community-portal.example account. CP and XP are credited automatically; there is nothing to claim manually.");
        code.Visibility = waiting && connection is not null ? Visibility.Visible : Visibility.Collapsed;
        // Set even when hidden; with a null connection the concatenation just yields the prefix.
        code.Text = T("Potvrzovací kód: ", "Confirmation code: ") + connection?.DisplayCode;

        // The daily reward is read only when ready, so a stale snapshot while offline never shows
        // it as earned; the first reward counts whenever connected.
        var daily = ready ? snapshot?.Rewards.Daily : null;
        bool firstEarned = connected && snapshot?.Rewards.First.Credited == true;
        bool dailyEarned = daily?.Credited == true;
        RewardStyle(firstCard, T("První propojení a použití", "First connection and use"), firstEarned);
        RewardStyle(dailyCard, T("Každý den navíc", "Extra rewards every day"), dailyEarned);
        firstXp.Text = "+75 XP";
        // Credited with Xp 5 shows "+5 XP", credited with 0 shows "0 XP", and anything not
        // credited shows the up-to text.
        dailyXp.Text = daily is { Credited: true } ? daily.Xp > 0 ? $"+{daily.Xp} XP" : "0 XP" : T("Až 5 XP", "Up to 5 XP");
        firstNote.Text = T("Jednou na účet, i při více počítačích", "Once per account, even across multiple PCs");
        dailyNote.Text = dailyEarned ? T("Další odměna zítra", "Available again tomorrow")
            : connected ? T("Čeká na ověření připojení", "Waiting for a connection check")
            : T("Za použití programu · nezávisle na webu", "For program use · separate from the website");
        // With a snapshot, its weekly limit figure is inserted; without one, a generic sentence is
        // used.
        var weeklyLimit = snapshot is null
            ? T("Denní XP sdílejí týdenní limit webu.", "Daily XP shares the website's weekly limit.")
            : T($"Denní XP sdílejí limit {snapshot.Account.WeeklyLimit} za týden.", $"Daily XP shares the {snapshot.Account.WeeklyLimit} per week limit.");
        rule.Text = T("Jednou denně na účet · čas v Praze. Prvních 75 XP je mimo týdenní limit.", "Once per account per day · Prague time. The first 75 XP is outside the weekly cap.") + " " + weeklyLimit;
        // The switch names only some codes. Others, such as network, slow_down, invalid_response,
        // storage, retrying and unavailable, fall to the default text, and all but unavailable are
        // overwritten by the checks below.
        status.Text = errorCode is null ? "" : errorCode switch
        {
            "access_denied" => T("Propojení bylo zamítnuté. Program funguje dál bez účtu.", "Connection was declined. Keep using the program without an account."),
            "expired_token" => T("Žádost vypršela. Zkus propojení znovu.", "The request expired. Start connecting again."),
            "browser" => T("Prohlížeč se nepodařilo otevřít. Zkontroluj výchozí prohlížeč a zkus to znovu.", "The browser could not be opened. Check your default browser and try again."),
            "update_required" => T("Pro propojení je potřeba novější verze programu.", "A newer program version is required to connect."),
            _ => T("Propojení je dočasně nedostupné. Ostatní funkce můžeš dál používat.", "Account connection is temporarily unavailable. Other features remain available."),
        };
        status.Visibility = errorCode is null ? Visibility.Collapsed : Visibility.Visible;
        if (errorCode == "network") status.Text = T("Spojení se serverem vypadlo. Zkus propojení znovu.", "The connection to the server was interrupted. Try connecting again.");
        if (errorCode == "slow_down") status.Text = T("Příliš mnoho pokusů. Chvíli počkej a zkus to znovu.", "Too many attempts. Wait a moment and try again.");
        if (errorCode == "invalid_response") status.Text = T("Server vrátil neočekávanou odpověď. Zkus propojení znovu.", "The server returned an unexpected response. Try connecting again.");
        if (errorCode == "storage") status.Text = T("Propojení se nepodařilo bezpečně uložit v počítači. Ostatní funkce dál fungují.", "The connection could not be saved securely on this PC. Other features still work.");
        if (errorCode == "retrying") status.Text = T("Spojení se na chvíli přerušilo. Zkouším znovu; potvrzení v prohlížeči zůstává platné.", "The connection was briefly interrupted. Retrying; your browser confirmation remains valid.");
        // Retrying keeps the normal status color and is the only error not passed to InlineAlert
        // as an alert.
        status.Foreground = Brush(errorCode == "retrying" ? "#E2B45F" : "#FFD0C3");
        InlineAlert.Set(status, errorCode is not null && errorCode != "retrying");

        // Once connected there is nothing to decline, so only the primary button and links remain.
        secondary.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
        secondary.Content = waiting ? T("Zrušit propojení", "Cancel connection") : T("Teď ne", "Not now");
        primary.Content = waiting ? T("Otevřít prohlížeč znovu", "Reopen browser") : connected ? ready ? T("Pokračovat v programu", "Continue using the program") : T("Zkusit znovu", "Try again") : T("Propojit přes community-portal.example", "Connect through community-portal.example");
        // While waiting, busy is also true, so the reopen button depends only on whether a
        // connection is known; otherwise any running call disables it.
        primary.IsEnabled = waiting ? connection is not null : !busy;
        links.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        accountLink.Content = T("Účet na webu", "Account on website");
        disconnectLink.Content = T("Odpojit program", "Disconnect program");
        disconnectLink.IsEnabled = !busy;
        optional.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
        optional.Text = T("Propojení je dobrovolné. Všechny funkce programu fungují i bez něj.", "Connecting is optional. Every program feature works without it.");

        var gameAccess = service.GameAccess;
        // A repair problem is shown only while connected, even if GameAccess holds an older
        // result.
        bool problem = connected && gameAccess?.RequiresRepair == true;
        gameActions.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        gameCheckLink.Content = Loc.Translate(gameChecking ? "GameAccessChecking" : "GameAccessCheck");
        // Disabled during link attempts and any running call, matching the busy guard in
        // CheckGameAccessAsync.
        gameCheckLink.IsEnabled = !busy && !waiting;
        gameRepairLink.Content = Loc.Translate("GameAccessRepairLink");
        gameRepairLink.Visibility = problem ? Visibility.Visible : Visibility.Collapsed;
        // The notice appears for a known problem, or after the user has asked for a check in this
        // window.
        gameNotice.Visibility = connected && (problem || gameCheckRequested) ? Visibility.Visible : Visibility.Collapsed;
        // A problem uses the detailed description; otherwise the text shows checking, unavailable
        // when offline or never checked, or no known issue.
        gameNotice.Text = problem
            ? ProgramGameAccessText.Describe(gameAccess, service.GameAccessOffline)
            : Loc.Translate(gameChecking
                ? "GameAccessChecking"
                : service.GameAccessOffline || gameAccess is null
                    ? "GameAccessUnavailable"
                    : "GameAccessNoKnownIssue");
        gameNotice.ToolTip = Loc.Translate("GameAccessScope");
        InlineAlert.Set(gameNotice, problem);
    }

    /// <summary>
    /// Returns early if a call is running or there is no connection; the link is also disabled in
    /// those states.
    /// </summary>
    private async Task CheckGameAccessAsync()
    {
        if (busy || !service.Connected) return;
        // Flags are set before Render so the link label changes to checking and the buttons
        // disable for the duration.
        busy = gameChecking = gameCheckRequested = true;
        Render();
        // Cancellation is ignored only when it comes from closing the window; any other failure is
        // recorded by type name and shown as the generic unavailable status.
        try { await service.CheckGameAccessAsync(lifetime.Token); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex)
        {
            ProgramAccountDiagnostics.Record("game_access", ex.GetType().Name, 0);
            errorCode = "unavailable";
        }
        finally { busy = gameChecking = false; Render(); }
    }

    /// <summary>
    /// Shell execution hands the URI to the system's default handler. Disposing the Process object
    /// does not end the browser; a launch failure shows the browser status instead of throwing.
    /// </summary>
    private void OpenBrowser(Uri uri)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            errorCode = "browser";
            Render();
        }
    }

    /// <summary>
    /// Handles four states: waiting reopens the browser, connected and online closes, connected but
    /// offline refreshes, and not connected starts linking.
    /// </summary>
    private async Task PrimaryAsync()
    {
        // Checked before the busy guard, because a link attempt keeps busy set while the user may
        // still need the browser again.
        if (waiting && connection is not null)
        {
            OpenBrowser(ProgramAccountService.BrowserAddress(connection, Cs));
            return;
        }
        if (busy) return;
        if (service.Connected && !service.Offline) { Close(); return; }
        // Connected but offline or without a snapshot: a refresh is attempted and any
        // non-cancellation failure shows unavailable.
        if (service.Connected)
        {
            busy = true;
            errorCode = null;
            Render();
            try { await service.RefreshAsync(lifetime.Token); }
            catch (OperationCanceledException) { }
            catch { errorCode = "unavailable"; }
            finally { busy = false; Render(); }
            return;
        }

        // busy and waiting are set together; the finally block clears both however the attempt
        // ends.
        busy = waiting = true;
        cancelledByUser = false;
        errorCode = null;
        // The attempt ends on window close, on user cancel, or ten minutes after it starts,
        // whichever comes first.
        linking = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        linking.CancelAfter(TimeSpan.FromMinutes(10));
        Render();
        try
        {
            connection = await service.BeginAsync(linking.Token);
            var uri = ProgramAccountService.BrowserAddress(connection, Cs);
            // Render again now that connection is set, so the confirmation code shows and the
            // reopen button enables before the browser opens.
            Render();
            OpenBrowser(uri);
            // Poll interval in seconds, growing by 5 per slow-down or retryable failure up to 60,
            // e.g. 5, 10, 15 and so on until it stays at 60.
            var delay = 5;
            ProgramGrant grant;
            while (true)
            {
                // Each poll, the first included, waits the current delay first; cancellation
                // during the wait ends the attempt through the cancellation handler.
                await Task.Delay(TimeSpan.FromSeconds(delay), linking.Token);
                // Retryable failures and a thrown slow_down keep polling with a longer delay and
                // the retrying status instead of ending the attempt.
                try { grant = await service.PollAsync(connection.DeviceCode, linking.Token); }
                catch (ProgramAccountException transient) when (transient.Retryable || transient.Code == "slow_down")
                {
                    delay = Math.Min(60, delay + 5); errorCode = "retrying"; Render();
                    continue;
                }
                // A real response arrived, so any retrying status is cleared.
                errorCode = null;
                Render();
                // Pending means the user has not approved yet; slow_down lengthens the delay; any
                // other result, error or success, leaves the loop.
                if (grant.Error == "authorization_pending") continue;
                if (grant.Error == "slow_down") delay = Math.Min(60, delay + 5);
                else break;
            }
            // Any other grant error, e.g. access_denied or expired_token, becomes an exception so
            // the handler below shows its code.
            if (grant.Error is not null) throw new ProgramAccountException(grant.Error, false);
            await service.ConnectAsync(grant, linking.Token);
        }
        catch (OperationCanceledException)
        {
            // A timeout shows the expiry message; a user cancel or window close leaves no status.
            if (!closed && !cancelledByUser) errorCode = "expired_token";
        }
        catch (ProgramAccountException ex)
        {
            ProgramAccountDiagnostics.Record("connect", ex.Code, 0);
            // The exception's code selects the status text in Render, with unknown codes getting
            // the default message.
            errorCode = ex.Code;
        }
        catch (Exception ex)
        {
            ProgramAccountDiagnostics.Record("connect", ex.GetType().Name, 0);
            // File, permission and cryptography failures are shown as a local storage problem;
            // every other failure is shown as unavailable.
            errorCode = ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException ? "storage" : "unavailable";
        }
        finally
        {
            // Runs for success and every failure, so the window always leaves the waiting state
            // and drops the finished connection and token source.
            busy = waiting = false;
            connection = null;
            linking.Dispose();
            linking = null;
            Render();
        }
    }

    /// <summary>
    /// Anything but OK in the confirmation dialog leaves the connection untouched.
    /// </summary>
    private async Task DisconnectAsync()
    {
        if (ProgramDialog.Show(this,
            T("Odměny zůstanou na účtu. Hra, addony, nastavení i rozpracované stahování zůstanou zachované.", "Rewards stay in your account. Your game, addons, settings and unfinished downloads are kept."),
            T("Odpojit tento program?", "Disconnect this program?"), MessageBoxButton.OKCancel, MessageBoxImage.Question,
            T("Odpojit program", "Disconnect program")) != MessageBoxResult.OK)
            return;
        busy = true;
        errorCode = null;
        Render();
        // Cancellation from closing the window is ignored; any other failure shows unavailable,
        // and Render reflects whatever state the service reports.
        try { await service.DisconnectAsync(lifetime.Token); }
        catch (OperationCanceledException) { }
        catch { errorCode = "unavailable"; }
        finally { busy = false; Render(); }
    }
}
