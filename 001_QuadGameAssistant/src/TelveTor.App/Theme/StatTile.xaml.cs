/*
 * Shows one metric as a tile: the latest value, a fill bar, a status word chosen by thresholds,
 * and a sparkline of up to 60 recent samples. Update stores each sample as a fraction of its max
 * and calls Render. Render sizes the bar and plots the history from Track's current width. Hover,
 * keyboard focus and IsSelected all go through Highlight. A mouse-up or Enter/Space raises
 * Clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace TelveTor.App.Theme;

public partial class StatTile : UserControl
{
    /// <summary>
    /// This is both the queue's cap and the number of horizontal slots in the sparkline, so the
    /// sparkline always spans the full width at 60 samples.
    /// </summary>
    const int HistoryLength = 60;
    readonly Queue<double> _history = new();
    /// <summary>
    /// This is the latest sample's fraction of its max, shared by Update and Render.
    /// </summary>
    double _fraction;
    bool _selected;

    public event Action<StatTile>? Clicked;

    public bool IsSelected
    {
        get => _selected;
        set { _selected = value; Highlight(); }
    }

    public bool Compact
    {
        set
        {
            ValueText.FontSize = value ? 24 : 30;
            SparkRow.Height = new GridLength(value ? 18 : 26);
            Card.Padding = value ? new Thickness(10, 8, 10, 8) : new Thickness(12, 10, 12, 10);
        }
    }

    void Highlight()
    {
        // Selection outranks hover, and only a selected tile gets the glow effect. A focused tile
        // still gets the thicker border.
        bool lit = IsMouseOver || IsKeyboardFocused;
        Card.BorderBrush = (Brush)FindResource(
            _selected ? "PrBlueGlow" : lit ? "StrokeHot" : "Stroke");
        Card.BorderThickness = new Thickness(_selected || IsKeyboardFocused ? 2 : 1);
        Card.Effect = _selected ? (Effect)FindResource("BlueGlow") : null;
    }

    public StatTile()
    {
        InitializeComponent();
        // The bar width and spark x positions derive from Track.ActualWidth, so they are rebuilt
        // on resize.
        Track.SizeChanged += (_, _) => Render();
        MouseEnter += (_, _) => Highlight();
        MouseLeave += (_, _) => Highlight();
        GotKeyboardFocus += (_, _) => Highlight();
        LostKeyboardFocus += (_, _) => Highlight();
        MouseLeftButtonUp += (_, _) => Clicked?.Invoke(this);
        KeyDown += (_, e) =>
        {
            if (e.Key is Key.Enter or Key.Space) { Clicked?.Invoke(this); e.Handled = true; }
        };
        ToolTip = "Click to see the history";
    }

    public string Metric { get; set; } = "";

    public double WarnAt { get; set; } = 80;
    public double DangerAt { get; set; } = 95;
    public string WarnWord { get; set; } = "HIGH";
    public string DangerWord { get; set; } = "MAX";

    public string Label { get => LabelText.Text; set => LabelText.Text = value; }
    public string Unit { get => UnitText.Text; set => UnitText.Text = value; }

    /// <summary>Feed one sample; <paramref name="value"/> null marks the tile unknown.
    /// <paramref name="max"/> sets the bar's ceiling for this reading.</summary>
    public void Update(double? value, double max, string? valueText = null, string? detail = null)
    {
        // An unknown reading empties the bar but leaves the history alone, so the sparkline keeps
        // showing older samples.
        if (value is null)
        {
            ValueText.Text = "n/a";
            UnitText.Visibility = Visibility.Collapsed;
            DetailText.Text = detail ?? "";
            _fraction = 0;
            StatusText.Visibility = Visibility.Collapsed;
            Render();
            return;
        }
        double v = value.Value;
        UnitText.Visibility = Visibility.Visible;
        ValueText.Text = valueText ?? v.ToString("0");
        DetailText.Text = detail ?? "";
        // For example, v=45 and max=60 give 0.75. Values above max clamp to 1, and a max of 0 or
        // less gives 0.
        _fraction = max > 0 ? Math.Clamp(v / max, 0, 1) : 0;
        _history.Enqueue(_fraction);
        while (_history.Count > HistoryLength) _history.Dequeue();

        // Thresholds compare the raw value, not the fraction. Danger is tested first, so with the
        // defaults 90 gives HIGH and 95 gives MAX.
        var (key, word) = v >= DangerAt ? ("StatusDanger", DangerWord)
                        : v >= WarnAt ? ("StatusWarn", WarnWord)
                        : ("MeterFill", (string?)null);
        Fill.Background = (Brush)FindResource(key);
        StatusText.Text = word is null ? "" : "▲ " + word;
        StatusText.Visibility = word is null ? Visibility.Collapsed : Visibility.Visible;
        // Screen readers get the label, value, unit and any status word as one name.
        System.Windows.Automation.AutomationProperties.SetName(this,
            $"{Label} {ValueText.Text}{UnitText.Text} {word}");
        Render();
    }

    void Render()
    {
        double w = Track.ActualWidth;
        Fill.Width = w * _fraction;
        // Before layout the spark has no height, so 22 is assumed.
        double sh = Math.Max(1, Spark.ActualHeight > 0 ? Spark.ActualHeight : 22);
        var pts = new PointCollection();
        // Samples are right-aligned with the newest at the right edge. With 10 samples, start is
        // 50 and x runs from w·50/59 to w.
        int start = HistoryLength - _history.Count;
        int i = 0;
        foreach (var f in _history)
        {
            // Y is inverted, so a fraction of 1 plots at the top and 0 at the bottom.
            pts.Add(new Point(w * (start + i) / (HistoryLength - 1), sh - f * sh));
            i++;
        }
        Spark.Points = pts;
    }
}
