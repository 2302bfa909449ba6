using System.Management;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace TelveTor.Windows.QuadStick;

/// <summary>QuadStick serial port discovery on Windows.</summary>
public sealed record SerialPortInfo(string Port, string Description, string DeviceId)
{
  public bool LooksLikeQuadStick =>
      Description.Contains("QuadStick", StringComparison.OrdinalIgnoreCase) ||
      DeviceId.Contains("QUADSTICK", StringComparison.OrdinalIgnoreCase);
  public override string ToString() =>
      Port + ": " + Description + (LooksLikeQuadStick ? "  <-- QuadStick?" : "");
}

public static partial class QuadStickPorts
{
  /// <summary>Lists COM ports from Windows Plug-and-Play, then adds any port
  /// names only the serial port API knows. Likely QuadStick ports come first.</summary>
  public static IReadOnlyList<SerialPortInfo> List()
  {
    var list = new List<SerialPortInfo>();
    try
    {
      using var searcher = new ManagementObjectSearcher(
          "SELECT Name, DeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
      foreach (ManagementBaseObject mo in searcher.Get())
      {
        var name = mo["Name"]?.ToString() ?? "";
        var match = ComRegex().Match(name);
        if (match.Success)
          list.Add(new SerialPortInfo(match.Groups[1].Value, name, mo["DeviceID"]?.ToString() ?? ""));
      }
    }
    catch
    {
      // Ignore: SerialPort.GetPortNames fallback below.
    }

    foreach (var port in SerialPort.GetPortNames())
    {
      if (list.All(p => !p.Port.Equals(port, StringComparison.OrdinalIgnoreCase)))
        list.Add(new SerialPortInfo(port, port, ""));
    }

    return list.OrderByDescending(p => p.LooksLikeQuadStick).ThenBy(p => p.Port).ToList();
  }

  /// <summary>Everything the machine says about serial ports. For diagnosing the
  /// "no QuadStick found" case - the friendly name differs between VSP and
  /// legacy CDC installs and between manufacturers, so the matching is
  /// only a guess worth checking against what is really here.</summary>
  public static string Describe()
  {
    var found = new List<string>();
    foreach (var p in List()) found.Add($"{p.Port} \"{p.Description}\" [{p.DeviceId}]");
    try
    {
      using var searcher = new ManagementObjectSearcher(
          "SELECT Name, DeviceID, PNPClass FROM Win32_PnPEntity WHERE Name LIKE '%quad%' OR DeviceID LIKE '%QUAD%'");
      foreach (ManagementBaseObject mo in searcher.Get())
        found.Add($"device \"{mo["Name"]}\" class {mo["PNPClass"]} [{mo["DeviceID"]}]");
    }
    catch { }
    return found.Count > 0 ? string.Join("; ", found) : "no serial ports";
  }

  [GeneratedRegex(@"\((COM\d+)\)")]
  private static partial Regex ComRegex();
}
