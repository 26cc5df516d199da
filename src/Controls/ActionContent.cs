using System;
using System.Linq;
using FontAwesome.Sharp;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace CalreTra.App.Controls;

public static class ActionContent
{
    /// <summary>
    /// Inherited attached brush, so setting it once on a container reaches every descendant that
    /// reads it, unless a closer element sets its own value.
    /// </summary>
    public static readonly DependencyProperty LabelBrushProperty =
        DependencyProperty.RegisterAttached("LabelBrush", typeof(Brush), typeof(ActionContent),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    public static Brush GetLabelBrush(DependencyObject element) => (Brush)element.GetValue(LabelBrushProperty);
    public static void SetLabelBrush(DependencyObject element, Brush value) => element.SetValue(LabelBrushProperty, value);
}

public sealed class CardContentHeightConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Subtracts a fixed 63 from the incoming height and never goes below zero, and any non-double
    /// input gives 0.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        value is double h ? Math.Max(h - 63, 0) : 0;
    /// <summary>
    /// One-way only: writing back to the source is refused by returning UnsetValue.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        DependencyProperty.UnsetValue;
}

/// <summary>
/// Progress bar painted entirely in OnRender against the current allocated width:
/// a rounded track, the fill, a sweeping shine and an edge handle while running.
/// No RenderTransform anywhere in this control.
/// </summary>
public sealed class CountdownProgress : ProgressBar
{
    /// <summary>
    /// AffectsRender makes a change of Accent repaint the bar at once; any value other than "horde"
    /// or "alliance" falls back to the default handle colour.
    /// </summary>
    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(nameof(Accent), typeof(string), typeof(CountdownProgress),
            new FrameworkPropertyMetadata("factions",
                FrameworkPropertyMetadataOptions.AffectsRender));
    private readonly DispatcherTimer _timer;
    private readonly System.Diagnostics.Stopwatch _clock;

    public string Accent
    {
        get => (string)GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    public CountdownProgress()
    {
        // Background priority and a 50 ms interval cap the shine and pulse at about 20 repaints a
        // second, below input and layout work.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(50) };
        _clock = new System.Diagnostics.Stopwatch();

        // Empty template: all painting happens in OnRender.
        var template = new ControlTemplate(typeof(ProgressBar));
        // The template holds only an empty Grid, so none of the base ProgressBar's own track or
        // indicator parts exist; OnRender draws everything.
        template.VisualTree = new FrameworkElementFactory(typeof(Grid));
        Template = template;
        OverridesDefaultStyle = true;
        Height = 10;
        MinHeight = 0;
        Focusable = false;
        IsHitTestVisible = false;

        // Once animation is no longer needed, the tick stops the timer through UpdateAnimation
        // instead of repainting again.
        _timer.Tick += (_, _) =>
        {
            if (!Animate) { UpdateAnimation(); return; }
            InvalidateVisual();
        };
        Loaded += (_, _) => UpdateAnimation();
        // Stopping the stopwatch as well as the timer pauses the shine and pulse phase, so they
        // resume where they left off when loaded again.
        Unloaded += (_, _) => { _timer.Stop(); _clock.Stop(); };
        IsVisibleChanged += (_, _) => UpdateAnimation();
    }

    /// <summary>
    /// Animation runs only while loaded, visible, below 100 and with client-area animation enabled
    /// in system settings; when any of these fails, the bar is drawn static.
    /// </summary>
    private bool Animate => IsLoaded && IsVisible && Value < 100 && SystemParameters.ClientAreaAnimation;

    private void UpdateAnimation()
    {
        if (Animate) { _clock.Start(); _timer.Start(); }
        else { _timer.Stop(); _clock.Stop(); }
        InvalidateVisual();
    }

    protected override void OnValueChanged(double oldValue, double newValue)
    {
        base.OnValueChanged(oldValue, newValue);
        // OnValueChanged can be reached while the base constructor sets up, before _timer is
        // assigned; the null check guards that case.
        if (_timer is not null) UpdateAnimation();
    }

    protected override void OnRender(DrawingContext drawing)
    {
        double w = ActualWidth;
        double h = ActualHeight;
        // Below 8 px wide or 4 px high, the 2 px insets and rounded corners leave no room to draw,
        // so nothing is painted.
        if (w < 8 || h < 4) return;

        const double cornerRadius = 4;
        // Value is read as a percentage whatever Minimum and Maximum are; anything above 100 is
        // clamped to 1.
        double ratio = Math.Clamp(Value / 100, 0, 1);
        bool complete = Value >= 100;

        // Track + border (1px inset so the stroke isn't clipped by the bounds)
        var rect = new Rect(0.5, 0.5, w - 1, h - 1);
        drawing.DrawRoundedRectangle(
            Brush("#090807"),
            new Pen(Brush(complete ? "#55743B" : "#745727"), 1),
            rect, cornerRadius, cornerRadius);

        // Inner content area (clipped by analytical geometry for exact corners)
        var inner = new Rect(2, 2, w - 4, h - 4);
        double fillW = inner.Width * ratio;
        var clip = new RectangleGeometry(inner, 3, 3);
        drawing.PushClip(clip);
        drawing.DrawRectangle(Gradient("#363426", "#203D55"), null, inner);

        // Accent colour of the handle, chosen by the Accent property.
        string accent = Accent switch
        {
            "horde" => "#D66E58",
            "alliance" => "#78B7E1",
            _ => "#D4A64B"
        };
        if (fillW > 0)
        {
            var fill = new Rect(inner.X, inner.Y, fillW, inner.Height);
            drawing.DrawRectangle(
                complete
                    ? Gradient("#35623A", "#A1CF72")
                    : Gradient("#7B2E27", "#A45A2D", "#D4A64B"),
                null, fill);

            // Sweep shine: a soft highlight band travels across the fill on a 4 s loop,
            // confined to the fill by its own clip.
            if (Animate)
            {
                double phase = (_clock.Elapsed.TotalSeconds % 4) / 4; // 4s loop, 0..1
                double bandW = 28;
                // The band starts one band width left of the fill and ends one band width past it,
                // so it enters and leaves fully.
                double shine = inner.X - bandW + phase * (fillW + 2 * bandW);
                drawing.PushClip(new RectangleGeometry(fill));
                drawing.PushOpacity(0.35);
                drawing.DrawRectangle(new LinearGradientBrush(
                                          new GradientStopCollection
                                          {
                                              new GradientStop(Colors.Transparent, 0),
                                              new GradientStop(Color.FromRgb(255, 240, 202), 0.5),
                                              new GradientStop(Colors.Transparent, 1)
                                          }, 0),
                                      null,
                                      new Rect(shine, inner.Y, bandW, inner.Height));
                // These two Pops undo the shine's opacity, then its fill clip, in reverse push
                // order.
                drawing.Pop();
                drawing.Pop();
            }
        }

        // Undoes the inner rounded clip, so the handle drawn next may spill past the track edge.
        drawing.Pop();

        // Handle: a pulsing glow and a diamond riding on the fill edge. Hidden at 0% and 100%.
        if (!complete && Value > 0)
        {
            // Clamped to 4 px from each side so the glow ellipse, 5 px wide on either side of its
            // centre, stays mostly inside the control at very low or high values.
            double cx = Math.Clamp(inner.X + fillW, 4, w - 4);
            double cy = h / 2;
            const double radius = 5.0;

            // Sine with period 4 s (pi/2 rad per second), so the glow opacity swings 0.45 to 0.75
            // and is then scaled by 0.35; a static bar uses a fixed 0.7.
            double pulse = Animate ? 0.6 + 0.15 * Math.Sin(_clock.Elapsed.TotalSeconds * Math.PI / 2) : 0.7;

            drawing.PushOpacity(pulse * 0.35);
            drawing.DrawEllipse(Brush(accent), null, new Point(cx, cy), 5, 4);
            drawing.Pop();

            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                // Diamond centred on the fill edge.
                context.BeginFigure(new Point(cx, cy - radius * 0.6), isFilled: true, isClosed: true);
                context.LineTo(new Point(cx + radius * 0.6, cy), true, false);
                context.LineTo(new Point(cx, cy + radius * 0.6), true, false);
                context.LineTo(new Point(cx - radius * 0.6, cy), true, false);
            }

            drawing.DrawGeometry(
                Brush(accent), new Pen(Brush("#8F6A2B"), 0.5), geometry);
        }
    }

    private static SolidColorBrush Brush(string color) =>
        new((Color)ColorConverter.ConvertFromString(color));

    /// <summary>
    /// Spreads the colours evenly from 0 to 1; three colours land at 0, 0.5 and 1. Needs at least
    /// two colours, since one would divide zero by zero for the stop offset.
    /// </summary>
    private static LinearGradientBrush Gradient(params string[] colors)
    {
        var stops = new GradientStopCollection(
            colors.Select((color, index) => new GradientStop(
                (Color)ColorConverter.ConvertFromString(color),
                index / (double)(colors.Length - 1))));
        return new LinearGradientBrush(stops, 0);
    }
}
