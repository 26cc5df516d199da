/*
 * Shows the state of a game-file check as a framed card: a coloured strip on the left, an icon and
 * heading with a counter beside them, a progress bar, and a wrapping description. Show maps each
 * GameFileState to a translation key, an icon and a colour set, then refreshes the texts. Colours
 * and icon are reassigned only when the state differs from the last call. SetAction can add a
 * button in a second column, and MeasureOverride then resizes that button and the texts to the
 * offered width on each measure pass.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using FontAwesome.Sharp;
using CalreTra.App.Localization;

namespace CalreTra.App.Controls;

internal sealed class GameFileStatusPanel : Border
{
    private readonly IconBlock icon = new() { FontSize = 16, Width = 19, Margin = new(0, 1, 7, 0), VerticalAlignment = VerticalAlignment.Top };
    private readonly TextBlock heading = ToolScreenStyle.Text("", 14);
    private readonly TextBlock description = ToolScreenStyle.Text("", 12, 7);
    /// <summary>
    /// Thin strip on the left edge, coloured with the state's foreground in Show; it shares the
    /// root row grid's first cell with the content column.
    /// </summary>
    private readonly Border accent = new() { Width = 3, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new(3, 0, 0, 3) };
    private readonly TextBlock count = ToolScreenStyle.Text("", 12);
    private readonly Grid header = new();
    private readonly DockPanel label = new();
    /// <summary>
    /// Null until SetAction is called; MeasureOverride skips button sizing while it is null.
    /// </summary>
    private Button? action;
    /// <summary>
    /// False until the first Show, so that call always applies colours, even for the Unchecked
    /// default state.
    /// </summary>
    private bool initialized;

    /// <summary>
    /// Collapsed except while Show is given Checking or Repairing.
    /// </summary>
    internal LuminousProgress Progress { get; } = new() { Height = 6, Margin = new(0, 12, 0, 0), Visibility = Visibility.Collapsed };

    internal GameFileState State { get; private set; } = GameFileState.Unchecked;
    internal string Counter => count.Text;
    internal string Description => description.Text;
    internal string Heading => heading.Text;

    internal GameFileStatusPanel()
    {
        BorderThickness = new(1);
        CornerRadius = new(3);
        Margin = new(0, 14, 0, 0);
        MinHeight = 84;
        var row = new Grid();
        row.Children.Add(accent);
        // Heading and counter form one compact band above the progress and description.
        var column = new StackPanel { Margin = new(17, 16, 17, 16), VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(column);
        header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        DockPanel.SetDock(icon, Dock.Left); label.Children.Add(icon);
        heading.FontWeight = FontWeights.SemiBold; label.Children.Add(heading); header.Children.Add(label);
        count.Margin = new(10, 1, 0, 0); count.TextWrapping = TextWrapping.Wrap; count.VerticalAlignment = VerticalAlignment.Top; Grid.SetColumn(count, 1); header.Children.Add(count);
        column.Children.Add(header);
        column.Children.Add(Progress);
        column.Children.Add(description);
        Child = row;
        // The polite live setting lets assistive tools announce the name and help text that Show
        // sets without interrupting the user.
        AutomationProperties.SetLiveSetting(this, AutomationLiveSetting.Polite);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        // Below 500 px of offered width everything shrinks one step; for example, 420 px gives a
        // 13 px heading with a 19.5 px line height and an 11 px counter.
        bool narrow = constraint.Width < 500;
        heading.FontSize = narrow ? 13 : 14;
        heading.LineHeight = heading.FontSize * 1.5;
        count.FontSize = narrow ? 11.0 : 12.0;
        if (action is not null)
        {
            action.FontSize = narrow ? 12.0 : 13.0;
            action.Padding = new(narrow ? 8.0 : 14.0, 5, narrow ? 8.0 : 14.0, 5);
            // The caption is measured with the button's own font and this control's DPI, so the
            // width fits the text actually drawn; non-string content is measured by its ToString
            // text.
            var text = new FormattedText(action.Content?.ToString() ?? "",
                System.Globalization.CultureInfo.CurrentUICulture, action.FlowDirection,
                new(action.FontFamily, action.FontStyle, action.FontWeight, action.FontStretch),
                action.FontSize, action.Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Example: in narrow mode a caption 80.3 px wide gives 81 + 8 + 8 + 2 = 99, below 108,
            // so Width becomes 108; in wide mode the same caption gives 81 + 28 + 2 = 111, which
            // is raised to 150.
            action.MinWidth = narrow ? 108 : 150;
            // Text width plus both paddings plus 2 px for the border, never below MinWidth.
            action.Width = Math.Max(action.MinWidth, Math.Ceiling(text.WidthIncludingTrailingWhitespace) + action.Padding.Left + action.Padding.Right + 2);
        }
        return base.MeasureOverride(constraint);
    }

    /// <summary>
    /// Places the button to the right of the content in the root row grid, which has no column
    /// definitions until this call; the accent strip and content column stay in column 0.
    /// </summary>
    internal void SetAction(Button action)
    {
        this.action = action;
        var grid = (Grid)Child;
        // Action column is Auto-sized and hugs the button's own width; the content
        // column takes all remaining room.
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        action.VerticalAlignment = VerticalAlignment.Center;
        action.Margin = new(1, 16, 17, 16);
        Grid.SetColumn(action, 1);
        grid.Children.Add(action);
    }

    internal void Show(GameFileState state, string message, string counter = "")
    {
        // Compared before State is overwritten, so repeating the same state only refreshes the
        // texts.
        bool changed = !initialized || State != state;
        State = state; initialized = true;
        // Unchecked and any value without its own arm fall to the last arm, with the neutral
        // palette and the not-checked key.
        var (key, glyph, fg, border, bg) = state switch
        {
            GameFileState.Checking => ("FilesCheckingTitle", IconChar.MagnifyingGlass, "#88BDE1", "#345064", "#172630"),
            GameFileState.Repairing => ("FilesRepairingTitle", IconChar.ScrewdriverWrench, "#88BDE1", "#345064", "#172630"),
            GameFileState.Differences => ("FilesDifferencesTitle", IconChar.TriangleExclamation, "#E6B954", "#6B5027", "#302511"),
            GameFileState.Matching => ("FilesMatchingTitle", IconChar.CircleCheck, "#A2CC67", "#475E2B", "#202C16"),
            GameFileState.Repaired => ("FilesRepairedTitle", IconChar.CircleCheck, "#A2CC67", "#475E2B", "#202C16"),
            GameFileState.Stopped => ("FilesStoppedTitle", IconChar.CircleStop, "#C4B89E", "#514631", "#242015"),
            GameFileState.Error => ("FilesErrorTitle", IconChar.CircleXmark, "#EE907E", "#85473B", "#361E18"),
            _ => ("FilesNotChecked", IconChar.MagnifyingGlass, "#C4B89E", "#514631", "#242015")
        };
        if (changed)
        {
            // Horizontal gradient (angle 0) from the state's tint to a fixed dark brown.
            Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(bg), (Color)ColorConverter.ConvertFromString("#1B160E"), 0);
            BorderBrush = ToolScreenStyle.Brush(border); accent.Background = icon.Foreground = ToolScreenStyle.Brush(fg);
            // Error headings use a lighter tone than the icon and strip; every other state uses
            // the state colour.
            icon.Icon = glyph; heading.Foreground = ToolScreenStyle.Brush(state == GameFileState.Error ? "#FFD4C9" : fg);
        }
        // Texts are rewritten on every call; a blank or whitespace-only message collapses the
        // description, while the counter is hidden only when it is empty.
        heading.Text = Loc.Translate(key); description.Text = message; description.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        count.Text = counter; count.Foreground = ToolScreenStyle.Brush(fg); count.Visibility = string.IsNullOrEmpty(counter) ? Visibility.Collapsed : Visibility.Visible;
        bool inProgress = state is GameFileState.Checking or GameFileState.Repairing;
        Progress.Visibility = inProgress ? Visibility.Visible : Visibility.Collapsed;
        // HelpText joins the message and the counter with a space, so it ends in a space when the
        // counter is empty.
        AutomationProperties.SetName(this, heading.Text); AutomationProperties.SetHelpText(this, message + " " + Counter);
    }
}

/// <summary>The states of a game-file check that GameFileStatusPanel shows.</summary>
internal enum GameFileState
{
    Unchecked,
    Checking,
    Matching,
    Differences,
    Repairing,
    Repaired,
    Stopped,
    Error
}
