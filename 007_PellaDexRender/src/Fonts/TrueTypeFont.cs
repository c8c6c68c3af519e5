/*
 * Parses a TrueType file held as a byte array. The constructor reads the table directory, the
 * metrics, the glyph offsets and a Unicode cmap, all at once, so later calls only look things up
 * in arrays and dictionaries. Outline walks the glyf records, recursing into composite glyphs with
 * an accumulated transform, while SimpleContours decodes flags and delta-coded points and Flatten
 * turns quadratic contours into polylines. Every multi-byte read goes through the big-endian
 * helpers at the end, and a required table that is absent makes the constructor throw
 * InvalidDataException.
 */
using System.Buffers.Binary;
using System.Text;

namespace PellaDex.Render.Fonts;

/// <summary>
/// A TrueType font, read just far enough to measure it and to take a glyph's outline: the
/// tables, the characters it names, how wide each is, and the curves it is drawn with. No
/// hinting, no rasterising, no bitmaps.
/// </summary>
public sealed class TrueTypeFont
{
    private readonly byte[] _data;
    /// <summary>
    /// Keyed by four-byte tag to offset and length from the start of the file; a repeated tag keeps
    /// its last record.
    /// </summary>
    private readonly Dictionary<string, (int At, int Size)> _tables = [];
    private readonly Dictionary<int, int> _charToGlyph = [];
    /// <summary>
    /// One more entry than there are glyphs, so glyph g spans from entry g to entry g + 1 inside
    /// glyf; equal entries mean an empty glyph.
    /// </summary>
    private readonly int[] _glyphOffsets;
    private readonly ushort[] _advances;
    private readonly int _glyf;

    public int UnitsPerEm { get; }
    public int Ascender { get; }
    public int Descender { get; }
    public int LineGap { get; }

    public TrueTypeFont(byte[] data)
    {
        _data = data;
        // numTables sits at offset 4, and the 16-byte table records start at 12, with the offset
        // at +8 and the length at +12.
        ushort count = U16(4);
        for (int i = 0; i < count; i++)
        {
            int record = 12 + i * 16;
            _tables[Encoding.ASCII.GetString(data, record, 4)] = ((int)U32(record + 8), (int)U32(record + 12));
        }

        int head = Table("head");
        UnitsPerEm = U16(head + 18);
        // indexToLocFormat: 1 means 32-bit loca entries; otherwise the entries are 16-bit and hold
        // half the offset, hence the doubling below.
        bool longOffsets = I16(head + 50) == 1;
        ushort glyphs = U16(Table("maxp") + 4);

        int hhea = Table("hhea");
        Ascender = I16(hhea + 4);
        Descender = I16(hhea + 6);
        LineGap = I16(hhea + 8);
        ushort longMetrics = U16(hhea + 34);
        int hmtx = Table("hmtx");
        _advances = new ushort[glyphs];
        // hmtx holds longMetrics pairs of advance and side bearing, 4 bytes each; later glyphs
        // reuse the last advance, so with longMetrics 3, glyph 7 reads pair 2.
        for (int g = 0; g < glyphs; g++)
            _advances[g] = U16(hmtx + Math.Min(g, longMetrics - 1) * 4);

        int loca = Table("loca");
        _glyphOffsets = new int[glyphs + 1];
        for (int g = 0; g <= glyphs; g++)
            _glyphOffsets[g] = longOffsets ? (int)U32(loca + g * 4) : U16(loca + g * 2) * 2;
        _glyf = Table("glyf");

        ReadCmap(Table("cmap"));
    }

    public static TrueTypeFont Load(string path) => new(File.ReadAllBytes(path));

    /// <summary>
    /// Unmapped characters give glyph 0.
    /// </summary>
    public int GlyphFor(char c) => _charToGlyph.GetValueOrDefault(c);
    /// <summary>
    /// A glyph index outside the table has no advance, so it gives 0.
    /// </summary>
    public int Advance(int glyph) => glyph < _advances.Length ? _advances[glyph] : 0;

    /// <summary>
    /// A glyph's outline: its contours, each a closed polygon, in units of the em, y up from
    /// the baseline - returned as the runs of plain lines the curves turn into. Glyphs built
    /// from other glyphs are put together here, with each part's transform applied.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<(float X, float Y)>> Outline(int glyph)
    {
        var into = new List<IReadOnlyList<(float X, float Y)>>();
        // Starts from the identity transform at depth 0.
        AddGlyph(glyph, 1, 0, 0, 1, 0, 0, into, 0);
        return into;
    }

    private void AddGlyph(int glyph, float a, float b, float c, float d, float dx, float dy,
        List<IReadOnlyList<(float X, float Y)>> into, int depth)
    {
        // Needs the next offset too, hence glyph + 1; the depth limit stops composites nesting
        // past 8 levels.
        if (glyph < 0 || glyph + 1 >= _glyphOffsets.Length || depth > 8) return;
        int record = _glyf + _glyphOffsets[glyph];
        // Equal offsets mean a glyph with no outline, such as a space, which adds nothing.
        if (_glyphOffsets[glyph + 1] == _glyphOffsets[glyph]) return;
        // A non-negative contour count marks a simple glyph, a negative one a composite.
        short contours = I16(record);

        if (contours >= 0)
        {
            // Each point goes through the 2x2 matrix (a, b, c, d) and then the offset (dx, dy).
            foreach (List<(float X, float Y)> contour in SimpleContours(record, contours))
                into.Add(contour.Select(p => (a * p.X + c * p.Y + dx, b * p.X + d * p.Y + dy)).ToList());
            return;
        }
        // Components follow the 10-byte header of contour count and bounding box.
        int at = record + 10;
        ushort flags;
        do
        {
            flags = U16(at);
            ushort item = U16(at + 2);
            at += 4;
            float offsetX, offsetY;
            // Flag 0x1 makes the two arguments 16-bit; otherwise they are signed bytes.
            if ((flags & 0x1) != 0) { offsetX = I16(at); offsetY = I16(at + 2); at += 4; }
            else { offsetX = (sbyte)_data[at]; offsetY = (sbyte)_data[at + 1]; at += 2; }

            float xs = 1, m2 = 0, m1 = 0, ys = 1;
            // One scale (0x8), separate x and y scales (0x40) or a full 2x2 matrix (0x80), each in
            // 2.14 fixed point.
            if ((flags & 0x8) != 0) { xs = ys = F2Dot14(at); at += 2; }
            else if ((flags & 0x40) != 0) { xs = F2Dot14(at); ys = F2Dot14(at + 2); at += 4; }
            else if ((flags & 0x80) != 0) { xs = F2Dot14(at); m2 = F2Dot14(at + 2); m1 = F2Dot14(at + 4); ys = F2Dot14(at + 6); at += 8; }
            // Without flag 0x2 the arguments are point numbers, not an offset, and they are
            // dropped here, so the part is placed with no offset.
            if ((flags & 0x2) == 0) { offsetX = offsetY = 0; }

            // Composes parent and child: the child's matrix is applied first, and its offset is
            // carried through the parent's matrix, so a parent scaling by 2 turns a child offset
            // of (10, 0) into dx 20. Flag 0x20 means another component follows.
            AddGlyph(item,
                a * xs + c * m2, b * xs + d * m2,
                a * m1 + c * ys, b * m1 + d * ys,
                a * offsetX + c * offsetY + dx, b * offsetX + d * offsetY + dy,
                into, depth + 1);
        } while ((flags & 0x20) != 0);
    }

    /// <summary>A glyph drawn with contours of its own, not put together from other glyphs.</summary>
    private List<List<(float X, float Y)>> SimpleContours(int start, int count)
    {
        var ends = new int[count];
        // The end point of each contour follows the header; the last one plus one is the point
        // count.
        for (int i = 0; i < count; i++) ends[i] = U16(start + 10 + i * 2);
        int pointCount = count == 0 ? 0 : ends[^1] + 1;
        int at = start + 10 + count * 2;
        // Skips the instruction length and the instruction bytes.
        at += 2 + U16(at); // instructions, which are not used

        var flags = new byte[pointCount];
        // Flag 0x8 means the next byte counts extra copies of this flag; the i bound keeps a bad
        // count from running past the points.
        for (int i = 0; i < pointCount;)
        {
            byte f = _data[at++];
            flags[i++] = f;
            if ((f & 0x8) != 0)
                for (byte repeat = _data[at++]; repeat > 0 && i < pointCount; repeat--) flags[i++] = f;
        }

        var xs = new int[pointCount];
        var ys = new int[pointCount];
        // The x values are read first, then the y values, each with its own short and same bits.
        ReadCoordinates(flags, xs, 0x2, 0x10, ref at);
        ReadCoordinates(flags, ys, 0x4, 0x20, ref at);

        var contours = new List<List<(float, float)>>();
        int first = 0;
        foreach (int end in ends)
        {
            int len = end - first + 1;
            // A contour of a single point draws nothing and is skipped.
            if (len > 1) contours.Add(Flatten(xs, ys, flags, first, len));
            first = end + 1;
        }
        return contours;
    }

    private void ReadCoordinates(byte[] flags, int[] values, int shortBit, int sameBit, ref int at)
    {
        // Coordinates are stored as deltas, so the value is a running sum.
        int value = 0;
        for (int i = 0; i < flags.Length; i++)
        {
            byte f = flags[i];
            // For a one-byte value the same bit gives its sign, so 100 plus a positive byte 5 is
            // 105; for a long value a set same bit repeats the previous value and a clear one adds
            // a signed 16-bit delta.
            if ((f & shortBit) != 0) { byte v = _data[at++]; value += (f & sameBit) != 0 ? v : -v; }
            else if ((f & sameBit) == 0) { value += I16(at); at += 2; }
            values[i] = value;
        }
    }

    /// <summary>
    /// A contour as straight lines: between two off-curve points lies an implied on-curve point
    /// at their midpoint, as TrueType defines it, and each quadratic curve is broken into lines.
    /// </summary>
    private static List<(float X, float Y)> Flatten(int[] xs, int[] ys, byte[] flags,
        int first, int n)
    {
        // Indices wrap both ways modulo n, so index n is the first point again.
        bool On(int i) => (flags[first + (i % n + n) % n] & 0x1) != 0;
        (float X, float Y) At(int i) => (xs[first + (i % n + n) % n], ys[first + (i % n + n) % n]);

        // The walk starts at the first on-curve point; when every point is off-curve it starts at
        // the implied midpoint of points 0 and 1.
        int start = Enumerable.Range(0, n).FirstOrDefault(On, -1);
        (float X, float Y) startPoint = start >= 0 ? At(start) : Mid(At(0), At(1));
        int startAt = start >= 0 ? start : 0;
        var path = new List<(float, float)> { startPoint };
        (float, float) previous = startPoint;
        (float, float)? control = null;
        // Takes n steps around the contour; when an on-curve start exists, the last step lands
        // exactly on it and counts as on-curve.
        for (int step = 1; step <= n; step++)
        {
            int i = startAt + step;
            (float, float) point = step == n && start >= 0 ? startPoint : At(i);
            bool onCurve = On(i) || (step == n && start >= 0);
            if (onCurve)
            {
                if (control is { } c) Curve(path, previous, c, point);
                else path.Add(point);
                previous = point;
                control = null;
            }
            else if (control is { } c)
            {
                (float, float) middle = Mid(c, point);
                // Two off-curve points in a row: the curve ends at their midpoint and the new
                // point becomes the next control.
                Curve(path, previous, c, middle);
                previous = middle;
                control = point;
            }
            else control = point;
        }
        // A control still pending after the walk closes the contour with a curve back to the
        // start.
        if (control is { } left) Curve(path, previous, left, startPoint);
        return path;
    }

    /// <summary>A quadratic curve, broken into a few straight lines.</summary>
    private static void Curve(List<(float, float)> path, (float, float) a, (float, float) c, (float, float) b)
    {
        // Six segments per curve; the start point is not added again, since the path already ends
        // there.
        const int steps = 6;
        for (int i = 1; i <= steps; i++)
        {
            float t = i / (float)steps, u = 1 - t;
            path.Add((u * u * a.Item1 + 2 * u * t * c.Item1 + t * t * b.Item1,
                      u * u * a.Item2 + 2 * u * t * c.Item2 + t * t * b.Item2));
        }
    }

    private static (float, float) Mid((float, float) p, (float, float) q) => ((p.Item1 + q.Item1) / 2, (p.Item2 + q.Item2) / 2);

    private void ReadCmap(int cmap)
    {
        // numTables sits at +2, and the 8-byte encoding records start at +4.
        ushort records = U16(cmap + 2);
        int subtable = -1;
        for (int i = 0; i < records; i++)
        {
            int record = cmap + 4 + i * 8;
            ushort platform = U16(record);
            ushort encoding = U16(record + 2);
            int offset = cmap + (int)U32(record + 4);
            ushort format = U16(offset);
            // Unicode subtables: Windows platform 3 with encoding 1 or 10, or any subtable of
            // platform 0.
            bool unicode = platform == 3 && (encoding == 1 || encoding == 10) || platform == 0;
            // Format 12 replaces any earlier choice, format 4 is taken only when nothing has been
            // chosen yet, and other formats keep the current one.
            if (unicode) subtable = format switch
            {
                12 => offset,
                4 when subtable < 0 => offset,
                _ => subtable,
            };
        }
        // With no Unicode subtable the map stays empty and every character gives glyph 0.
        if (subtable < 0) return;

        if (U16(subtable) == 4)
        {
            int segments = U16(subtable + 6) / 2;
            // After the end codes comes a 2-byte pad, then the start codes, deltas and range
            // offsets, each segments * 2 bytes long.
            int end = subtable + 14, start = end + segments * 2 + 2, delta = start + segments * 2, range = delta + segments * 2;
            for (int i = 0; i < segments; i++)
            {
                int last = U16(end + i * 2), first = U16(start + i * 2), shift = I16(delta + i * 2), offsetAt = U16(range + i * 2);
                // 0xFFFF is the end of the last segment and is never mapped.
                for (int c = first; c <= last && c != 0xFFFF; c++)
                {
                    // A zero range offset adds the delta modulo 65536, so first 65, delta -29 and
                    // c 66 give 37; otherwise the range offset counts from its own position into
                    // the glyph array.
                    int glyph = offsetAt == 0
                        ? (c + shift) & 0xFFFF
                        : U16(range + i * 2 + offsetAt + (c - first) * 2);
                    if (offsetAt != 0 && glyph != 0) glyph = (glyph + shift) & 0xFFFF;
                    _charToGlyph[c] = glyph;
                }
            }
        }
        else
        {
            // Format 12: the group count sits at +12, and the 12-byte groups from +16 hold first
            // character, last character and first glyph.
            int groups = (int)U32(subtable + 12);
            for (int g = 0; g < groups; g++)
            {
                int at = subtable + 16 + g * 12;
                uint first = U32(at), last = U32(at + 4);
                uint glyph = U32(at + 8);
                // Characters at 0x30000 and above are not mapped.
                for (uint c = first; c <= last && c < 0x30000; c++)
                    _charToGlyph[(int)c] = (int)(glyph + (c - first));
            }
        }
    }

    private int Table(string tag)
    {
        if (!_tables.TryGetValue(tag, out (int At, int Size) table))
            throw new InvalidDataException("TrueType table missing: " + tag);
        return table.At;
    }

    private ushort U16(int at) => BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(at));
    private short I16(int at) => BinaryPrimitives.ReadInt16BigEndian(_data.AsSpan(at));
    private uint U32(int at) => BinaryPrimitives.ReadUInt32BigEndian(_data.AsSpan(at));
    /// <summary>
    /// Signed 2.14 fixed point: 16384 is 1.0, 8192 is 0.5.
    /// </summary>
    private float F2Dot14(int at) => I16(at) / 16384f;
}
