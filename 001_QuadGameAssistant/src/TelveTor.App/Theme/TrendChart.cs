/*
 * Draws a time-windowed line chart of Sample readings from scratch on every render pass. The owner
 * supplies a sample list and the current time through SetData. Each render takes now minus Span as
 * the left edge and chooses a value-axis top, either FixedMax or an auto-scaled value rounded by
 * NiceMax. The local helpers yOf and xOf map values and times to pixels, and the gridlines,
 * thresholds, data, missing markers and hover tooltip all use them. Mouse events only store the
 * pointer and invalidate, so the crosshair is redrawn in the same pass.
 */
namespace TelveTor.App.Theme;

using TelveTor.Core.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// Live-updating line chart drawn with OnRender: value axis
/// left, time axis bottom, a downsampled line + soft area fill that track the
/// live window, warn/danger threshold lines, hover crosshair + value tooltip.
/// "Now" is updated by the owning page on every refresh tick.
/// </summary>
public sealed class TrendChart : FrameworkElement
{
    public TimeSpan Span { get; set; } = TimeSpan.FromMinutes(5);
    public string Unit { get; set; } = "%";
    public string Format { get; set; } = "0";
    /// <summary>Null = auto-scale (with 20% headroom over the visible max).</summary>
    public double? FixedMax { get; set; } = 100;
    /// <summary>
    /// WarnAt also sets a floor for the auto-scaled top, which keeps the warn line in view. The
    /// threshold lines are skipped when their value is above top.
    /// </summary>
    public double? WarnAt { get; set; }
    public double? DangerAt { get; set; }
    public string WarnWord { get; set; } = "HIGH";
    public string DangerWord { get; set; } = "MAX";
    public Color LineColor { get; set; } = Color.FromRgb(0x4D, 0x8D, 0xFF);
    public bool ShowMissing { get; set; }

    /// <summary>
    /// The list is used as given. Entries with a null Value take no part in scaling and are drawn
    /// only as missing markers.
    /// </summary>
    IReadOnlyList<Sample> _samples = [];
    /// <summary>
    /// The right edge of the time axis. It changes only through SetData, so the window does not
    /// advance between calls.
    /// </summary>
    DateTime _now = DateTime.Now;
    Point? _mouse;

    /// <summary>
    /// ClipToBounds trims anything drawn past the element's edges, such as a tooltip flipped to the
    /// left of a narrow plot.
    /// </summary>
    public TrendChart() { ClipToBounds = true; Cursor = System.Windows.Input.Cursors.Cross;
        MouseMove += (_, e) => { _mouse = e.GetPosition(this); InvalidateVisual(); };
        MouseLeave += (_, _) => { _mouse = null; InvalidateVisual(); }; }

    public void SetData(IReadOnlyList<Sample> samples, DateTime now)
    { _samples = samples; _now = now; InvalidateVisual(); }

    private Brush Res(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Below 80×60 nothing is drawn, not even the background.
        if (w < 80 || h < 60) return;
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var text2 = Res("Text2", Brushes.LightGray);
        var grid = Res("Text3", Brushes.Gray);
        var gridPen = new Pen(Res("Stroke", Brushes.DimGray), 1);
        gridPen.Freeze();
        // The transparent fill over the whole area makes empty regions hit-testable, so MouseMove
        // still fires over parts of the plot with no data.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

        // The margins are 48 px on the left for value labels, 10 px on top, 14 px on the right and
        // 26 px at the bottom for time labels. Each plot side is at least 10 px.
        var plot = new Rect(48, 10, Math.Max(10, w - 48 - 14), Math.Max(10, h - 10 - 26));
        var from = _now - Span;
        var vals = _samples.Where(s => s.Value.HasValue && s.Time >= from).Select(s => s.Value!.Value).ToList();
        // Example with FixedMax null, a visible max of 37 and WarnAt 80: max(44.4, max(80, 10)) =
        // 80, and NiceMax(80) = 100.
        double top = FixedMax ?? NiceMax(Math.Max(vals.Count > 0 ? vals.Max() * 1.2 : 0, Math.Max(WarnAt ?? 0, 10)));
        // Clamping the ratio to 0..1.05 lets values above top overshoot by at most 5% of the plot
        // height. Negative values sit on the baseline.
        double yOf(double v) => plot.Bottom - Math.Clamp(v / top, 0, 1.05) * plot.Height;
        double xOf(DateTime t) => plot.Left + (t - from).Ticks / (double)Span.Ticks * plot.Width;
        string F(double v) => v.ToString(Format, CultureInfo.CurrentCulture) + Unit;

        // Gridlines + value labels
        for (int i = 0; i <= 4; i++)
        {
            // Five gridlines sit at quarters of top. When top is below 10 the labels keep one
            // decimal, so a top of 2 gives 0, 0.5, 1, 1.5 and 2.
            double v = top * i / 4, y = yOf(v);
            dc.DrawLine(gridPen, new(plot.Left, y), new(plot.Right, y));
            var lab = Text((top < 10 ? v.ToString("0.#", CultureInfo.CurrentCulture) : v.ToString("0", CultureInfo.CurrentCulture)) + Unit, 11, grid, dpi);
            dc.DrawText(lab, new(plot.Left - 8 - lab.Width, y - lab.Height / 2));
        }
        // Time labels
        string fmt = Span <= TimeSpan.FromMinutes(2) ? "HH:mm:ss" : "HH:mm";
        for (int i = 0; i <= 5; i++)
        {
            // There are six labels at fifths of Span, and the last one, at _now, reads "now". The
            // clamp keeps each label inside the plot, except that the first may reach 10 px into
            // the left margin.
            var t = from + TimeSpan.FromTicks(Span.Ticks * i / 5);
            var lab = Text(i == 5 ? "now" : t.ToString(fmt, CultureInfo.CurrentCulture), 11, grid, dpi);
            double x = Math.Clamp(xOf(t) - lab.Width / 2, plot.Left - 10, plot.Right - lab.Width);
            dc.DrawText(lab, new(x, plot.Bottom + 6));
        }
        // Threshold lines
        void threshold(double? at, string key, string word)
        {
            // A null threshold, or one above top, draws nothing. A FixedMax below DangerAt
            // therefore hides the danger line.
            if (at is not double v || v > top) return;
            var pen = new Pen(Res(key, Brushes.Orange), 1) { DashStyle = new DashStyle([4, 4], 0) };
            pen.Freeze();
            double y = yOf(v);
            dc.DrawLine(pen, new(plot.Left, y), new(plot.Right, y));
            var lab = Text($"{word} {v.ToString(Format, CultureInfo.CurrentCulture)}{Unit}", 10, text2, dpi);
            dc.DrawText(lab, new(plot.Right - lab.Width - 4, y - lab.Height - 1));
        }
        threshold(WarnAt, "StatusWarn", WarnWord);
        threshold(DangerAt, "StatusDanger", DangerWord);

        // Data: pixel bins over the live window → line + soft area
        int n = Math.Max(10, (int)(plot.Width / 2));
        List<(DateTime T, double Val, double Lo, double Hi)> bins = MetricHistory.Downsample(_samples, from, _now, n);
        // Show the min–max envelope only when each bin spans more than 1.5 seconds.
        bool showBand = (Span.TotalSeconds / n) > 1.5;
        if (bins.Count == 0)
        {
            var lab = Text("Collecting readings…", 13, grid, dpi);
            dc.DrawText(lab, new(plot.Left + (plot.Width - lab.Width) / 2, plot.Top + (plot.Height - lab.Height) / 2));
        }
        else
        {
            // The gap limit is the larger of 4 s and three bin widths. With 150 bins over 5
            // minutes that is 6 s. Bins farther apart than this start a new run, so the line
            // breaks across holes instead of bridging them.
            double gap = Math.Max(TimeSpan.FromSeconds(4).Ticks, Span.Ticks / (double)n * 3);
            // Starting with one empty run means runs[^1] always exists when the first bin is
            // added.
            var runs = new List<List<(DateTime T, double Val, double Lo, double Hi)>> { new() };
            for (int i = 0; i < bins.Count; i++)
            {
                if (i > 0 && (bins[i].T - bins[i - 1].T).Ticks > gap) runs.Add(new());
                runs[^1].Add(bins[i]);
            }
            var lineStroke = new Pen(new SolidColorBrush(LineColor), 2) { LineJoin = PenLineJoin.Round };
            lineStroke.Freeze();
            // Vertical gradient: top colour → transparent at chart bottom.
            var areaGrad = new LinearGradientBrush(Color.FromArgb(85, LineColor.R, LineColor.G, LineColor.B), Color.FromArgb(0, LineColor.R, LineColor.G, LineColor.B), 90);
            areaGrad.Freeze();
            var bandBrush = new SolidColorBrush(Color.FromArgb(48, LineColor.R, LineColor.G, LineColor.B));
            bandBrush.Freeze();
            foreach (var run in runs.Where(r => r.Count > 0))
            {
                // Min–max envelope (drawn first, under the line/area). The time
                // window is honoured by the binning; this only ever shows the
                // samples that are actually in view — never more history.
                if (showBand && run.Count > 1)
                {
                    var band = new StreamGeometry();
                    using (var c = band.Open())
                    {
                        // The band polygon goes forward along Hi and back along Lo, and the closed
                        // figure is filled between them.
                        c.BeginFigure(new(xOf(run[0].T), yOf(run[0].Hi)), true, true);
                        foreach (var p in run.Skip(1)) c.LineTo(new(xOf(p.T), yOf(p.Hi)), true, false);
                        for (int i = run.Count - 1; i >= 0; i--) c.LineTo(new(xOf(run[i].T), yOf(run[i].Lo)), true, false);
                    }
                    band.Freeze();
                    dc.DrawGeometry(bandBrush, null, band);
                }
                // Area
                var area = new StreamGeometry();
                using (var c = area.Open())
                {
                    // The area begins and ends on the plot bottom, so the gradient fill closes
                    // down to the baseline under each run.
                    c.BeginFigure(new(xOf(run[0].T), plot.Bottom), true, true);
                    foreach (var p in run) c.LineTo(new(xOf(p.T), yOf(p.Val)), true, false);
                    c.LineTo(new(xOf(run[^1].T), plot.Bottom), true, false);
                }
                area.Freeze();
                dc.DrawGeometry(areaGrad, null, area);
                // Line
                var line = new StreamGeometry();
                using (var c = line.Open())
                {
                    // The figure is unfilled and left open, so only the stroke appears.
                    c.BeginFigure(new(xOf(run[0].T), yOf(run[0].Val)), false, false);
                    foreach (var p in run.Skip(1)) c.LineTo(new(xOf(p.T), yOf(p.Val)), true, true);
                }
                line.Freeze();
                dc.DrawGeometry(null, lineStroke, line);
            }
            // The dot marks the latest bin across all runs.
            var last = bins[^1];
            dc.DrawEllipse(new SolidColorBrush(LineColor), new Pen(Brushes.White, 1.5), new(xOf(last.T), yOf(last.Val)), 4, 4);
        }
        // Missing markers (no reading at all)
        if (ShowMissing)
        {
            var red = Res("StatusDanger", Brushes.Red);
            // Missing markers come from the raw samples, not from the bins. Each null reading
            // inside the window gets a 3×8 tick on the baseline.
            foreach (var s in _samples)
                if (s.Value is null && s.Time >= from) dc.DrawRectangle(red, null, new(xOf(s.Time) - 1.5, plot.Bottom - 8, 3, 8));
        }
        // Hover crosshair + tooltip
        if (_mouse is Point m && plot.Contains(m) && bins.Count > 0)
        {
            // The nearest bin is found by horizontal pixel distance across all runs, ignoring
            // gaps.
            var nearest = bins.MinBy(p => Math.Abs(xOf(p.T) - m.X));
            double nx = xOf(nearest.T), ny = yOf(nearest.Val);
            var crossPen = new Pen(grid, 1) { DashStyle = DashStyles.Dash };
            crossPen.Freeze();
            dc.DrawLine(crossPen, new(nx, plot.Top), new(nx, plot.Bottom));
            dc.DrawEllipse(Brushes.White, new Pen(new SolidColorBrush(LineColor), 2), new(nx, ny), 5, 5);
            // The min–max range is added only when the band is shown and the bin's spread is at
            // least 0.5.
            string valueText = showBand && nearest.Hi - nearest.Lo >= 0.5 ? $"{F(nearest.Val)}  (range {F(nearest.Lo)} – {F(nearest.Hi)})" : F(nearest.Val);
            var when = Text(nearest.T.ToString("HH:mm:ss", CultureInfo.CurrentCulture), 11, text2, dpi);
            var v = Text(valueText, 14, Res("Text1", Brushes.White), dpi, true);
            double tw = Math.Max(when.Width, v.Width) + 20, th = when.Height + v.Height + 14;
            // The tooltip flips to the left of the crosshair when it would cross the plot's right
            // edge. Vertically it sits above the point and is clamped into the plot; the Max guard
            // handles a tooltip taller than the plot.
            double tx = nx + 12 + tw > plot.Right ? nx - 12 - tw : nx + 12, ty = Math.Clamp(ny - th - 10, plot.Top, Math.Max(plot.Top, plot.Bottom - th));
            dc.DrawRoundedRectangle(Res("Bg1", Brushes.Black), new Pen(Res("StrokeHot", Brushes.SteelBlue), 1), new Rect(tx, ty, tw, th), 6, 6);
            dc.DrawText(when, new(tx + 10, ty + 6));
            dc.DrawText(v, new(tx + 10, ty + 8 + when.Height));
        }
    }

    /// <summary>
    /// Bahnschrift comes first in the font list and Segoe UI is the fallback. Measured size depends
    /// on the DPI passed in.
    /// </summary>
    private FormattedText Text(string s, double size, Brush brush, double dpi, bool bold = false) =>
        new(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Bahnschrift, Segoe UI"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            size, brush, dpi);

    /// <summary>
    /// NiceMax rounds v up to 1, 2, 2.5, 5 or 10 times its power of ten, so 44 gives a magnitude of
    /// 10 and a result of 50. Zero or negative input gives 10.
    /// </summary>
    private static double NiceMax(double v)
    {
        if (v <= 0) return 10;
        double mag = Math.Pow(10, Math.Floor(Math.Log10(v)));
        foreach (var step in new[] { 1.0, 2, 2.5, 5, 10 })
        {
            if (step * mag >= v) return step * mag;
        }
        return 10 * mag;
    }
}
