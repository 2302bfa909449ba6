namespace TelveTor.Core.Model;

/// <summary>
/// A radial wheel of options, in fractions of the game window: option 1 sits at
/// <see cref="StartDegrees"/> (clockwise from the top) and the others follow clockwise.
/// The two radii differ so that the wheel stays round on a window that is not square.
/// </summary>
public sealed class WheelSpec
{
    public double CenterX { get; set; } = 0.5;
    public double CenterY { get; set; } = 0.5;
    public double RadiusX { get; set; } = 0.1;
    public double RadiusY { get; set; } = 0.18;
    public int Segments { get; set; } = 8;
    public double StartDegrees { get; set; }

    /// <summary>The centre of option <paramref name="option"/> (1-based).</summary>
    public (double X, double Y) Point(int option)
    {
        double angle = (StartDegrees + (option - 1) * 360.0 / Segments) * Math.PI / 180;
        return (CenterX + RadiusX * Math.Sin(angle), CenterY - RadiusY * Math.Cos(angle));
    }
}
