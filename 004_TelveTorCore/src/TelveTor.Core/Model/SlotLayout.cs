namespace TelveTor.Core.Model;

/// <summary>Where numbered slots are, as fractions of the game window.</summary>
public static class SlotLayout
{
    /// <summary>The centre of grid slot <paramref name="number"/>; null when no grid has it.</summary>
    public static (double X, double Y)? Position(IReadOnlyList<SlotRegion> slots, int number)
    {
        var region = slots.FirstOrDefault(r => r.Wheel is null && number >= r.First && number <= r.Last);
        return region is null ? null : Cell(region.Grid, number - region.First);
    }

    /// <summary>The centre of option <paramref name="option"/> (1-based) of the named region, a wheel
    /// or a grid; null when there is no such region or option.</summary>
    public static (double X, double Y)? Position(IReadOnlyList<SlotRegion> slots, string region, int option)
    {
        var r = slots.FirstOrDefault(s => s.Name.Equals(region, StringComparison.OrdinalIgnoreCase));
        if (r is null || option < 1 || option > r.Count) return null;
        return r.Wheel?.Point(option) ?? Cell(r.Grid, option - 1);
    }

    /// <summary>
    /// Every slot to number on screen: its number, region, centre and size (the slot pitch as a
    /// fraction of the window's width). <paramref name="only"/> names one region, null is all grids.
    /// </summary>
    public static IEnumerable<(int Number, string Region, double X, double Y, double Size)> All(
        IReadOnlyList<SlotRegion> slots, string? only)
    {
        foreach (var r in slots)
        {
            if (only is null ? r.Wheel is not null : !r.Name.Equals(only, StringComparison.OrdinalIgnoreCase)) continue;
            for (int i = 0; i < r.Count; i++)
            {
                if (r.Wheel is { } wheel)
                {
                    var (wx, wy) = wheel.Point(i + 1);
                    yield return (i + 1, r.Name, wx, wy, 2 * Math.PI * wheel.RadiusX / wheel.Segments);
                }
                else
                {
                    var (x, y) = Cell(r.Grid, i);
                    yield return (r.First + i, r.Name, x, y, r.Grid.ColumnStep);
                }
            }
        }
    }

    private static (double X, double Y) Cell(ClickGridSpec g, int index) =>
        (g.Left + index % g.Columns * g.ColumnStep, g.Top + index / g.Columns * g.RowStep);
}
