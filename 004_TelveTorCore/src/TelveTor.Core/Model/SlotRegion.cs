using System.Text.Json.Serialization;

namespace TelveTor.Core.Model;

/// <summary>
/// A numbered group of slots on screen: a grid (belt, inventory, loot) or, with
/// <see cref="Wheel"/> set, a radial wheel. Its slots are numbered from <see cref="First"/>.
/// </summary>
public sealed class SlotRegion
{
    public string Name { get; set; } = "";
    public int First { get; set; } = 1;
    public ClickGridSpec Grid { get; set; } = new();
    public WheelSpec? Wheel { get; set; }

    /// <summary>How many slots: the wheel's segments, else the grid's cells. Derived, so a
    /// region found on screen has its slots without anyone counting them.</summary>
    [JsonIgnore]
    public int Count => Wheel?.Segments ?? Grid.Columns * Grid.Rows;

    [JsonIgnore]
    public int Last => First + Count - 1;
}
