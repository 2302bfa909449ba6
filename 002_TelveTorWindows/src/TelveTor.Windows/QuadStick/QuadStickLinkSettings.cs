namespace TelveTor.Windows.QuadStick;

/// <summary>Connection settings for the QuadStick link.</summary>
public sealed class QuadStickLinkSettings
{
  public string? PortName { get; set; }
  public int BaudRate { get; set; } = 115200;
  public string NewLine { get; set; } = "\r\n";
  public int ReconnectIntervalMs { get; set; } = 2000;
}
