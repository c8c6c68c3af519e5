// Writes stand-ins for the original game's proprietary files: the record bodies its resource
// containers hold, laid out byte for byte as PellaDex.Data's parsers read them.
using System.Buffers.Binary;
using PellaDex.Data.Art;
using PellaDex.Data.Resources;
using PellaDex.Data.Tables;
using PellaDex.Data.Text;

namespace PellaDex.StandIn;

/// <summary>Little-endian bytes, written in the order a parser reads them back.</summary>
public sealed class Bytes
{
    private readonly MemoryStream _out = new();

    public Bytes I32(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); _out.Write(b); return this; }
    public Bytes U32(uint v) => I32(unchecked((int)v));
    public Bytes I16(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteInt16LittleEndian(b, (short)v); _out.Write(b); return this; }
    public Bytes U64(ulong v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, v); _out.Write(b); return this; }
    public Bytes F64(double v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteDoubleLittleEndian(b, v); _out.Write(b); return this; }
    public Bytes U8(int v) { _out.WriteByte((byte)v); return this; }
    public Bytes Raw(ReadOnlySpan<byte> bytes) { _out.Write(bytes); return this; }
    public Bytes Zeros(int count) { _out.Write(new byte[count]); return this; }

    /// <summary>A sixteen-bit length, then the Windows-1252 text.</summary>
    public Bytes Text(string s) { var b = Encode(s); I16(b.Length); return Raw(b); }

    public int Length => (int)_out.Length;
    public byte[] ToArray() => _out.ToArray();

    public static byte[] Encode(string s) => s.Select(c => Windows1252.GetByte(c) ?? (byte)'?').ToArray();
}

/// <summary>The bodies of the records the game's containers hold, each starting with its class id.</summary>
public static class Records
{
    /// <summary>Palette.Parse's body: class 1000, then 256 R, G, B triples.</summary>
    public static byte[] Palette(IReadOnlyList<Rgb> colors)
    {
        var b = new Bytes().I32(ClassIds.Palette);
        foreach (var c in colors) b.U8(c.R).U8(c.G).U8(c.B);
        return b.ToArray();
    }

    /// <summary>
    /// Picture.Parse's body: class 1003, the bounding box, the pixel data's length, a row table and
    /// the rows in the run encoding (a byte of 0xC0 + n repeats the byte after it n times).
    /// </summary>
    public static byte[] Picture(int left, int top, int width, int height, byte[] pixels)
    {
        var data = new Bytes();
        var offsets = new int[height];
        for (int y = 0; y < height; y++)
        {
            offsets[y] = data.Length;
            int x = 0;
            while (x < width)
            {
                byte v = pixels[y * width + x];
                int run = 1;
                while (x + run < width && run < 63 && pixels[y * width + x + run] == v) run++;
                // A lone pixel below 0xC0 is written as itself; anything else needs a run byte.
                if (run > 1 || v >= 0xC0) data.U8(0xC0 + run);
                data.U8(v);
                x += run;
            }
        }
        var body = new Bytes().I32(ClassIds.Picture).I32(left).I32(top).I32(left + width).I32(top + height);
        var bytes = data.ToArray();
        body.I32(bytes.Length);
        foreach (int o in offsets) body.I32(o);
        return body.Raw(bytes).ToArray();
    }

    /// <summary>StringList.Parse's body: class 1005, the count, the text block's length, then the block.</summary>
    public static byte[] StringList(IReadOnlyList<string> strings)
    {
        var text = new Bytes();
        foreach (var s in strings) text.Text(s);
        var block = text.ToArray();
        return new Bytes().I32(ClassIds.StringList).I32(strings.Count).I32(block.Length).Raw(block).ToArray();
    }

    /// <summary>RaceTemplate.Parse's body: class 7105 and one record as RaceTemplate.Write puts it.</summary>
    public static byte[] Race(RaceTemplate race)
    {
        using var stream = new MemoryStream();
        stream.Write(new Bytes().I32(RaceTemplate.ClassId).ToArray());
        race.Write(stream);
        return stream.ToArray();
    }

    /// <summary>Hull.Parse's body: class 7108, structure, capacity, cost.</summary>
    public static byte[] Hull(int structure, int capacity, int cost) =>
        new Bytes().I32(PellaDex.Data.Tables.Hull.ClassId).I32(structure).I32(capacity).I32(cost).ToArray();

    /// <summary>
    /// TechRecord.Parse's body: the class id (6001..6010), the fifteen shared integers, then the
    /// kind's own fields, which <paramref name="details"/> writes.
    /// </summary>
    public static byte[] Tech(int classId, int techId, int picture, int group, int researchCost, int cost,
        int buildCost, int kind, int[] prerequisites, int hitPoints, int size, Action<Bytes> details)
    {
        var b = new Bytes().I32(classId).I32(techId).I32(picture).I32(group).I32(researchCost)
            .I32(cost).I32(buildCost).I32(kind);
        for (int i = 0; i < 4; i++) b.I32(i < prerequisites.Length ? prerequisites[i] : 0);
        b.I32(hitPoints).I32(size).I32(0).I32(0);
        details(b);
        return b.ToArray();
    }

    /// <summary>
    /// A bitmap font file as BitmapFont.Parse reads it: "II", then the regular set (two metrics) and
    /// the bold set (one metric), each glyph a width, a byte count and its packed rows.
    /// </summary>
    public static byte[] Font(int height, int first, int last)
    {
        var b = new Bytes().Raw("II"u8);
        WriteSet(b, height, first, last, [height, height - 2], bold: false);
        WriteSet(b, height, first, last, [height], bold: true);
        return b.ToArray();
    }

    private static void WriteSet(Bytes b, int height, int first, int last, int[] metrics, bool bold)
    {
        b.I16(first).I16(last);
        foreach (int m in metrics) b.I32(m);
        for (int code = first; code <= last; code++)
        {
            // A space is a blank glyph; every other code is a box, its width varying with the code
            // so the sheet shows glyphs of several widths, bold ones a pixel wider.
            int width = code == ' ' ? 0 : 3 + code % 4 + (bold ? 1 : 0);
            b.I32(width);
            if (width == 0) continue;
            int row = (width + 7) >> 3;
            var rows = new byte[row * height];
            for (int y = 1; y < height - 1; y++)
                for (int x = 0; x < width - 1; x++)
                    if (y == 1 || y == height - 2 || x == 0 || x == width - 2)
                        rows[y * row + (x >> 3)] |= (byte)(0x80 >> (x & 7));
            b.I32(rows.Length).Raw(rows);
        }
    }

    /// <summary>Preferences.Parse's file: "II", the count, then key, type code and value for each.</summary>
    public static byte[] Preferences(IReadOnlyList<(string Key, object Value)> entries)
    {
        var b = new Bytes().Raw("II"u8).I32(entries.Count);
        foreach (var (key, value) in entries)
        {
            b.Text(key);
            switch (value)
            {
                case string s: b.I32(2).Text(s); break;
                case int i: b.I32(3).I32(i); break;
                case bool f: b.I32(8).U8(f ? 1 : 0); break;
            }
        }
        return b.ToArray();
    }
}
