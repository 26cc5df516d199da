/*
 * Turns a TextBlock into a framed error notice in place, and back again. Set inserts a wrapper
 * border at the text's position in its Panel and carries over its layout placement. It records the
 * wrapper on the text through an attached property, so later calls restyle the same wrapper
 * instead of nesting another. Turning the error off keeps the wrapper but strips its frame, and
 * restores the text's original size and colour.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FontAwesome.Sharp;
using Media = System.Windows.Media;

namespace CalreTra.App.Controls;

/// <summary>
/// Brief error disclosure behind an existing muted message. The border/icon are
/// created lazily and cleared again when the error goes, so the normal
/// success/progress state remains unchanged.
/// </summary>
internal sealed class InlineAlert : Border
{
    private static readonly DependencyProperty FrameProperty =
        DependencyProperty.RegisterAttached("Frame", typeof(InlineAlert), typeof(InlineAlert));
    private readonly TextBlock text;
    private readonly IconBlock icon;
    /// <summary>
    /// Captured once when the wrapper is built, so clearing the error restores the values the text
    /// had before its first error.
    /// </summary>
    private readonly double normalSize;
    private readonly Media.Brush normalForeground;

    private InlineAlert(TextBlock text)
    {
        this.text = text;
        normalSize = text.FontSize;
        normalForeground = text.Foreground;
        CornerRadius = new CornerRadius(3);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        icon = new IconBlock
        {
            Icon = IconChar.TriangleExclamation,
            FontSize = 17,
            Foreground = Brush("#FFAA8D"),
            Margin = new Thickness(0, 2, 9, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        grid.Children.Add(icon);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        Child = grid;
        // Follows the wrapped text's Visibility, so hiding the text also hides the frame and its
        // icon.
        SetBinding(VisibilityProperty, new System.Windows.Data.Binding("Visibility") { Source = text });
    }

    private static Media.SolidColorBrush Brush(string value) =>
        (Media.SolidColorBrush)new Media.BrushConverter().ConvertFromString(value)!;
    /// <summary>
    /// True only while the wrapper carries the 2 px left border that error styling sets.
    /// </summary>
    internal static bool IsError(TextBlock text) =>
        text.GetValue(FrameProperty) is InlineAlert alert && alert.BorderThickness.Left > 0;
    internal static void Set(TextBlock text, bool error)
    {
        if (text.GetValue(FrameProperty) is not InlineAlert alert)
        {
            // Without an existing wrapper, a non-error call changes nothing, and a text whose
            // parent is not a Panel is never wrapped.
            if (!error || text.Parent is not Panel parent) return;
            int index = parent.Children.IndexOf(text);
            var margin = text.Margin;
            int row = Grid.GetRow(text), column = Grid.GetColumn(text),
                rowSpan = Grid.GetRowSpan(text), columnSpan = Grid.GetColumnSpan(text);
            var dock = DockPanel.GetDock(text);
            // The text must leave its parent before the constructor adds it to the wrapper's grid,
            // because a WPF element can have only one parent.
            parent.Children.RemoveAt(index);
            alert = new InlineAlert(text)
            {
                Margin = margin,
                VerticalAlignment = text.VerticalAlignment,
                HorizontalAlignment = text.HorizontalAlignment
            };
            // The original margin now sits on the wrapper, so the text itself is reset to zero to
            // avoid doubling the spacing.
            text.Margin = new Thickness(0);
            Grid.SetRow(alert, row); Grid.SetColumn(alert, column);
            Grid.SetRowSpan(alert, rowSpan); Grid.SetColumnSpan(alert, columnSpan);
            DockPanel.SetDock(alert, dock);
            text.SetValue(FrameProperty, alert);
            parent.Children.Insert(index, alert);
        }
        alert.Background = error ? Brush("#321B16") : Media.Brushes.Transparent;
        alert.BorderBrush = error ? Brush("#BC6953") : Media.Brushes.Transparent;
        alert.BorderThickness = error ? new Thickness(2, 1, 1, 1) : new Thickness(0);
        alert.Padding = error ? new Thickness(12, 10, 12, 10) : new Thickness(0);
        alert.icon.Visibility = error ? Visibility.Visible : Visibility.Collapsed;
        alert.text.FontWeight = error ? FontWeights.SemiBold : FontWeights.Normal;
        // Error text is at least 13 px: a 12 px text grows to 13, while a 15 px text keeps 15.
        alert.text.FontSize = error ? Math.Max(13, alert.normalSize) : alert.normalSize;
        alert.text.Foreground = error ? Brush("#FFD0C3") : alert.normalForeground;
    }
}
