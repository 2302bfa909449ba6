using System.Windows.Forms;

namespace TelveTor.App;

/// <summary>
/// The app's icon in the notification area. Closing the main window only hides it, so this is
/// where the window comes back from and where the app is quit.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private bool _toldStillRunning;

    public TrayIcon(App app, AssistantController controller)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open Quad Game Assistant", null, (_, _) => app.ShowMain());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => app.Quit());
        _icon = new NotifyIcon
        {
            // No icon file ships with the app yet: the system's application icon stands in.
            Icon = System.Drawing.SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => app.ShowMain();
        SetListening(controller.Listening);
    }

    public void SetListening(bool listening) =>
        _icon.Text = "Quad Game Assistant: " + (listening ? "listening" : "not listening");

    /// <summary>Says once, when the window is first closed, that the app goes on in the tray.</summary>
    public void NotifyStillRunning()
    {
        if (_toldStillRunning) return;
        _toldStillRunning = true;
        _icon.ShowBalloonTip(4000, "Quad Game Assistant is still running",
            "It keeps listening here. Open it or quit it from this icon.", ToolTipIcon.Info);
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
