namespace TelveTor.Core.Model;

/// <summary>
/// A grid of slots, in fractions of the game window's client area so it holds at any
/// resolution. Left and Top are the centre of the first cell; cells count row by row.
/// </summary>
public sealed class ClickGridSpec
{
    public double Left { get; set; }
    public double Top { get; set; }
    public double ColumnStep { get; set; }
    public double RowStep { get; set; }
    public int Columns { get; set; } = 1;
    public int Rows { get; set; } = 1;

    /// <summary>A spoken number picks that one cell instead of the first so many.</summary>
    public bool PickOne { get; set; }

    /// <summary>Every cell centre, row by row.</summary>
    public IEnumerable<(double X, double Y)> Points()
    {
        for (int row = 0; row < Rows; row++)
            for (int col = 0; col < Columns; col++)
                yield return (Left + col * ColumnStep, Top + row * RowStep);
    }
}
