using TelveTor.Core.Model;

namespace TelveTor.Core.Vision;

/// <summary>
/// Finds the slot grids (belt, inventory, loot) in a greyscale screenshot of the game window,
/// read-only, and tells which slots hold something.
///
/// Grids are found by scoring grid-line evidence (edge strength along each line and the dark seams
/// between cells) rather than by matching reference pixels, so the same search works at any
/// resolution.
/// </summary>
public static class InventoryVision
{
    /// <summary>Detail above this means there is something in the slot.</summary>
    public const double OccupiedDetail = 2.0;

    /// <summary>What the finder tried, for the log. One line per fit.</summary>
    public static Action<string>? Trace { get; set; }

    /// <summary>Grid-line evidence for a grid of lines at <paramref name="pitch"/>.</summary>
    private static double GridScore(Edges e, double bx, double by, double pitch, int cols, int rows)
    {
        // The score is per pixel of grid line. For a 6×1 grid at pitch 60 it is 7 vertical lines
        // of 60 px plus 2 horizontal lines of 360 px, so it divides by 1140.
        double w = cols * pitch, h = rows * pitch;
        double score = 0, inner = 0;
        double dip = pitch * 0.18;
        // Each segment is summed over its whole length and the total is divided by the summed
        // length of all lines, so the score is per pixel of grid line.
        for (int i = 0; i <= cols; i++)
        {
            score += e.V(bx + i * pitch, by, by + h);
            // Interior lines also count as dark seams between the cells on either side.
            if (i > 0 && i < cols) inner += e.VDip(bx + i * pitch, by, by + h, dip);
        }
        for (int j = 0; j <= rows; j++)
        {
            score += e.Hz(by + j * pitch, bx, bx + w);
            if (j > 0 && j < rows) inner += e.HDip(by + j * pitch, bx, bx + w, dip);
        }
        // Dark seams count double against edge strength. Only interior lines add seams, so a 6×1
        // grid gets seams from its 5 inner verticals alone.
        return (score + 2 * inner) / ((cols + 1) * h + (rows + 1) * w);
    }

    /// <summary>
    /// The best-scoring offset of a cols×rows grid within the given range, searched at
    /// <paramref name="step"/> and then refined pixel by pixel around the winner.
    /// </summary>
    private static (double Bx, double By, double Score) BestPlacement(
        Edges e, double pitch, int cols, int rows, double xMin, double xMax, double yMin, double yMax,
        int step, double? centreX = null)
    {
        double Score(double x, double y)
        {
            // Favour grids centred near centreX; the penalty reaches 35% one pitch away.
            double s = GridScore(e, x, y, pitch, cols, rows);
            // The factor is 1 when centred, 0.825 half a pitch off, and 0.65 from one pitch off
            // onward. Scores are never negative, so the factor never flips a sign.
            if (centreX is { } cx) s *= 1 - 0.35 * Math.Min(1, Math.Abs(x + cols * pitch / 2 - cx) / pitch);
            return s;
        }
        // The -1 start means any searched position wins, because scores are at least 0. When the x
        // or y range is empty, the result keeps Score -1 and callers treat that as no fit.
        double best = -1, bx = 0, by = 0;

        for (double y = yMin; y <= yMax; y += step)
            for (double x = xMin; x <= xMax; x += step)
            {
                double s = Score(x, y);
                if (s > best) { best = s; bx = x; by = y; }
            }
        // The coarse steps skip pixels, so take a 1 px pass over the winner's neighbourhood
        // before calling it a fit.
        if (step > 1 && best > -1)   // with nothing searched there is no winner to refine
            for (double y = by - step; y <= by + step; y++)
                for (double x = bx - step; x <= bx + step; x++)
                {
                    double s = Score(x, y);
                    if (s > best) { best = s; bx = x; by = y; }
                }
        return (bx, by, best);
    }

    /// <summary>Belt and inventory fitted together over a range of pitches.</summary>
    private static BeltFit SearchBeltAndInventory(Edges e, int w, int h, double pMin, double pMax)
    {
        // Total -1 and Pitch 0 mean no fit. Find then rejects it, because 0 never reaches a
        // background of 1 or more.
        var best = new BeltFit(-1, 0, 0, 0, 0, 0, 0);
        // Two nested fits: the belt (6×1, near the horizontal centre, lower part of the screen)
        // decides the offset; the inventory (6×4) is then searched directly above it in the same
        // column. The sum of both scores picks the pitch.
        void tryPitch(double p, double xMin, double xMax, double yMin, double yMax, int step)
        {
            var b = BestPlacement(e, p, 6, 1, xMin, xMax, yMin, yMax, step, centreX: w / 2.0);
            // This also rejects an empty search range, which returns -1.
            if (b.Score <= 0) return;
            // X is pinned to the belt's column. The top of the 4-row inventory lies 3.97 to 4.6
            // pitches above the belt top, so its bottom edge sits between flush with the belt and
            // 0.6 pitch above it.
            var a = BestPlacement(e, p, 6, 4, b.Bx, b.Bx, b.By - 4.6 * p, b.By - 3.97 * p, 1);
            // The inventory counts double because its four rows make a steadier signal than the
            // one-row belt.
            double total = b.Score + 2 * a.Score;
            if (total > best.Total) best = new BeltFit(total, p, b.Bx, a.By, b.By, b.Score, a.Score);
        }
        // Pitch steps are 0.15% of the height, and never less than 1 px. At 1080 lines that is
        // 1.62 px over 48.6 to 118.8 px.
        for (double p = pMin; p <= pMax; p += Math.Max(1, h * 0.0015))
            tryPitch(p,
                w / 2.0 - 3.5 * p, w / 2.0 - 2.5 * p,
                h * 0.55, h - 1.05 * p,
                Math.Max(2, (int)(p / 12)));
        if (best.Total <= 0) return best;
        // The coarse pitch steps leave slack, so re-fit at 0.25 px pitch steps and 1 px offsets
        // around the winner.
        double ref0 = best.Pitch, bx = best.Ibx, by = best.BeltBy;
        // There are 13 pitches, ±1.5 px around the coarse winner. tryPitch only replaces a better
        // total, so the coarse fit survives if none beats it.
        for (double p = ref0 - 1.5; p <= ref0 + 1.5; p += 0.25)
            tryPitch(p, bx - 4, bx + 4, by - 4, by + 4, 1);
        return best;
    }

    /// <summary>
    /// Pitch, offsets and scores of the winning grid. Named rather than a 7-tuple because the
    /// search reads the fields back by name.
    /// </summary>
    private readonly record struct BeltFit(double Total, double Pitch, double Ibx, double Iby,
        double BeltBy, double Belt, double Inv);

    /// <summary>
    /// Belt (6×1) and inventory (6×4) at a shared pitch, and the loot grid to the right of the
    /// inventory if one is found; null when no grid stands out from the background.
    /// </summary>
    public static InventoryLayout? Find(Luma image, double? hintPitch = null)
    {
        var e = new Edges(image);
        int w = image.Width, h = image.Height;
        double bg = GridBackground(e, w, h);

        // A hinted pitch is preferred unless the free search scores clearly better.
        var fit = SearchBeltAndInventory(e, w, h, h * 0.045, h * 0.11);
        // A hint outside 3–13% of the height is ignored. Inside that range it is searched at ±3%.
        if (hintPitch is { } hp && hp >= h * 0.03 && hp <= h * 0.13)
        {
            var hinted = SearchBeltAndInventory(e, w, h, hp * 0.97, hp * 1.03);
            // The hinted fit must clear the same background thresholds as the final check. It
            // loses only when the free search is at least 20% higher.
            if (hinted.Total > 0 && hinted.Inv >= bg * 1.6 && hinted.Belt >= bg * 1.4
                && fit.Total < hinted.Total * 1.2)
                fit = hinted;
        }
        var (_, pitch, ibx, iby, beltBy, belt, inv) = fit;
        if (inv < bg * 1.6 || belt < bg * 1.4) return null;

        // The fitted belt may be one row too high. Move the fit down a row while the row below
        // still scores as a grid and the inventory above it holds up.
        for (int down = 0; down < 2; down++)
        {
            // The candidate belt top is 0.9 to 1.6 pitches lower, capped so the row stays on
            // screen. An empty range ends the loop.
            double yLo = beltBy + pitch * 0.9, yHi = Math.Min(beltBy + pitch * 1.6, h - pitch * 0.9);
            if (yHi < yLo) break;
            var under = BestPlacement(e, pitch, 6, 1, ibx, ibx, yLo, yHi, 1);
            // One row lower puts the inventory top about 3 pitches above the old belt top, instead
            // of the 4 used in the first fit.
            var invUnder = BestPlacement(e, pitch, 6, 4, ibx, ibx,
                beltBy - 3.15 * pitch, beltBy - 2.85 * pitch, 1);
            Trace?.Invoke($"row below belt at {under.By:0}: {under.Score / bg:0.0} (belt {belt / bg:0.0}); " +
                          $"inventory a row lower {invUnder.Score / bg:0.0} (was {inv / bg:0.0})");
            // The lower row must beat the background by 1.4× and keep 60% of the current belt
            // score. The inventory may lose at most 10%.
            if (under.Score < Math.Max(bg * 1.4, belt * 0.6) || invUnder.Score < inv * 0.9) break;
            iby = invUnder.By;
            inv = invUnder.Score;
            beltBy = under.By;
            belt = under.Score;
        }
        // A belt with no matching inventory above it is more likely a stray pattern than the real
        // layout.
        if (inv < belt * 0.6)
        {
            Trace?.Invoke($"inventory grid too faint ({inv / bg:0.0} vs belt {belt / bg:0.0})");
            return null;
        }

        // SlotGrid origins are the centres of the first slot, not grid corners. Scores are stored
        // as multiples of the background.
        var invGrid = new SlotGrid(ibx + pitch / 2, iby + pitch / 2, pitch, 6, 4, inv / bg);
        var beltGrid = new SlotGrid(ibx + pitch / 2, beltBy + pitch / 2, pitch, 6, 1, belt / bg);

        // Loot grid to the right of the inventory at about the same pitch, searched from near the
        // top of the screen down to the belt row.
        SlotGrid? loot = null;
        double lp = 0, lbx = 0;
        double RowScore(double y) => GridScore(e, lbx, y, lp, 6, 1);
        double lbyFirst = 0, lbest = -1;
        // The loot pitch is 0.9 to 1.03 times the inventory pitch, in 0.5 px steps.
        for (double p = pitch * 0.9; p <= pitch * 1.03; p += 0.5)
        {
            // The search starts 0.3 pitch past the inventory's right edge. It is capped so six
            // columns fit with 2 px spare. If the cap falls below the start, the range is empty
            // and that pitch scores -1.
            var t = BestPlacement(e, p, 6, 1, ibx + 6.3 * pitch, Math.Min(w - 6 * p - 2, ibx + 12 * pitch),
                h * 0.05, beltBy + pitch, Math.Max(2, (int)(p / 12)));
            if (t.Score > lbest) { lbest = t.Score; lp = p; lbx = t.Bx; lbyFirst = t.By; }
        }
        if (lbest > bg * 1.5)
        {
            // Grow the grid up and down from the best row while rows still score as a grid.
            double lThr = Math.Max(bg * 1.35, lbest * 0.45);
            double ys = lbyFirst;
            while (ys - lp > 0 && RowScore(ys - lp) > lThr) ys -= lp;
            int rows = 1;
            while (ys + (rows + 1) * lp < h && rows < 12 && RowScore(ys + rows * lp) > lThr) rows++;
            double s = GridScore(e, lbx, ys, lp, 6, rows);
            // The whole loot grid must score at least half the inventory's score.
            if (s >= inv * 0.5) loot = new SlotGrid(lbx + lp / 2, ys + lp / 2, lp, 6, rows, s / bg);
        }
        return new InventoryLayout(beltGrid, invGrid, loot);
    }

    /// <summary>
    /// <see cref="Find"/> for any frame size: frames taller than 1300 lines are searched at half
    /// scale and the grids converted back.
    /// </summary>
    public static InventoryLayout? FindAnySize(Luma image, double? hintPitch = null)
    {
        if (image.Height <= 1300) return Find(image, hintPitch);
        var half = Downscale(image, 2);
        // The hint is halved to match the half-scale frame.
        var low = Find(half, hintPitch is { } p ? p / 2 : null);
        return low is null ? null : new InventoryLayout(
            Up(low.Belt), Up(low.Inventory), low.Loot is { } lt ? Up(lt) : null);

        // Half-scale pixel x covers full-scale pixels 2x and 2x+1, so its centre is 2x + 0.5.
        static SlotGrid Up(SlotGrid grid) => grid with { X0 = grid.X0 * 2 + 0.5, Y0 = grid.Y0 * 2 + 0.5, Pitch = grid.Pitch * 2 };
    }

    /// <summary>Average the image down by an integer factor.</summary>
    public static Luma Downscale(Luma l, int factor)
    {
        // Integer division drops any leftover rows and columns. At factor 2, a 2561 px width gives
        // 1280.
        int w = l.Width / factor, h = l.Height / factor;
        var px = new byte[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int s = 0;
                for (int dy = 0; dy < factor; dy++)
                    for (int dx = 0; dx < factor; dx++)
                        s += l[x * factor + dx, y * factor + dy];
                // The average truncates toward zero.
                px[y * w + x] = (byte)(s / (factor * factor));
            }
        return new Luma(px, w, h);
    }

    /// <summary>
    /// Slot regions of a layout as screen fractions, and the occupied slots, numbered from each
    /// region's entry in <paramref name="first"/>. Regions without an entry are left out.
    /// </summary>
    public static LiveSlots ToLiveSlots(InventoryLayout layout, Luma image,
        IReadOnlyDictionary<string, int> first)
    {
        var regions = new List<SlotRegion>();
        var occupied = new HashSet<int>();
        void Add(string name, SlotGrid? g)
        {
            // Regions with no numbering entry are skipped entirely, occupancy included.
            if (g is null || !first.TryGetValue(name, out var n)) return;
            regions.Add(new SlotRegion
            {
                Name = name,
                First = n,
                Grid = new ClickGridSpec
                {
                    Left = g.X0 / image.Width,
                    Top = g.Y0 / image.Height,
                    ColumnStep = g.Pitch / image.Width,
                    RowStep = g.Pitch / image.Height,
                    Columns = g.Columns,
                    Rows = g.Rows
                }
            });
            var occ = Occupied(image, g);
            for (int i = 0; i < occ.Length; i++)
                if (occ[i]) occupied.Add(n + i);
        }
        Add("belt", layout.Belt);
        Add("inventory", layout.Inventory);
        Add("loot", layout.Loot);
        return new LiveSlots(regions, occupied);
    }

    private static double GridBackground(Edges e, int w, int h)
    {
        // Median score of 200 belt-shaped grids at random places and pitches (fixed seed): what
        // the screen scores where there is no grid.
        var rnd = new Random(1);
        var scores = new List<double>();
        double p0 = h * 0.08;
        for (int i = 0; i < 200; i++)
            scores.Add(GridScore(e, rnd.NextDouble() * (w - 7 * p0), rnd.NextDouble() * (h - 2 * p0),
                p0 * (0.6 + rnd.NextDouble() * 0.8), 6, 1));
        scores.Sort();
        // A floor of 1 keeps the ratios in Find finite, and keeps its thresholds above zero on a
        // flat frame.
        return Math.Max(1, scores[scores.Count / 2]);
    }

    /// <summary>
    /// Which slots of a grid hold something: the detail in the middle of each slot is above
    /// <see cref="OccupiedDetail"/>. Large grids are read on a downscaled copy.
    /// </summary>
    public static bool[] Occupied(Luma image, SlotGrid grid)
    {
        // Scale so each slot is about 62 px wide.
        int k = Math.Max(1, (int)Math.Round(grid.Pitch / 62));
        // At pitch 150, k is 2 and slots are read at 75 px. Pitches under about 93 px keep k at 1.
        if (k > 1)
        {
            image = Downscale(image, k);
            grid = grid with { X0 = grid.X0 / k, Y0 = grid.Y0 / k, Pitch = grid.Pitch / k };
        }
        var occ = new bool[grid.Count];
        // The window covers the middle 64% of the slot, keeping slot borders out of the measure.
        double half = grid.Pitch * 0.32;
        for (int i = 0; i < grid.Count; i++)
        {
            var (cx, cy) = grid.Center(i);
            occ[i] = Detail(image, cx - half, cy - half, cx + half, cy + half) > OccupiedDetail;
        }
        return occ;
    }

    /// <summary>Mean absolute gradient over a window, in grey levels per pixel. Clamped to the
    /// image, so a window off an edge still measures what is on it instead of reading as empty.</summary>
    public static double Detail(Luma l, double x0, double y0, double x1, double y1)
    {
        // Clamping to 1..size-2 keeps the ±1 neighbours inside the image.
        int ax = Math.Clamp((int)x0, 1, l.Width - 2), bx = Math.Clamp((int)x1, 1, l.Width - 2);
        int ay = Math.Clamp((int)y0, 1, l.Height - 2), by = Math.Clamp((int)y1, 1, l.Height - 2);
        long sum = 0;
        int n = 0;
        for (int y = ay; y <= by; y++)
            for (int x = ax; x <= bx; x++)
            {
                sum += Math.Abs(l[x + 1, y] - l[x - 1, y]) + Math.Abs(l[x, y + 1] - l[x, y - 1]);
                n++;
            }
        // Each pixel adds two gradients, so the sum is halved. A reversed window gives n = 0 and
        // reads as no detail.
        return n == 0 ? 0 : sum / (2.0 * n);
    }

    /// <summary>Greyscale (0..255), row-major, no padding.</summary>
    public sealed class Luma
    {
        public Luma(byte[] pixels, int width, int height)
        {
            // A longer buffer is accepted, and bytes past width × height are ignored.
            if (pixels.Length < width * height) throw new ArgumentException("not enough pixels");
            Pixels = pixels; Width = width; Height = height;
        }
        public byte[] Pixels { get; }
        public int Width { get; }
        public int Height { get; }
        public byte this[int x, int y] => Pixels[y * Width + x];

        /// <summary>BT.601 from interleaved BGRA.</summary>
        public static Luma FromBgra(byte[] bgra, int width, int height, int stride)
        {
            var l = new byte[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Stride is in bytes per row, so padded rows are allowed. Alpha is skipped.
                    int i = y * stride + x * 4;
                    // The weights sum to 256, so >> 8 keeps white at 255.
                    l[y * width + x] = (byte)((bgra[i] * 29 + bgra[i + 1] * 150 + bgra[i + 2] * 77) >> 8);
                }
            return new Luma(l, width, height);
        }
    }

    /// <summary>Summed-area tables: column sums of horizontal gradients, row sums of vertical ones, and of luminance.</summary>
    private sealed class Edges
    {
        public readonly int W, H;
        /// <summary>
        /// Row 0 of each table is zero, so a range is a plain difference of two entries.
        /// </summary>
        private readonly int[] _colSum;   // [(y+1)*W + x] = Σ_{<=y} |∂x|
        private readonly int[] _rowSum;   // [y*(W+1) + (x+1)] = Σ_{<=x} |∂y|
        private readonly int[] _lumCol;
        private readonly int[] _lumRow;

        public Edges(Luma l)
        {
            W = l.Width;
            H = l.Height;
            _colSum = new int[(H + 1) * W];
            _rowSum = new int[H * (W + 1)];
            _lumCol = new int[(H + 1) * W];
            _lumRow = new int[H * (W + 1)];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // Border pixels have no neighbour on one side and contribute zero gradient.
                    int gx = x > 0 && x < W - 1 ? Math.Abs(l[x + 1, y] - l[x - 1, y]) : 0;
                    int gy = y > 0 && y < H - 1 ? Math.Abs(l[x, y + 1] - l[x, y - 1]) : 0;
                    _colSum[(y + 1) * W + x] = _colSum[y * W + x] + gx;
                    _rowSum[y * (W + 1) + x + 1] = _rowSum[y * (W + 1) + x] + gy;
                    _lumCol[(y + 1) * W + x] = _lumCol[y * W + x] + l[x, y];
                    _lumRow[y * (W + 1) + x + 1] = _lumRow[y * (W + 1) + x] + l[x, y];
                }
        }

        /// <summary>Vertical line at column <paramref name="xc"/> over rows <paramref name="y0"/>..<paramref name="y1"/>.</summary>
        public double V(double xc, double y0, double y1)
        {
            // The rows are taken as [y0, y1), clamped to the image.
            int ay = Math.Clamp((int)y0, 0, H), by = Math.Clamp((int)y1, 0, H);
            int best = 0, cx = (int)Math.Round(xc);
            // The fitted pitch may be a fraction of a pixel off over a whole grid, so take the
            // strongest of a few columns either side of the rounded one.
            for (int o = -2; o <= 2; o++)
            {
                int x = cx + o;
                if (x >= 0 && x < W) best = Math.Max(best, _colSum[by * W + x] - _colSum[ay * W + x]);
            }
            return best;
        }

        /// <summary>Summed luminance of column x over rows [a,b); zero outside the image.</summary>
        private int ColLum(int x, int a, int b) => x >= 0 && x < W ? _lumCol[b * W + x] - _lumCol[a * W + x] : 0;
        private int RowLum(int y, int a, int b) =>
            y >= 0 && y < H ? _lumRow[y * (W + 1) + b] - _lumRow[y * (W + 1) + a] : 0;

        /// <summary>How much darker the column at <paramref name="xc"/> (±1) is than the dimmer of the columns <paramref name="d"/> either side.</summary>
        public double VDip(double xc, double y0, double y1, double d)
        {
            int ay = Math.Clamp((int)y0, 0, H), by = Math.Clamp((int)y1, 0, H), cx = (int)Math.Round(xc), dd = Math.Max(2, (int)d);
            if (by <= ay) return 0;
            double best = 0;
            for (int dx = -1; dx <= 1; dx++)
            {
                double cl = ColLum(cx + dx, ay, by), l = ColLum(cx + dx - dd, ay, by), r = ColLum(cx + dx + dd, ay, by);
                best = Math.Max(best, Math.Max(0, Math.Min(l, r) - cl));
            }
            return best;
        }
        /// <summary>How much darker the row at <paramref name="yc"/> (±1) is than the dimmer of the rows <paramref name="d"/> either side.</summary>
        public double HDip(double yc, double x0, double x1, double d)
        {
            int ax = Math.Clamp((int)x0, 0, W), bx = Math.Clamp((int)x1, 0, W), cy = (int)Math.Round(yc), dd = Math.Max(2, (int)d);
            if (bx <= ax) return 0;
            double best = 0;
            for (int dy = -1; dy <= 1; dy++)
            {
                double cl = RowLum(cy + dy, ax, bx), u = RowLum(cy + dy - dd, ax, bx), dn = RowLum(cy + dy + dd, ax, bx);
                best = Math.Max(best, Math.Max(0, Math.Min(u, dn) - cl));
            }
            return best;
        }

        /// <summary>Horizontal line at row <paramref name="yc"/> over columns <paramref name="x0"/>..<paramref name="x1"/>.</summary>
        public double Hz(double yc, double x0, double x1)
        {
            int ax = Math.Clamp((int)x0, 0, W), bx = Math.Clamp((int)x1, 0, W);
            int best = 0, cy = (int)Math.Round(yc);
            for (int o = -2; o <= 2; o++)
            {
                int y = cy + o;
                if (y >= 0 && y < H) best = Math.Max(best, _rowSum[y * (W + 1) + bx] - _rowSum[y * (W + 1) + ax]);
            }
            return best;
        }
    }
}
