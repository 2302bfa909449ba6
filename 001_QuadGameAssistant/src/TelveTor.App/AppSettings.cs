/*
 * Holds the application's options as settable properties, each starting from a built-in default.
 * Nested option groups are created when an instance is constructed, and optional text values start
 * as null.
 */
using System.Text.Json;
using TelveTor.Core.Engine;
using TelveTor.Windows.Speech;
using TelveTor.Windows.Vision;
using TelveTor.Windows.QuadStick;

namespace TelveTor.App;

public sealed class AppSettings {
    public bool AlwaysOnTop { get; set; }
    /// <summary>
    /// Starts at 150, a tenth of the 1500 that MaxSpeechDelayMs starts with.
    /// </summary>
    public int EndSilenceMs { get; set; } = 150;
    /// <summary>
    /// Being nullable, an unset position stays apart from a stored 0, so zero remains a usable
    /// coordinate.
    /// </summary>
    public double? OverlayX { get; set; }
    public double? OverlayY { get; set; }
    public bool StartListening { get; set; } = true;
    public bool ShowOverlay { get; set; } = true;
    public bool OverlayStats { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool Gestures { get; set; }
    /// <summary>
    /// Created when the instance is built, so on a fresh instance reading into this group cannot
    /// hit null unless null is assigned.
    /// </summary>
    public HeadCameraSettings HeadCamera { get; set; } = new();
    public FaceTrackingSettings FaceTracking { get; set; } = new();
    public string SpeechEngine { get; set; } = "hybrid";
    public string WhisperModel { get; set; } = "fast";
    public int MaxSpeechDelayMs { get; set; } = 1500;
    public string? MicrophoneId { get; set; }
    public string? CameraName { get; set; }
    public string? UpdateFeedUrl { get; set; }
    public WhisperSettings Whisper { get; set; } = new();
    /// <summary>
    /// A double that starts at 0.80.
    /// </summary>
    public double FastPathConfidence { get; set; } = 0.80;
    public bool CheckUpdatesOnStart { get; set; } = true;
    public bool SendDiagnostics { get; set; } = true;
    public bool InventorySeenBefore { get; set; }
    public string? PingHost { get; set; }
    public string? CommandWord { get; set; }
    public string? PlayerName { get; set; }
    public string? WelcomedName { get; set; }
    public string? PushToTalkKey { get; set; }
    public string? LastRunVersion { get; set; }      // version of the last build that ran
    public string? UpdateNotes { get; set; }
    public QuadStickLinkSettings QuadStick { get; set; } = new();
    public string? InstallId { get; set; }
    public string? LiveRelayUrl { get; set; }
}
