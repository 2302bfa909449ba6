/*
 * Runs a small status overlay that shows the last heard phrase, listening and paused state, system
 * load and held keys, plus a move mode for placing it on screen. Each new phrase restarts a
 * one-shot 3-second timer, and when it fires the text falls back to the paused, listening or
 * not-listening status. Outside move mode the window is click-through; in move mode it takes the
 * mouse so it can be dragged. The drag result is kept in _saved, clamped to the current monitors
 * on every Reposition, and reported through MoveFinished when Done is clicked.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace TelveTor.App;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Null means centred at the top of the work area; a drag sets it and Reset clears it.
    /// </summary>
    private Point? _saved;          // app-DIP coords of top-left, null = default spot
    private bool _paused;

    public OverlayWindow()
    {
        InitializeComponent();

        // One-shot, since the tick stops the timer itself; it replaces a stale phrase with the
        // current status in gray.
        _fade.Tick += (_, _) =>
        {
            _fade.Stop();
            HeardText.Text = _paused ? "⏸ PAUSED" : _listening ? "Listening" : "Not listening";
            HeardText.Foreground = Brushes.Gray;
        };

        // Reposition depends on ActualWidth and ActualHeight, so it must rerun whenever the size
        // changes.
        SizeChanged += (_, _) => Reposition();
    }

    public bool MoveMode { get; private set; }

    public event Action<Point?>? MoveFinished;

    public Point? SavedPosition
    {
        get => _saved;
        set { _saved = value; Reposition(); }
    }

    public void SetMoveMode(bool on)
    {
        MoveMode = on;
        MovePanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        Chrome.BorderBrush = on
            ? (Brush)FindResource("PrBlueGlow")
            : new SolidColorBrush(Color.FromArgb(0x66, 0x3A, 0x5B, 0xA8));
        Chrome.BorderThickness = new Thickness(on ? 2 : 1);
        // Move mode lights the border and strengthens its glow.
        Glow.Opacity = on ? 0.9 : 0.45;
        Glow.BlurRadius = on ? 22 : 14;
        // Click-through is turned off only in move mode so the window can receive the drag.
        SetClickThrough(!on);
    }

    private readonly DispatcherTimer _fade = new() { Interval = TimeSpan.FromSeconds(3) };
    private bool _listening = true;

    public void ShowHeard(string text, bool accepted)
    {
        HeardText.Text = text;
        HeardText.Foreground = new SolidColorBrush(
            accepted ? Color.FromRgb(232, 240, 255) : Color.FromRgb(229, 115, 115));
        // Stop then Start restarts the full 3 seconds, so a new phrase is never cut short by an
        // earlier countdown.
        _fade.Stop();
        _fade.Start();
    }

    public void ShowStats(TelveTor.Windows.Diagnostics.SystemStats? s)
    {
        if (s == null) { StatsText.Visibility = Visibility.Collapsed; return; }
        StatsText.Visibility = Visibility.Visible;
        var gpu = s.GpuPercent is {} g ? $"   GPU {g:0}%" : "";
        // For example, a GPU temperature of 87 gives " 87°C HOT", and with no GPU data CPU 12.4
        // and RAM 50 give "CPU 12%   RAM 50%".
        var temp = s.GpuTempC is {} t ? $" {t:0}°C{(t >= 85 ? " HOT" : "")}" : "";
        StatsText.Text = $"CPU {s.CpuPercent:0}%{gpu}{temp}   RAM {s.RamPercent:0}%";
    }

    public void ShowHeld(IReadOnlyList<string> held)
    {
        HeldText.Text = held.Count == 0 ? "" : "HOLDING: " + string.Join(" + ", held);
    }

    public void ShowPaused(bool paused)
    {
        _paused = paused;
        // A running fade tick would reset the foreground to gray and hide the amber paused colour.
        _fade.Stop();
        HeardText.Text = paused ? "⏸ PAUSED" : _listening ? "Listening" : "Not listening";
        HeardText.Foreground = paused
            ? new SolidColorBrush(Color.FromRgb(255, 176, 32)) : Brushes.Gray;
    }

    public void ShowListening(bool listening)
    {
        _listening = listening;
        MicDot.Fill = new SolidColorBrush(listening
            ? Color.FromRgb(76, 175, 80) : Color.FromRgb(119, 119, 119));
        // While a phrase is showing, the tick later reads _listening; the paused text always takes
        // precedence.
        if (!_fade.IsEnabled && !_paused)
            HeardText.Text = listening ? "Listening" : "Not listening";
    }

    // Interop

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_LAYERED = 0x80000;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    [DllImport("user32.dll")] private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(nint hwnd, int index, int value);

    // Handlers

    private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicks on buttons are left alone so Done and Reset still work.
        if (!MoveMode || e.OriginalSource is System.Windows.Controls.Button) return;
        try
        {
            DragMove();     // Blocks until the mouse goes up.
        }
        catch (InvalidOperationException)
        {
            return;  // The mouse was already released. Ignore.
        }
        // Left and Top after the drag become the saved spot, then Reposition clamps it.
        _saved = new Point(Left, Top);
        Reposition();
    }

    private void Done_Click(object sender, RoutedEventArgs e)
    {
        SetMoveMode(false);
        // Passes null if Reset was used and not followed by a drag.
        MoveFinished?.Invoke(_saved);
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        _saved = null;
        Reposition();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new WindowInteropHelper(this).Handle;
        var ex = GetWindowLong(hwnd, GWL_EXSTYLE);
        // Tool window keeps it off the taskbar, and no-activate means clicking it doesn't take
        // focus from the foreground app.
        SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_LAYERED);
        SetClickThrough(!MoveMode);
        Reposition();
    }

    private void SetClickThrough(bool on)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // The handle is 0 before the source exists; OnSourceInitialized applies the setting later
        // from MoveMode.
        if (hwnd == 0) return;
        var ex = GetWindowLong(hwnd, GWL_EXSTYLE);
        SetWindowLong(hwnd, GWL_EXSTYLE, on ? ex | WS_EX_TRANSPARENT : ex & ~WS_EX_TRANSPARENT);
    }

    private void Reposition()
    {
        double w = ActualWidth;
        double h = ActualHeight;

        if (_saved is { } p)
        {
            // Keep it on whichever monitors exist now. The layout may have changed.
            double vx = SystemParameters.VirtualScreenLeft, vy = SystemParameters.VirtualScreenTop;
            // Math.Max stops the upper bound from dropping below the lower one when the window is
            // wider than the virtual screen, where Clamp would throw; for example, with vx 0,
            // width 1920 and w 400, Left stays in 0 to 1520.
            Left = Math.Clamp(p.X, vx, Math.Max(vx, vx + SystemParameters.VirtualScreenWidth - w));
            Top = Math.Clamp(p.Y, vy, Math.Max(vy, vy + SystemParameters.VirtualScreenHeight - h));
            return;
        }

        var area = SystemParameters.WorkArea;
        // For example, a work area 1920 wide and w 400 give Left 760.
        Left = area.Left + (area.Width - w) / 2;
        Top = area.Top;
    }
}
