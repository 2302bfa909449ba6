namespace TelveTor.Windows.Vision;

/// <summary>One pose from the face-tracking companion. Angles are in degrees (left and up
/// negative unless the camera is inverted); <see cref="Blend"/> holds the blendshape
/// activations (0..1), filled only when a face is seen; <see cref="TimeMs"/> is the
/// companion's monotonic clock, which gesture hold and blink timing run on.</summary>
public sealed record FaceFrame(bool Face, double Yaw, double Pitch, double Roll, double Fps,
    IReadOnlyDictionary<string, double> Blend, long TimeMs);
