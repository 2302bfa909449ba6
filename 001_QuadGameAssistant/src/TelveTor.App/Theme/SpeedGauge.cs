/*
 * Draws a speed dial with a dark track, an accent-coloured arc and a red needle, all placed along
 * one 270° sweep. Needle and tick positions both come from SpeedMath.GaugeFraction with a ceiling
 * of 1000, so the needle lines up with the labels. Value is a dependency property that triggers a
 * redraw. AnimateTo moves it smoothly, so each animation frame calls OnRender again, and OnRender
 * repaints everything from the current size.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TelveTor.Core.Diagnostics;

namespace TelveTor.App.Theme;

/// <summary>A dial for measured speed: ticks at each anchor, a glowing
/// red needle, and an accent arc up to the 1G mark.</summary>
public sealed class SpeedGauge : FrameworkElement
{
    // Tick positions along the dial, in Mbps.
    static readonly double[] Ticks = [0, 5, 10, 25, 50, 100, 250, 500, 1000];
    const double StartAngle = 135;   // measures clockwise from 3 o'clock
    /// <summary>
    /// On screen the y axis points down, so angles run clockwise. The sweep runs from 135° to 405°
    /// (45°), which leaves a 90° gap centred on 6 o'clock.
    /// </summary>
    const double Sweep = 270;

    /// <summary>
    /// AffectsRender makes every change to Value, including each animation frame, schedule a new
    /// OnRender.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(SpeedGauge),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>
    /// These are plain properties, so setting them does not redraw by itself. The next render picks
    /// them up.
    /// </summary>
    public string Phase { get; set; } = "READY";
    public string Unit { get; set; } = "Mbps";
    public Color Accent { get; set; } = Color.FromRgb(0x4D, 0x8D, 0xFF);
    public string? CenterOverride { get; set; }

    /// <summary>Ease the needle to a new reading instead of snapping — pass the
    /// live sample and the gauge glides to it.</summary>
    public void AnimateTo(double mbps, string phase)
    {
        // Negative readings are clamped to 0. Only a target is given, so the animation starts from
        // the value currently shown.
        Phase = phase;
        BeginAnimation(ValueProperty, new DoubleAnimation(
            Math.Max(0, mbps), TimeSpan.FromMilliseconds(220))
        { EasingFunction = new System.Windows.Media.Animation.QuadraticEase() });
        // Forces a redraw so a new Phase appears even when the value does not change.
        InvalidateVisual();
    }

    static Point OnArc(Point c, double r, double fraction)
    {
        // For example, fraction 0 gives 135° (lower left), 0.5 gives 270° (straight up) and 1
        // gives 405° (lower right).
        var a = (StartAngle + Sweep * fraction) * Math.PI / 180;
        return new Point(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));
    }

    static Geometry Arc(Point c, double r, double from, double to)
    {
        // Spans that are tiny or reversed produce nothing to draw.
        if (to - from < 0.0005) return Geometry.Empty;
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(OnArc(c, r, from), false, false);
            // ArcTo needs the large-arc flag to choose between two possible arcs. The full track
            // (270°) sets it, while f = 0.5 (135°) does not.
            ctx.ArcTo(OnArc(c, r, to), new Size(r, r), 0, (to - from) * Sweep > 180,
                      SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        }
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Sizes are in device-independent units, and dpi keeps glyphs sharp. Segoe UI is the fallback
    /// if Bahnschrift is missing.
    /// </summary>
    FormattedText Text(string s, double size, Brush b, bool bold, double dpi) =>
        new(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Bahnschrift, Segoe UI"), FontStyles.Normal,
                bold ? FontWeights.Bold : FontWeights.SemiBold, FontStretches.Normal),
            size, b, dpi);

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Below 100 units in either dimension nothing is drawn.
        if (w < 100 || h < 100) return;
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // For example, w=400 and h=300 give min(400, 345)/2 − 26 = 146.5. The pivot then sits at y
        // = 168.5.
        double r = Math.Min(w, h * 1.15) / 2 - 26;
        var pivot = new Point(w / 2, r + 22);          // arc opening at the bottom
        // The track is 13% of the radius but never thinner than 12, so r=146.5 gives about 19.
        double track = Math.Max(12, r * 0.13);
        double f = SpeedMath.GaugeFraction(Value, 1000);

        var hi     = TryFindResource("Text1") as Brush ?? Brushes.White;
        var mute   = TryFindResource("Text3") as Brush ?? Brushes.Gray;

        // The dark track.
        var bg = new Pen(new SolidColorBrush(Color.FromRgb(0x1A, 0x2A, 0x52)), track)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        dc.DrawGeometry(null, bg, Arc(pivot, r, 0, 1));

        // Readings below 0.2% of the sweep draw no accent arc, only the dark track.
        if (f > 0.002)
        {
            var glow = new Pen(new SolidColorBrush(Color.FromArgb(0x55, Accent.R, Accent.G, Accent.B)),
                track * 2.1)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            // The wide translucent glow is drawn first so the solid gradient stroke sits on top of
            // it.
            dc.PushOpacity(0.5);
            dc.DrawGeometry(null, glow, Arc(pivot, r, 0, f));
            dc.Pop();

            var grad = new LinearGradientBrush(Color.FromRgb(0xFF, 0xFF, 0xFF), Accent,
                                               new Point(0, 0.5), new Point(1, 0.5));
            dc.DrawGeometry(null, new Pen(grad, track)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, Arc(pivot, r, 0, f));
        }

        // Ticks with labels just inside the arc, 1G included.
        foreach (var t in Ticks)
        {
            double tf = SpeedMath.GaugeFraction(t, 1000);
            // Each tick runs from 6 to 14 units inside the track's inner edge, and its label is
            // centred 30 units in.
            var to = OnArc(pivot, r - track / 2 - 6, tf);
            var ti = OnArc(pivot, r - track / 2 - 14, tf);
            dc.DrawLine(new Pen(mute, 2), to, ti);
            var lb = Text(t >= 1000 ? "1G" : t.ToString("0"), 12, mute, false, dpi);
            var lp = OnArc(pivot, r - track / 2 - 30, tf);
            dc.DrawText(lb, new Point(lp.X - lb.Width / 2, lp.Y - lb.Height / 2));
        }

        // The needle.
        var tip = OnArc(pivot, r - track / 2 - 4, f);
        var red = new Pen(new SolidColorBrush(Color.FromRgb(0xE8, 0x11, 0x2D)), 4)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Triangle };
        // A wider faint line goes down first as a halo. The solid needle follows, and then the hub
        // disc covers the pivot end.
        dc.PushOpacity(0.35);
        dc.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(0xFF, 0x3B, 0x57)), 10)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, pivot, tip);
        dc.Pop();
        dc.DrawLine(red, pivot, tip);
        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(0x0E, 0x15, 0x28)),
                       new Pen(Brushes.White, 3), pivot, 11, 11);

        // CenterOverride replaces the number and also blanks the unit. Readings of 100 or more
        // show no decimal, so 245.7 becomes "246" and 42.36 becomes "42.4".
        var head = Text(CenterOverride ?? (Value >= 100 ? Value.ToString("0") : Value.ToString("0.0")),
            r * 0.36, hi, true, dpi);
        var unit = Text(CenterOverride is null ? Unit : "", r * 0.12, mute, false, dpi);
        // The readout sits below the pivot, in the open gap at the bottom of the dial.
        double top = pivot.Y + r * 0.22;
        dc.DrawText(head, new Point(pivot.X - head.Width / 2, top));
        dc.DrawText(unit, new Point(pivot.X - unit.Width / 2, top + head.Height - 4));

        var ph = Text(Phase, 14, new SolidColorBrush(Accent), true, dpi);
        dc.DrawText(ph, new Point(pivot.X - ph.Width / 2, pivot.Y - r * 0.42));
    }
}
