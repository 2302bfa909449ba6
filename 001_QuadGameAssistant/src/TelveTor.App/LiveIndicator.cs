/*
 * Shows two topmost overlay windows while a live-help session exists: a border frame sized to the
 * shared monitor, and a banner centred at its top with status text and an END button. Update reads
 * the session from LiveHelp. With no session it hides both windows and stops the timer; otherwise
 * it recolours, shows and positions them, and a one-second timer keeps calling Place. Positioning
 * goes through SetWindowPos on the native handles in physical pixels. Extended styles are added
 * once each window's handle exists, so clicks pass through the frame and neither window activates
 * or appears in the task switcher.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelveTor.Windows.Remote;
using WinWindow = System.Windows.Window;

namespace TelveTor.App;

/// <summary>
/// The always-visible warning that the screen is being shared and who may control it: a coloured frame around the sharing
/// area (the whole monitor the game runs on) plus a small banner with the code and an End button. The frame lets the mouse
/// through; neither window takes focus or shows in Alt+Tab.
/// </summary>
internal sealed class LiveIndicator
{
    private static readonly Brush Red = new SolidColorBrush(Color.FromRgb(232, 17, 45));
    private static readonly Brush Amber = new SolidColorBrush(Color.FromRgb(245, 166, 35));

    /// <summary>
    /// Win32 extended window styles and SetWindowPos flags; HWND_TOPMOST keeps each window above
    /// all non-topmost windows.
    /// </summary>
    private const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOOLWINDOW = 0x80;
    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private const uint SWP_NOSIZE = 0x1, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40;
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr h, int index, int value);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int hgt, uint flags);

    private readonly LiveHelp _live;
    private readonly WinWindow _frame;
    private readonly WinWindow _banner;
    private readonly TextBlock _title;
    private readonly TextBlock _hint;
    private readonly Button _end;
    private readonly Border _frameBorder;
    private readonly Border _bannerBorder;
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public LiveIndicator(LiveHelp live)
    {
        _live = live;
        _frameBorder = new Border { BorderThickness = new Thickness(3), BorderBrush = Red };
        _frame = Overlay(_frameBorder);
        // The frame gets WS_EX_TRANSPARENT plus WS_EX_LAYERED so mouse input passes through it to
        // the game. The native handle only exists after SourceInitialized, which is why the styles
        // are applied there.
        _frame.SourceInitialized += (_, _) => AddStyles(_frame, WS_EX_TRANSPARENT | WS_EX_LAYERED);

        _title = new TextBlock { FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
        _hint = new TextBlock { Text = "say \"disconnect\" or", FontSize = 12, Foreground = Brushes.White, Opacity = 0.9, Margin = new Thickness(10, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        _end = new Button
        {
            Content = "END", FontSize = 13, FontWeight = FontWeights.Bold, MinWidth = 64, MinHeight = 26,
            Padding = new Thickness(10, 1, 10, 1),
            Background = Brushes.White, Foreground = Red, BorderBrush = Brushes.White,
            Focusable = false, ToolTip = "Stop sharing your screen now", VerticalAlignment = VerticalAlignment.Center,
        };
        System.Windows.Automation.AutomationProperties.SetName(_end, "End screen sharing");
        // StopAsync clears the session and calls Update on this indicator, which hides both
        // windows.
        _end.Click += async (_, _) => await _live.StopAsync("you pressed END");
        var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        stack.Children.Add(_title);
        stack.Children.Add(_hint);
        stack.Children.Add(_end);
        _bannerBorder = new Border { Background = Red, CornerRadius = new CornerRadius(0, 0, 8, 8), Padding = new Thickness(12, 3, 4, 4), Child = stack };
        _banner = Overlay(_bannerBorder);
        _banner.SizeToContent = SizeToContent.WidthAndHeight;
        // The banner gets no extra styles, only the no-activate and tool-window ones, so its END
        // button still receives clicks.
        _banner.SourceInitialized += (_, _) => AddStyles(_banner, 0);

        // Keep the frame around the right monitor and the banner over it as the player moves windows around.
        _timer.Tick += (_, _) => Place();
    }

    /// <summary>
    /// Shared window setup for the frame and the banner: borderless, transparent background,
    /// topmost, kept out of the taskbar and not activated when shown.
    /// </summary>
    private static WinWindow Overlay(UIElement content) => new()
    {
        WindowStyle = System.Windows.WindowStyle.None,
        AllowsTransparency = true,
        Background = Brushes.Transparent,
        Topmost = true,
        ShowInTaskbar = false,
        ShowActivated = false,
        ResizeMode = System.Windows.ResizeMode.NoResize,
        Focusable = false,
        Content = content,
        Title = "BraleVik screen sharing",
    };

    /// <summary>Show/hide and colour follow the session state: red when connected, amber while connecting/waiting.</summary>
    public void Update()
    {
        var s = _live.Session;
        if (s is null)
        {
            _timer.Stop();
            _frame.Hide();
            _banner.Hide();
            return;
        }
        // Only Connected counts as serious. Pending, Connecting and Reconnecting all show amber, a
        // thinner 2-pixel frame and black banner text.
        var serious = s.State == LiveShareState.Connected;
        var color = serious ? Red : Amber;
        var bannerText = serious ? Brushes.White : Brushes.Black;
        _frameBorder.BorderBrush = color;
        _frameBorder.BorderThickness = new Thickness(serious ? 3 : 2);
        _bannerBorder.Background = color;
        _title.Foreground = _hint.Foreground = bannerText;
        _end.Foreground = color;
        // The code is split after its third character, so "123456" becomes "123 456".
        _title.Text = serious
            ? (s.ControlAllowed ? "● Bluefin Support is watching + controlling" : "● Bluefin Support is watching")
            : $"Screen sharing on · code {s.Code[..3]} {s.Code[3..]} · waiting";
        if (!_frame.IsVisible)
        {
            _frame.Show();
        }
        if (!_banner.IsVisible)
        {
            _banner.Show(); // no activate: the banner must never take focus from the game
        }
        // Positioned now rather than after the first timer tick, so the windows appear on the
        // shared monitor straight away.
        Place();
        _timer.Start();
    }

    private void Place()
    {
        var area = _live.SharedArea();
        SetBounds(_frame, area.X, area.Y, area.Width, area.Height);
        var hwnd = new System.Windows.Interop.WindowInteropHelper(_banner).Handle;
        // Until the banner has been shown its handle is zero, so positioning waits for a later
        // tick.
        if (hwnd != IntPtr.Zero)
        {
            // At the top, centred, in the shared monitor, in physical pixels.
            var w = (int)(_banner.ActualWidth * VisualTreeHelper.GetDpi(_banner).DpiScaleX);
            SetWindowPos(hwnd, HWND_TOPMOST, area.X + (area.Width - w) / 2, area.Y, 0, 0, SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
        }
    }

    /// <summary>Positions the window through its HWND, in physical pixels.</summary>
    private static void SetBounds(WinWindow w, int x, int y, int width, int height)
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
        // Same zero-handle guard as the banner: nothing is moved until the window has a native
        // handle.
        if (hwnd != IntPtr.Zero)
        {
            SetWindowPos(hwnd, HWND_TOPMOST, x, y, width, height, SWP_NOACTIVATE | SWP_SHOWWINDOW);
        }
    }

    /// <summary>
    /// ORs the new bits into the existing extended style instead of replacing it. No-activate and
    /// tool-window are always added, so the window neither takes focus nor lists in Alt+Tab.
    /// </summary>
    private static void AddStyles(WinWindow w, int extra)
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
        var ex = GetWindowLong(hwnd, GWL_EXSTYLE);
        SetWindowLong(hwnd, GWL_EXSTYLE, ex | extra | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
    }

    public void Close()
    {
        // The timer is stopped first, so no further tick repositions the windows while they close.
        _timer.Stop();
        _frame.Close();
        _banner.Close();
    }
}
