/*
 * Stacks its children top to bottom, giving each the same share of the height with 7 px gaps.
 * Measuring happens twice. The first pass gives each child a desired size. UpdateTypography then
 * walks the visual tree to find the smallest size at which any Viewbox actually renders a title.
 * From that it sets the read-only summary and date font properties, and the second pass measures
 * the children again after those values change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalreTra.App.Controls;

public sealed class NewsCardsPanel : Panel
{
    /// <summary>
    /// These three values stay at the defaults of 15, 21 and 10.5 until the first measure, and only
    /// UpdateTypography can set them.
    /// </summary>
    private static readonly DependencyPropertyKey SummaryFontSizeKey = DependencyProperty.RegisterReadOnly(nameof(SummaryFontSize), typeof(double), typeof(NewsCardsPanel), new PropertyMetadata(15.0));
    public static readonly DependencyProperty SummaryFontSizeProperty = SummaryFontSizeKey.DependencyProperty;
    private static readonly DependencyPropertyKey SummaryLineHeightKey = DependencyProperty.RegisterReadOnly(nameof(SummaryLineHeight), typeof(double), typeof(NewsCardsPanel), new PropertyMetadata(21.0));
    public static readonly DependencyProperty SummaryLineHeightProperty = SummaryLineHeightKey.DependencyProperty;
    private static readonly DependencyPropertyKey DateFontSizeKey = DependencyProperty.RegisterReadOnly(nameof(DateFontSize), typeof(double), typeof(NewsCardsPanel), new PropertyMetadata(10.5));
    public static readonly DependencyProperty DateFontSizeProperty = DateFontSizeKey.DependencyProperty;
    public double SummaryFontSize => (double)GetValue(SummaryFontSizeProperty);
    public double SummaryLineHeight => (double)GetValue(SummaryLineHeightProperty);
    public double DateFontSize => (double)GetValue(DateFontSizeProperty);

    /// <summary>
    /// Cards share the height left after 7 px gaps. With no children it returns the whole height.
    /// </summary>
    private double CardHeight(double height) => Math.Max(0, (height - Math.Max(0, InternalChildren.Count - 1) * 7) / Math.Max(1, InternalChildren.Count));

    protected override Size MeasureOverride(Size available)
    {
        // With unbounded height, such as inside a vertical scroller, 350 px is shared out instead.
        double height = double.IsFinite(available.Height) ? available.Height : 350;
        for (int index = 0; index < InternalChildren.Count; index++) InternalChildren[index].Measure(new Size(available.Width, CardHeight(height)));
        UpdateTypography();
        for (int index = 0; index < InternalChildren.Count; index++) InternalChildren[index].Measure(new Size(available.Width, CardHeight(height)));
        // Reports width 0 when the available width is unbounded.
        return new Size(double.IsFinite(available.Width) ? available.Width : 0, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double y = 0;
        for (int index = 0; index < InternalChildren.Count; index++)
        {
            // Example: height 350 with three children gives (350 − 14) / 3 = 112 each, placed at y
            // = 0, 119 and 238.
            double height = CardHeight(finalSize.Height);
            InternalChildren[index].Arrange(new Rect(0, y, finalSize.Width, height));
            y += height + 7;
        }
        return finalSize;
    }

    private void UpdateTypography()
    {
        // 17 caps the result; with no titles found, the summary becomes 16, which is clamped to
        // 14.
        double minimumTitle = 17;
        void Visit(DependencyObject parent)
        {
            // The Viewbox's desired width over the text's desired width is its scale. Example:
            // FontSize 24 measured 300 wide in a 200-wide box renders at 16.
            if (parent is TextBlock text && text.Parent is Viewbox viewbox && viewbox.Parent is Grid { Tag: "NewsCopy" } && text.DesiredSize.Width > 0)
                minimumTitle = Math.Min(minimumTitle, text.FontSize * viewbox.DesiredSize.Width / text.DesiredSize.Width);
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++) Visit(VisualTreeHelper.GetChild(parent, index));
        }
        Visit(this);
        // The summary is one point below the smallest title, floored to a quarter point and kept
        // between 0.25 and 14.
        double summarySize = Math.Clamp(Math.Floor((minimumTitle - 1) * 4) / 4, .25, 14);
        SetValue(SummaryFontSizeKey, summarySize);
        // Example: a smallest title of 12.3 gives a summary of 11.25 and a line height of
        // ceil(15.75) = 16.
        SetValue(SummaryLineHeightKey, Math.Ceiling(summarySize * 1.4));
        // The date never exceeds 10.5 and shrinks with the summary when the summary is smaller.
        SetValue(DateFontSizeKey, Math.Min(10.5, summarySize));
    }
}
