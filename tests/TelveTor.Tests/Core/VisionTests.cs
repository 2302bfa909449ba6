using TelveTor.Core.Model;
using TelveTor.Core.Vision;

namespace TelveTor.Tests.Core;

public sealed class VisionTests
{
    private const int W = 640, H = 480, Pitch = 40, GridLeft = 200, BeltTop = 400, InventoryTop = 232;

    /// <summary>A dark screen with the belt (6×1) and the inventory (6×4) drawn as light grid lines,
    /// and a checkered item in the given cells (belt cells 0–5, inventory cells 6–29).</summary>
    private static byte[] Screen(params int[] filled)
    {
        var px = new byte[W * H];
        Array.Fill(px, (byte)30);
        void Grid(int top, int rows, int firstCell)
        {
            for (int i = 0; i <= 6; i++)
                for (int y = top; y <= top + rows * Pitch; y++) { px[y * W + GridLeft + i * Pitch] = 200; px[y * W + GridLeft + i * Pitch + 1] = 200; }
            for (int j = 0; j <= rows; j++)
                for (int x = GridLeft; x <= GridLeft + 6 * Pitch; x++) { px[(top + j * Pitch) * W + x] = 200; px[(top + j * Pitch + 1) * W + x] = 200; }
            foreach (var cell in filled.Where(c => c >= firstCell && c < firstCell + 6 * rows))
            {
                int cx = GridLeft + (cell - firstCell) % 6 * Pitch, cy = top + (cell - firstCell) / 6 * Pitch;
                for (int y = cy + 10; y < cy + 30; y++)
                    for (int x = cx + 10; x < cx + 30; x++) px[y * W + x] = (byte)(((x / 3) + (y / 3)) % 2 == 0 ? 160 : 60);
            }
        }
        Grid(BeltTop, 1, 0);
        Grid(InventoryTop, 4, 6);
        return px;
    }

    [Fact]
    public void The_inventory_is_found_on_a_drawn_screen_and_its_filled_slots_are_numbered()
    {
        var image = new InventoryVision.Luma(Screen(2, 6, 13), W, H);
        var layout = InventoryVision.Find(image);
        Assert.NotNull(layout);
        Assert.Equal(Pitch, layout.Belt.Pitch, 1.0);
        Assert.Equal(GridLeft + Pitch / 2, layout.Belt.X0, 2.0);
        Assert.Equal(BeltTop + Pitch / 2, layout.Belt.Y0, 2.0);
        Assert.Equal(InventoryTop + Pitch / 2, layout.Inventory.Y0, 2.0);
        Assert.Equal((4, 6), (layout.Inventory.Rows, layout.Inventory.Columns));
        Assert.Null(layout.Loot);

        var live = InventoryVision.ToLiveSlots(layout, image, new Dictionary<string, int> { ["belt"] = 1, ["inventory"] = 7 });
        Assert.Equal([3, 7, 14], live.Occupied.Order());
        // Slot 14 is inventory row 1, column 1, in fractions of the window.
        var (x, y) = SlotLayout.Position(live.Regions, 14)!.Value;
        Assert.Equal((GridLeft + 1.5 * Pitch) / W, x, 0.005);
        Assert.Equal((InventoryTop + 1.5 * Pitch) / H, y, 0.005);
        Assert.Equal(24, live.Regions.Single(r => r.Name == "inventory").Count);
    }

    [Fact]
    public void A_screen_without_a_grid_has_no_inventory()
    {
        var noise = new byte[W * H];
        new Random(3).NextBytes(noise);
        Assert.Null(InventoryVision.Find(new InventoryVision.Luma(noise, W, H)));
    }

    [Fact]
    public void Items_taught_once_are_known_again_and_a_stranger_is_not()
    {
        var img = Icons();
        var memory = new ItemMemory();
        memory.Teach(ItemLook.Of(img, 20, 20, 40), "Wood");
        memory.Teach(ItemLook.Of(img, 60, 20, 40), "scrap");

        var seen = memory.Recognize(ItemLook.Of(img, 21, 19, 40));  // the same icon, a pixel off
        Assert.Equal("wood", seen?.Label);
        Assert.Null(memory.Recognize(ItemLook.Of(img, 100, 20, 40)));

        var restored = ItemMemory.FromJson(memory.ToJson());
        Assert.Equal(["wood", "scrap"], restored.Labels);
        Assert.Equal("scrap", restored.Recognize(ItemLook.Of(img, 60, 20, 40))?.Label);
    }

    /// <summary>Three 40 px icons side by side: a cross, a ring and a diagonal bar.</summary>
    private static Bgra Icons()
    {
        const int w = 120, h = 40;
        var px = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int lx = x % 40 - 20, ly = y - 20;
                bool on = (x / 40) switch
                {
                    0 => Math.Abs(lx) < 4 || Math.Abs(ly) < 4,
                    1 => Math.Abs(Math.Sqrt(lx * lx + ly * ly) - 11) < 3,
                    _ => Math.Abs(lx - ly) < 4,
                };
                var i = (y * w + x) * 4;
                px[i] = px[i + 1] = px[i + 2] = (byte)(on ? 220 : 20);
                px[i + 3] = 255;
            }
        return new Bgra(px, w, h, w * 4);
    }
}
