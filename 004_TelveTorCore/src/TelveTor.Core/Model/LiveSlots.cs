namespace TelveTor.Core.Model;

/// <summary>The slot grids on screen right now, and the numbers of the slots that hold something.</summary>
public sealed record LiveSlots(IReadOnlyList<SlotRegion> Regions, IReadOnlySet<int> Occupied);
