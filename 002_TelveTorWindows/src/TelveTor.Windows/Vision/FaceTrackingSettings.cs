namespace TelveTor.Windows.Vision;

/// <summary>Where the face-tracking companion runs and talks (saved with the app settings).
/// The companion sends to <see cref="Port"/>; it takes commands on <c>Port + 1</c>.</summary>
public sealed class FaceTrackingSettings
{
    /// <summary>Loopback UDP port the app receives poses on. The default and the one above it
    /// are outside the well-known services and below Windows' ephemeral range.</summary>
    public int Port { get; set; } = 41970;

    /// <summary>Camera index the companion opens: a <see cref="CameraInfo.Index"/>.</summary>
    public int Camera { get; set; }

    /// <summary>The companion script (vision_server.py); null finds it, or the packaged build,
    /// beside the app.</summary>
    public string? ScriptPath { get; set; }

    /// <summary>Interpreter for the script; null takes the .venv beside the script.</summary>
    public string? PythonPath { get; set; }
}
