using System.Windows;
using System.Windows.Controls;

namespace TelveTor.App;

/// <summary>
/// The splash shown while the app exits so that a downloaded update can be installed: without it
/// the app would simply vanish for the moment the installer needs.
/// </summary>
public sealed class UpdatingWindow : Window
{
    public UpdatingWindow(string version)
    {
        Title = "Quad Game Assistant";
        Width = 420;
        Height = 160;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        Content = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = version.Length > 0 ? $"Installing update v{version}…" : "Installing the update…",
                    FontSize = 20,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                new TextBlock
                {
                    Text = "Quad Game Assistant starts again by itself.",
                    Margin = new Thickness(0, 10, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            },
        };
    }
}
