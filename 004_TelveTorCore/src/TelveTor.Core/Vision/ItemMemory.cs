using System.Text.Json;

namespace TelveTor.Core.Vision;

/// <summary>
/// One cell's drawn glyph, edge-detected and shrunk to a fixed grid — the shape of the
/// icon with neither its position nor its brightness, so the same item reads the same
/// however it sits in the grid or how it is lit.
/// </summary>
/// <remarks>
/// PoE's item icons are distinctive; what differs between two finds is the picture, not
/// the number of pixels. Subtracting the mean and normalising leaves [Edges] as the *shape*
/// of the item. Matching on that shape is what makes "this is the one I have" decidable
/// at all, and it is a cheap, fixed-width feature rather than a neural network's weights.
/// </remarks>
public sealed class ItemLook
{
    /// <summary>The side of the grid a glyph is shrunk to, in cells.</summary>
    public const int Size = 32;

    /// <summary>The border left round the compared part, so that it can be shifted.</summary>
    public const int Pad = 4;

    /// <summary>The side of the part of the grid that is compared, in cells.</summary>
    public const int Core = 24;

    /// <summary>How far, in cells, a look is shifted each way when compared.</summary>
    public const int Shift = 3;

    /// <summary>
    /// Which of the Core × Core cells enter a comparison. It is shared by every look and built
    /// once, since it depends only on constants.
    /// </summary>
    static readonly bool[] Mask = BuildMask();

    /// <summary>
    /// These are built lazily and cached per look. _centre is used when this look is compared
    /// against; _shifted is used when this look is the one being shifted.
    /// </summary>
    float[]? _centre;
    float[][]? _shifted;

    ItemLook(byte[] edges) => Edges = edges;

    /// <summary>The edge strengths, three channels per cell, row by row.</summary>
    public byte[] Edges { get; }

    /// <summary>A look from its stored edges.</summary>
    public static ItemLook FromBytes(byte[] edges)
    {
        // A stored look must be exactly 32 × 32 × 3 = 3072 bytes.
        if (edges.Length != Size * Size * 3)
            throw new ArgumentException("wrong size");
        return new ItemLook(edges);
    }

    /// <summary>The look of the cell centred on ([cx], [cy]) in a grid [pitch] pixels apart.</summary>
    public static ItemLook Of(Bgra img, double cx, double cy, double pitch)
    {
        // The sampled square is 0.84 of the pitch across. For example, a pitch of 50 gives a
        // 42-pixel square at 1.3125 pixels per grid cell.
        var half = pitch * 0.42;
        var step = 2 * half / Size;
        var mean = new float[Size * Size * 3];
        for (var y = 0; y < Size; y++)
        {
            for (var x = 0; x < Size; x++)
            {
                var x0 = Math.Clamp((int)(cx - half + x * step), 0, img.Width - 1);
                // The lower bound x0 + 1 keeps every grid cell at least one pixel wide, even when
                // step is under a pixel or the cell runs off the image edge. Because of this, n
                // below is never zero.
                var x1 = Math.Clamp((int)(cx - half + (x + 1) * step), x0 + 1, img.Width);
                var y0 = Math.Clamp((int)(cy - half + y * step), 0, img.Height - 1);
                var y1 = Math.Clamp((int)(cy - half + (y + 1) * step), y0 + 1, img.Height);
                long b = 0, g = 0, r = 0;
                var n = 0;
                for (var py = y0; py < y1; py++)
                {
                    for (var px = x0; px < x1; px++)
                    {
                        var t = py * img.Stride + px * 4;
                        b += img.Pixels[t];
                        g += img.Pixels[t + 1];
                        r += img.Pixels[t + 2];
                        n++;
                    }
                }
                var i = (y * Size + x) * 3;
                mean[i] = (float)b / n;
                mean[i + 1] = (float)g / n;
                mean[i + 2] = (float)r / n;
            }
        }

        var edges = new byte[Size * Size * 3];
        // Central differences need a neighbour on each side, so the outermost ring of the grid
        // stays zero.
        for (var y = 1; y < Size - 1; y++)
        {
            for (var x = 1; x < Size - 1; x++)
            {
                for (var ch = 0; ch < 3; ch++)
                {
                    var across = Math.Abs(mean[(y * Size + x + 1) * 3 + ch] - mean[(y * Size + x - 1) * 3 + ch]);
                    var down = Math.Abs(mean[((y + 1) * Size + x) * 3 + ch] - mean[((y - 1) * Size + x) * 3 + ch]);
                    edges[(y * Size + x) * 3 + ch] = (byte)Math.Min(255f, (across + down) / 2f);
                }
            }
        }
        return new ItemLook(edges);
    }

    static bool[] BuildMask()
    {
        var mask = new bool[Core * Core];
        for (var y = 0; y < Core; y++)
            for (var x = 0; x < Core; x++)
                mask[y * Core + x] = !(x < 2 || (x < 8 && y < 8) || (y >= 17 && x >= 10));
        return mask;
    }

    float[] Vector(int dx, int dy)
    {
        var values = new List<float>(Core * Core * 3);
        for (var y = 0; y < Core; y++)
        {
            for (var x = 0; x < Core; x++)
            {
                if (!Mask[y * Core + x]) continue;
                // With Pad 4 and Shift 3, rows and columns run only from 1 to 30, so the zero
                // outer ring is never read.
                var i = ((y + Pad + dy) * Size + x + Pad + dx) * 3;
                values.Add(Edges[i]);
                values.Add(Edges[i + 1]);
                values.Add(Edges[i + 2]);
            }
        }

        var v = values.ToArray();
        // Subtracting the mean and dividing by the length gives a unit vector, so the dot product
        // of two is their cosine, between -1 and 1.
        var average = v.Average();
        var norm = 0f;
        for (var i = 0; i < v.Length; i++)
        {
            v[i] -= average;
            norm += v[i] * v[i];
        }
        // The small constant keeps an edgeless glyph from dividing by zero. Its vector stays all
        // zeros and scores 0 against anything.
        norm = MathF.Sqrt(norm) + 1e-6f;
        for (var i = 0; i < v.Length; i++)
            v[i] /= norm;
        return v;
    }

    /// <summary>
    /// How alike the two looks are, from -1 to 1: the best match of [other] against this
    /// look shifted up to <see cref="Shift"/> cells each way.
    /// </summary>
    public double Similarity(ItemLook other)
    {
        var centre = other._centre ??= other.Vector(0, 0);
        // These are all 49 shifts, with dx and dy each from -3 to 3. k = 0 is (-3, -3) and k = 24
        // is the unshifted (0, 0). Only this look is shifted; [other] is always taken centred, so
        // the score is not symmetric.
        _shifted ??= Enumerable.Range(0, (2 * Shift + 1) * (2 * Shift + 1))
            .Select(k => Vector(k % (2 * Shift + 1) - Shift, k / (2 * Shift + 1) - Shift))
            .ToArray();

        // A cosine is never below -1, so the first shift always replaces this.
        var best = -1.0;
        foreach (var shifted in _shifted)
        {
            var dot = 0.0;
            for (var i = 0; i < shifted.Length; i++)
                dot += shifted[i] * centre[i];
            if (dot > best)
                best = dot;
        }
        return best;
    }
}

/// <summary>
/// A small learned library of what things look like, kept on this machine.
/// </summary>
/// <remarks>
/// PoE item icons are *fonts*, not paintings: every unique is a drawing of a
/// distinctive object rather than an arrow or a coin. A nearest-neighbour over a modest
/// library of already-tagged glyphs is the algorithm that actually fits that shape, and it
/// is far cheaper and far more debuggable than training a network — every entry can be
/// traced to something the player confirmed.
/// </remarks>
public sealed class ItemMemory
{
    /// <summary>
    /// Similarity below which a glyph is not taken to be the remembered one. Deliberately
    /// high: a wrong identification is worse than none, so when this fails the cell
    /// becomes a *question*.
    /// </summary>
    public const double Accept = 0.85;

    /// <summary>How clearly the best candidate has to win before it is believed at all.</summary>
    public const double Margin = 0.05;

    /// <summary>How many looks are kept per identity — a handful is enough variety.</summary>
    const int MaxPerLabel = 24;

    readonly List<Entry> _entries = new();
    readonly object _lock = new();

    /// <summary>How many looks are remembered.</summary>
    public int Count
    {
        get
        {
            lock (_lock) return _entries.Count;
        }
    }

    /// <summary>The identities the memory knows, each once.</summary>
    public IReadOnlyList<string> Labels
    {
        get
        {
            lock (_lock) return _entries.Select(e => e.Label).Distinct().ToList();
        }
    }

    /// <summary>
    /// What [look] most resembles, and how strongly — or none if nothing clears the bar.
    /// </summary>
    /// <remarks>
    /// A glyph that resembles a remembered one *more* strongly than it resembles anything
    /// else is returned with its similarity, so the caller can tell "certain" from
    /// "plausible" and ask for the uncertain ones rather than guessing.
    /// </remarks>
    public (string Label, double Score)? Recognize(ItemLook look)
    {
        lock (_lock)
        {
            // Per identity, the best any of its looks matched — an item kept at several
            // levels still counts once.
            var best = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in _entries)
            {
                var s = look.Similarity(e.Look);
                if (!best.TryGetValue(e.Label, out var cur) || s > cur)
                    best[e.Label] = s;
            }
            if (best.Count == 0)
                return null;

            var ranked = best.OrderByDescending(kv => kv.Value).ToList();
            (string Label, double Score) answer = (ranked[0].Key, ranked[0].Value);
            // Below Accept nothing is claimed, however far ahead of the rest it is.
            if (answer.Score < Accept) return null;

            // Too close to a *different* identity to say which it is. Refusing here is
            // the point: those cells are the ones the wizard asks the player about.
            if (ranked.Count > 1 && ranked[1].Value > answer.Score - Margin) return null;

            // This is reached only when the runner-up is at least Margin behind. For example, 0.90
            // against 0.86 is refused, while 0.90 against 0.84 is returned.
            return answer;
        }
    }

    /// <summary>
    /// Remembers the labelled glyph outright — for the calibration wizard, where the
    /// player has confirmed what each cell *is*.
    /// </summary>
    public void Teach(ItemLook look, string label)
    {
        // Labels are stored trimmed and lower-case, so Shield and shield are one identity.
        label = label.Trim().ToLowerInvariant();
        lock (_lock)
        {
            // A confirmed re-teach replaces what was there: the player saying "this is a
            // shield" supersedes whatever the memory had guessed for that look.
            _entries.RemoveAll(e => !e.Label.Equals(label, StringComparison.OrdinalIgnoreCase)
                                    && look.Similarity(e.Look) >= Accept);
            // Looks already under this label stay, even close ones; only the per-label cap in Add
            // trims them.
            Add(look, label);
        }
    }

    /// <summary>
    /// Quietly notes a glyph the memory found confidently — so a frame the player never
    /// touches still strengthens it. Only where it was *not* already near-certain: re-adding
    /// an item it knows would just fill the library with duplicates.
    /// </summary>
    public bool Reinforce(ItemLook look, string label, double score)
    {
        if (score >= 0.95) return false; // already a near-certain one — nothing new is learned
        lock (_lock)
        {
            Add(look, label);
            return true;
        }
    }

    /// <summary>
    /// Forgets every remembered look that resembles [look] — a player correcting a wrong
    /// identification is telling the memory it was taught wrong, not asking for a vote.
    /// </summary>
    public void Forget(ItemLook look)
    {
        // This removes close looks under every label, including the one the player is correcting
        // to.
        lock (_lock) _entries.RemoveAll(e => look.Similarity(e.Look) >= Accept);
    }

    void Add(ItemLook look, string label)
    {
        _entries.Add(new Entry(label, look));
        // Entries are only ever appended, so the first of this label is its oldest. Going past
        // MaxPerLabel drops that one and keeps the newest 24.
        var sameLabel = _entries.Where(e => e.Label.Equals(label, StringComparison.OrdinalIgnoreCase)).ToList();
        if (sameLabel.Count > MaxPerLabel)
            _entries.Remove(sameLabel[0]);
    }

    /// <summary>Durable text for the library.</summary>
    public string ToJson()
    {
        lock (_lock)
            return JsonSerializer.Serialize(_entries.Select(e =>
                new Stored(e.Label, Convert.ToBase64String(e.Look.Edges))));
    }

    /// <summary>Loads a library — an entry that cannot be read is skipped, not an error.</summary>
    public static ItemMemory FromJson(string json)
    {
        var m = new ItemMemory();
        // A JSON null reads as an empty library.
        foreach (var s in JsonSerializer.Deserialize<List<Stored>>(json) ?? new())
        {
            try
            {
                // Entries are added directly here rather than through Add, so the per-label cap is
                // not applied while loading.
                m._entries.Add(new Entry(s.Label, ItemLook.FromBytes(Convert.FromBase64String(s.Look))));
            }
            catch (Exception e) when (e is FormatException or ArgumentException)
            {
                // One corrupt entry must not cost the rest of a library built up over a league.
            }
        }
        return m;
    }

    /// <summary>What is kept for each remembered glyph.</summary>
    public sealed record Entry(string Label, ItemLook Look);

    /// <summary>
    /// Edges are kept as Base64 text, so the library is a plain JSON array of label and look pairs.
    /// </summary>
    sealed record Stored(string Label, string Look);
}
