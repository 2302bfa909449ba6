/*
 * Main builds the Velopack context with auto-apply turned off, then creates and runs the WPF App.
 * SlotNumbersWindow is a transparent, click-through overlay that draws numbered badges over a game
 * window's client area. ShowOver stores the game handle, slots, wheel filter and occupied set,
 * shows the window, then lines it up with FollowGame and starts a one-second timer that keeps
 * calling FollowGame. FollowGame converts the client area to screen pixels and moves and redraws
 * only when that rect changes. Draw turns SlotLayout fractions into DIP positions, colouring
 * badges by region or, in wheel mode, by even and odd numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Velopack;

using TelveTor.Core.Model;

namespace TelveTor.App;

public static class Program
{
    /// <summary>
    /// WPF requires the UI thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        // Build the Velopack context before WPF makes Application.Current.
        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}

public sealed class SlotNumbersWindow : Window
{
    private nint _game;
    private IReadOnlyList<SlotRegion> _slots = Array.Empty<SlotRegion>();
    private string? _only;     // one wheel's slots, null = all
    /// <summary>
    /// Slot numbers currently filled; null turns off the dimming.
    /// </summary>
    private IReadOnlySet<int>? _occupied;
    /// <summary>
    /// Last screen-pixel client rect drawn, so unchanged ticks skip the redraw.
    /// </summary>
    private Native.RECT _lastRect;

    private readonly Canvas _canvas = new();
    private readonly DispatcherTimer _follow = new() { Interval = TimeSpan.FromSeconds(1) };

    public SlotNumbersWindow()
    {
        Title = "Quad Game Assistant slot numbers";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        ResizeMode = ResizeMode.NoResize;
        Content = _canvas;
        _follow.Tick += (_, _) => FollowGame();
    }

    public bool IsShowing => IsVisible;

    public void ShowOver(nint gameWindow, IReadOnlyList<SlotRegion> slots,
        string? only = null, IReadOnlySet<int>? occupied = null)
    {
        // With no game or no slots, any earlier display stays as it was.
        if (gameWindow == 0 || slots.Count == 0) return;
        _game = gameWindow;
        _slots = slots;
        _only = only;
        _occupied = occupied;
        _lastRect = default;     // force a redraw of the moved rect below
        // Show comes first because FollowGame needs the window handle, which is 0 until the window
        // is shown.
        if (!IsVisible) Show();
        FollowGame();
        _follow.Start();
    }

    public void HideNumbers()
    {
        // _lastRect is kept here; ShowOver clears it so the next show redraws.
        _follow.Stop();
        if (IsVisible) Hide();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var ex = Native.GetWindowLong(hwnd, Native.GWL_EXSTYLE);
        // Transparent passes all clicks through to the window underneath.
        Native.SetWindowLong(hwnd, Native.GWL_EXSTYLE,
            ex | Native.WS_EX_TRANSPARENT | Native.WS_EX_LAYERED
            | Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE);
    }

    private void FollowGame()
    {
        if (_game == 0 || !Native.GetClientRect(_game, out var client)) return;
        if (client.Right <= 0) return;        // minimized

        Native.POINT origin = default;
        // Converts client point (0,0) to screen coordinates; for example, origin (100,50) with a
        // 1280x720 client gives the rect 100,50,1380,770.
        Native.ClientToScreen(_game, ref origin);
        var rect = new Native.RECT
        {
            Left = origin.X, Top = origin.Y,
            Right = origin.X + client.Right, Bottom = origin.Y + client.Bottom
        };

        // Record struct equality compares all four edges.
        if (rect.Equals(_lastRect)) return;
        _lastRect = rect;

        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Sizes the overlay to the client area in physical pixels and reasserts topmost on each
        // change.
        Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, rect.Left, rect.Top, client.Right, client.Bottom,
            Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW);

        // The rect is physical pixels. The canvas is DIPs.
        var dpi = VisualTreeHelper.GetDpi(this);
        // For example, at 150% scaling 1920 pixels become 1280 DIPs.
        Draw(client.Right / dpi.DpiScaleX, client.Bottom / dpi.DpiScaleY);
    }

    private void Draw(double width, double height)
    {
        _canvas.Children.Clear();
        _canvas.Width = width;
        _canvas.Height = height;

        // Wheel mode applies only when the filter names a region that has a Wheel.
        bool numbered = _only is { } only
            && _slots.Any(r => r.Wheel != null && r.Name.Equals(only, StringComparison.OrdinalIgnoreCase));

        foreach (var (number, region, x, y, size) in SlotLayout.All(_slots, _only))
        {
            double pix = size * width;
            // Wheel badges are a fixed 40; other badges are 34% of the slot size, clamped to 18 to
            // 34, so a size of 0.05 on a width of 1280 gives pix 64 and a badge of 21.76.
            double badge = numbered ? 40 : Math.Clamp(pix * 0.34, 18, 34);

            // Two digits need more room.
            var girth = badge + (number >= 10 ? badge * 0.25 : 0);

            var dot = new System.Windows.Controls.Border
            {
                Width = girth,
                Height = badge,
                CornerRadius = new CornerRadius(badge / 2),
                Background = BadgeBrush(region),
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(1.5),
                // Outside wheel mode, dim the slots that are empty on the board.
                Opacity = _occupied != null && !numbered && !_occupied.Contains(number)
                    ? 0.38 : 0.92,
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = number.ToString(),
                    Foreground = region.Equals("loot", StringComparison.OrdinalIgnoreCase)
                        ? Brushes.Black : Brushes.White,
                    FontFamily = (FontFamily)FindResource("DisplayFont"),
                    FontWeight = FontWeights.Bold,
                    FontSize = badge * 0.58,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            };

            if (numbered)
            {
                // Even is blue, odd is red, so adjacent numbers keep contrast.
                dot.Background = number % 2 == 0
                    ? (Brush)FindResource("PrBlue")
                    : (Brush)FindResource("PrRed");
                // Centres the badge on the slot point.
                Canvas.SetLeft(dot, x * width - dot.Width / 2);
                Canvas.SetTop(dot, y * height - badge / 2);
            }
            else
            {
                // Shifts the badge up and left of the point by 46% of the slot size; with pix 64
                // that is 29.44.
                Canvas.SetLeft(dot, x * width - pix * 0.46);
                Canvas.SetTop(dot, y * height - pix * 0.46);
            }
            _canvas.Children.Add(dot);
        }
    }

    /// <summary>
    /// Matching ignores case; any other region gets the Bg3 resource.
    /// </summary>
    private Brush BadgeBrush(string region) => region.ToLowerInvariant() switch
    {
        "belt" => (Brush)FindResource("PrRed"),
        "inventory" => (Brush)FindResource("PrBlue"),
        "loot" => Brushes.White,
        _ => (Brush)FindResource("Bg3")
    };

    private static class Native
    {
        public const int GWL_EXSTYLE = -20;
        public const int WS_EX_TRANSPARENT = 0x20;
        public const int WS_EX_TOOLWINDOW = 0x80;
        public const int WS_EX_LAYERED = 0x80000;
        public const int WS_EX_NOACTIVATE = 0x08000000;
        public const uint SWP_NOACTIVATE = 0x0010, SWP_SHOWWINDOW = 0x0040;
        public static readonly nint HWND_TOPMOST = new(-1);

        [DllImport("user32.dll")] public static extern int GetWindowLong(nint hwnd, int index);
        [DllImport("user32.dll")] public static extern int SetWindowLong(nint hwnd, int index, int value);
        [DllImport("user32.dll")] public static extern bool GetClientRect(nint hwnd, out RECT rect);
        [DllImport("user32.dll")] public static extern bool ClientToScreen(nint hwnd, ref POINT point);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(nint hwnd, nint after,
            int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// A record struct so FollowGame can compare rects by value.
        /// </summary>
        public record struct RECT(int Left, int Top, int Right, int Bottom);
        public struct POINT { public int X, Y; }
    }
}
