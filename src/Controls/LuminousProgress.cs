/*
 * Draws a progress bar entirely in OnRender and adds a timed shimmer for the moving looks. The
 * control replaces the base template with an empty Grid, so what the user sees comes from a track
 * frame, a fill sized from Value/Minimum/Maximum, and a gloss band. Running and Verifying also get
 * a travelling sweep, a bright head and small particles. A background DispatcherTimer repaints
 * every 40 ms, and a Stopwatch supplies the time that positions the sweep, the indeterminate chunk
 * and the particles. Loaded, Unloaded, visibility, Appearance and Value changes all call
 * RefreshAnimation, which starts or stops the timer and the clock together.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using static System.Windows.Media.ColorConverter;

namespace CalreTra.App.Controls;

public sealed class LuminousProgress : ProgressBar
{
    /// <summary>
    /// AffectsRender repaints on change, and the callback also starts or stops the timer for the
    /// new look.
    /// </summary>
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ProgressAppearance), typeof(LuminousProgress),
        new FrameworkPropertyMetadata(ProgressAppearance.Running, FrameworkPropertyMetadataOptions.AffectsRender, AppearanceChanged));
    private static readonly Brush Track = Freeze(new LinearGradientBrush(Color.FromRgb(23, 28, 34), Color.FromRgb(23, 39, 53), 0));
    private static readonly Brush RunningFill = Gradient("#28577A", "#7762A9", "#BF8D61", "#F1CC79");
    private static readonly Brush CompleteFill = Gradient("#2E6335", "#77BD59", "#A4DA79", "#C1ED92");
    private static readonly Brush VerifyingFill = Gradient("#214C76", "#519CBD", "#82C9DF", "#C7F1FF");
    private static readonly Brush PausedFill = Gradient("#414C58", "#68657A", "#8F826D", "#B2A17A");
    private static readonly Brush ErrorFill = Gradient("#582B23", "#834234", "#A75943", "#C78368");
    /// <summary>
    /// Angle 90 makes this gloss run top to bottom, fading to transparent; it covers the upper half
    /// of the fill.
    /// </summary>
    private static readonly Brush Shine = Freeze(new LinearGradientBrush(Color.FromArgb(92, 235, 246, 255), Colors.Transparent, 90));
    /// <summary>
    /// The sweep is transparent at both ends and brightest in the middle, so the moving beam has
    /// soft edges.
    /// </summary>
    private static readonly Brush Sweep = Freeze(new LinearGradientBrush(
        new GradientStopCollection { new GradientStop(Colors.Transparent, 0), new GradientStop(Color.FromArgb(125, 255, 249, 217), .5), new GradientStop(Colors.Transparent, 1) },
        new Point(0, 0), new Point(1, 0)));
    private readonly DispatcherTimer _animation;
    private readonly Stopwatch _clock = new();

    static LuminousProgress()
    {
        // Gives the bar a default height of 16 px for this type only; at this height it draws in
        // the full (non-compact) style.
        FrameworkElement.HeightProperty.OverrideMetadata(typeof(LuminousProgress), new FrameworkPropertyMetadata(16.0));
    }

    public LuminousProgress()
    {
        // The template is an empty Grid, so none of the base ProgressBar parts are drawn over the
        // custom rendering.
        Template = new ControlTemplate(typeof(ProgressBar)) { VisualTree = new FrameworkElementFactory(typeof(Grid)) };
        MinHeight = 0;
        OverridesDefaultStyle = true;
        Focusable = false;
        IsHitTestVisible = false;
        // 40 ms is about 25 repaints a second, at Background priority so input and layout run
        // first.
        _animation = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(40) };
        // The tick checks ShouldAnimate again each time, which stops the timer when a condition
        // changes without raising an event, such as the system animation setting.
        _animation.Tick += (_, _) => { if (!ShouldAnimate) StopAnimation(); else InvalidateVisual(); };
        Loaded += (_, _) => RefreshAnimation();
        Unloaded += (_, _) => StopAnimation();
        IsVisibleChanged += (_, _) => RefreshAnimation();
    }

    public ProgressAppearance Appearance { get => (ProgressAppearance)GetValue(AppearanceProperty); set => SetValue(AppearanceProperty, value); }
    /// <summary>
    /// Animation also needs the system's client-area animation setting to be on; other looks never
    /// animate.
    /// </summary>
    private bool ShouldAnimate => IsLoaded && IsVisible && SystemParameters.ClientAreaAnimation && Appearance is ProgressAppearance.Running or ProgressAppearance.Verifying;

    private static void AppearanceChanged(DependencyObject target, DependencyPropertyChangedEventArgs args) => ((LuminousProgress)target).RefreshAnimation();
    protected override void OnValueChanged(double oldValue, double newValue) { base.OnValueChanged(oldValue, newValue); RefreshAnimation(); InvalidateVisual(); }
    protected override AutomationPeer OnCreateAutomationPeer() => new ProgressBarAutomationPeer(this);

    private void RefreshAnimation()
    {
        // Covers calls that arrive before the constructor has created the timer.
        if (_animation is null) return;
        // The stopwatch is resumed, not reset, so phases continue from where they paused.
        if (ShouldAnimate) { _clock.Start(); _animation.Start(); } else StopAnimation();
    }

    /// <summary>
    /// The final repaint draws a still frame, since the sweep and particles depend on
    /// ShouldAnimate.
    /// </summary>
    private void StopAnimation() { _animation.Stop(); _clock.Stop(); InvalidateVisual(); }

    protected override void OnRender(DrawingContext drawing)
    {
        double width = ActualWidth, height = ActualHeight;
        // Below 8 by 3 px nothing is drawn, not even the frame.
        if (width < 8 || height < 3) return;
        bool compact = height < 10;
        var accent = Appearance switch
        {
            ProgressAppearance.Complete => Color.FromRgb(143, 215, 106),
            ProgressAppearance.Verifying => Color.FromRgb(109, 195, 230),
            ProgressAppearance.Error => Color.FromRgb(229, 121, 94),
            ProgressAppearance.Paused or ProgressAppearance.Waiting => Color.FromRgb(154, 145, 122),
            _ => Color.FromRgb(226, 181, 95)
        };
        // Example: height 16 gives stroke 3 and a track 10 px high; width 200 gives a track 194 px
        // wide starting at x = 3.
        double stroke = compact ? 1 : 3;
        var track = new Rect(stroke, stroke, width - 2 * stroke, Math.Max(1, height - 2 * stroke));
        // A complete bar is always full. The range is treated as at least 1 to avoid dividing by
        // zero.
        double ratio = Appearance == ProgressAppearance.Complete ? 1 : Math.Clamp((Value - Minimum) / Math.Max(1, Maximum - Minimum), 0, 1);
        double elapsed = _clock.Elapsed.TotalSeconds;
        // The pattern binds as IsIndeterminate && (Running or Verifying), so other looks show the
        // ratio-based fill even when indeterminate.
        bool waveform = IsIndeterminate && Appearance is ProgressAppearance.Running or ProgressAppearance.Verifying;
        // When the bar is indeterminate but not animating, time is fixed at 1.4 s, half of the 2.8
        // s cycle, which centres the chunk.
        if (waveform && !_animation.IsEnabled) elapsed = 1.4;
        double chunk = waveform ? track.Width * .25 : track.Width * ratio;
        // The quarter-width chunk slides from fully left of the track (-chunk) to fully right
        // (track.Width) every 2.8 s.
        double chunkStart = waveform ? (track.Width + chunk) * ((elapsed / 2.8) % 1) - chunk : 0;
        // Width is the part of the chunk inside the track. Example: track width 100 and chunk 25.
        // At elapsed 0, chunkStart = -25 and the width is 0. At 1.4 s, chunkStart = 125 × 0.5 − 25
        // = 37.5 and the width is 25.
        var exact = new Rect(track.Left + Math.Max(0, chunkStart), track.Top, Math.Max(0, Math.Min(track.Width, chunkStart + chunk) - Math.Max(0, chunkStart)), track.Height);
        bool glowing = Appearance is ProgressAppearance.Running or ProgressAppearance.Complete or ProgressAppearance.Verifying;
        if (!compact && glowing)
        {
            // A wide, very faint halo in the accent colour, drawn only for the glowing looks at
            // full size.
            drawing.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(14, accent.R, accent.G, accent.B)), 7), new Rect(1, 1, width - 2, height - 2), 4, 4);
        }
        drawing.DrawRoundedRectangle(Brushes.Black, new Pen(new SolidColorBrush(Color.FromArgb(160, accent.R, accent.G, accent.B)), .7), new Rect(.5, .5, width - 1, height - 1), 3, 3);
        drawing.DrawRoundedRectangle(Track, null, track, 1.5, 1.5);
        // Returns before any PushClip, so no Pop is left unbalanced when the fill is empty.
        if (exact.Width < .1) return;
        // Keeps the fill inside the rounded track; the matching Pop follows the sweep.
        drawing.PushClip(new RectangleGeometry(track, 1.5, 1.5));
        var fill = Appearance switch
        {
            ProgressAppearance.Complete => CompleteFill,
            ProgressAppearance.Verifying => VerifyingFill,
            ProgressAppearance.Paused or ProgressAppearance.Waiting => PausedFill,
            ProgressAppearance.Error => ErrorFill,
            _ => RunningFill
        };
        drawing.DrawRoundedRectangle(fill, null, exact, 1.5, 1.5);
        drawing.DrawRectangle(Shine, null, new Rect(exact.X, exact.Y, exact.Width, Math.Max(1, exact.Height / 2)));
        if (ShouldAnimate)
        {
            // A second clip keeps the beam inside the filled part rather than the whole track.
            drawing.PushClip(new RectangleGeometry(exact));
            double beamWidth = compact ? 35 : 75;
            double beamPhase = (elapsed / 3.8) % 1;
            // Over a 3.8 s cycle the beam runs from just left of the fill to its right edge.
            // Example: Left 3, Width 100, beam 75 gives x = −72 at phase 0 and 103 at phase 1.
            double beamX = exact.Left - beamWidth + (exact.Width + beamWidth) * beamPhase;
            drawing.DrawRectangle(Sweep, null, new Rect(beamX, exact.Top, beamWidth, exact.Height));
            drawing.Pop();
        }
        drawing.Pop();
        // Complete, Error, Paused and Waiting stop here, so only Running and Verifying get the
        // head marker.
        if (!glowing || Appearance == ProgressAppearance.Complete) return;
        double headX = Math.Clamp(exact.Right, track.Left, track.Right);
        // A 2 px bright line at the leading edge, narrower when the fill itself is thinner than 2
        // px.
        drawing.DrawRectangle(new SolidColorBrush(Color.FromArgb(230, 255, 245, 213)), null, new Rect(Math.Max(track.Left, headX - 2), track.Top, Math.Min(2, exact.Width), track.Height));
        if (compact || !ShouldAnimate) return;
        for (int index = 0; index < 6; index++)
        {
            // Six particles are offset by a sixth of the 2.8 s cycle. Even ones drift 13 px right
            // and odd ones 13 px left, and index % 3 − 1 moves them up, level or down by up to 6
            // px.
            double phase = (elapsed / 2.8 + index / 6.0) % 1;
            // The sine fades each particle in and out, peaking at 0.7 opacity at mid-cycle.
            double opacity = Math.Sin(phase * Math.PI) * .7;
            var particle = index % 2 == 0 ? Color.FromRgb(255, 241, 181) : Color.FromRgb(189, 228, 255);
            particle.A = (byte)(255 * opacity);
            var center = new Point(
                Math.Clamp(headX + (index % 2 == 0 ? 13 : -13) * phase, 2, width - 2),
                Math.Clamp(height / 2 + ((index % 3) - 1) * 6 * phase, 1, height - 1));
            drawing.DrawEllipse(new SolidColorBrush(particle), null, center, 1 - .4 * phase, 1 - .4 * phase);
        }
    }

    /// <summary>
    /// Four horizontal stops at 0, 0.42, 0.74 and 1. The brush is frozen so the static instance can
    /// be shared by every bar.
    /// </summary>
    private static Brush Gradient(string start, string mid, string warm, string end) => Freeze(new LinearGradientBrush(new GradientStopCollection
    {
        new GradientStop((Color)ConvertFromString(start)!, 0),
        new GradientStop((Color)ConvertFromString(mid)!, .42),
        new GradientStop((Color)ConvertFromString(warm)!, .74),
        new GradientStop((Color)ConvertFromString(end)!, 1)
    }, new Point(0, 0), new Point(1, 0)));
    private static T Freeze<T>(T value) where T : Freezable { value.Freeze(); return value; }
}

/// <summary>The looks that LuminousProgress draws; Running and Verifying move.</summary>
public enum ProgressAppearance
{
    Running,
    Verifying,
    Complete,
    Error,
    Paused,
    Waiting
}
