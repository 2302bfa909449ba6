namespace TelveTor.Core.Vision;

/// <summary>
/// A grid of slots found in a frame, in pixels: (X0, Y0) is the centre of the first cell, cells
/// are <see cref="Pitch"/> apart and count row by row. <see cref="Strength"/> is how far its grid
/// lines stand out from the background.
/// </summary>
public sealed record SlotGrid(double X0, double Y0, double Pitch, int Columns, int Rows, double Strength)
{
    public int Count => Columns * Rows;

    public (double X, double Y) Center(int i) => (X0 + i % Columns * Pitch, Y0 + i / Columns * Pitch);
}
