namespace TelveTor.Core.Vision;

/// <summary>The belt (6×1), the inventory (6×4) and, when a box is open, the loot grid found on screen.</summary>
public sealed record InventoryLayout(SlotGrid Belt, SlotGrid Inventory, SlotGrid? Loot);
