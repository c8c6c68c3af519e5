using System.Buffers.Binary;
using PellaDex.Data.Import;
using PellaDex.Render.Fonts;

namespace PellaDex.Tests.Render;

/// <summary>Fonts the tests make: a game bitmap font converted by FontImporter, and a small TrueType face.</summary>
internal static class TestFonts
{
    /// <summary>A game folder holding Data/pft9 — codes 32 to 126, each regular glyph 4 wide with a 3x5 block of ink over an empty sixth row, bold 5 wide with 4x5 — run through FontImporter. Returns the fonts folder it wrote.</summary>
    public static string Sheets()
    {
        string root = Directory.CreateTempSubdirectory("pelladex-fonts").FullName;
        Directory.CreateDirectory(Path.Combine(root, "Data"));
        var file = new MemoryStream();
        var w = new BinaryWriter(file);
        w.Write((byte)'I'); w.Write((byte)'I');
        // Regular: line height 7, ascent 5; bold: ascent 5.
        Set(w, [7, 5], 4, 0xE0);
        Set(w, [5], 5, 0xF0);
        File.WriteAllBytes(Path.Combine(root, "Data", "pft9"), file.ToArray());
        FontImporter.ImportAll(root, root);
        return Path.Combine(root, FontImporter.FontFolder);
    }

    private static void Set(BinaryWriter w, int[] metrics, int width, byte ink)
    {
        w.Write((short)32); w.Write((short)126);
        foreach (int m in metrics) w.Write(m);
        for (int code = 32; code <= 126; code++)
        {
            w.Write(width);
            w.Write(6);
            // The space has rows but no ink.
            for (int row = 0; row < 6; row++) w.Write(code == 32 || row == 5 ? (byte)0 : ink);
        }
    }

    /// <summary>A face of 1000 units to the em, ascender 800, descender 200: 'I' is a bar from x 100 to 400 and y 0 to 700 with advance 500, the space is empty with advance 250.</summary>
    public static ModernFont Modern()
    {
        var face = new TrueTypeFont(TrueType());
        return new ModernFont(face, face);
    }

    private static byte[] TrueType()
    {
        var glyph = new List<byte>();
        void U16(List<byte> to, int v) { to.Add((byte)(v >> 8)); to.Add((byte)v); }
        // One contour of four on-curve points, coordinates as 16-bit deltas.
        foreach (int v in new[] { 1, 100, 0, 400, 700, 3, 0 }) U16(glyph, v);
        glyph.AddRange([1, 1, 1, 1]);
        foreach (int v in new[] { 100, 0, 300, 0 }) U16(glyph, v);
        foreach (int v in new[] { 0, 700, 0, -700 }) U16(glyph, v);

        var head = new byte[54];
        BinaryPrimitives.WriteUInt16BigEndian(head.AsSpan(18), 1000);
        BinaryPrimitives.WriteInt16BigEndian(head.AsSpan(50), 1);
        var maxp = new byte[6];
        BinaryPrimitives.WriteUInt16BigEndian(maxp.AsSpan(4), 3);
        var hhea = new byte[36];
        BinaryPrimitives.WriteInt16BigEndian(hhea.AsSpan(4), 800);
        BinaryPrimitives.WriteInt16BigEndian(hhea.AsSpan(6), -200);
        BinaryPrimitives.WriteUInt16BigEndian(hhea.AsSpan(34), 3);
        var hmtx = new List<byte>();
        foreach (int advance in new[] { 0, 500, 250 }) { U16(hmtx, advance); U16(hmtx, 0); }
        var loca = new List<byte>();
        foreach (int at in new[] { 0, 0, glyph.Count, glyph.Count }) { U16(loca, at >> 16); U16(loca, at); }
        var cmap = new List<byte>();
        // A Windows (3, 10) record pointing at a format 12 table of two groups.
        foreach (int v in new[] { 0, 1, 3, 10, 0, 12, 12, 0, 0, 40, 0, 0, 0, 2 }) U16(cmap, v);
        foreach (int v in new[] { 0, 73, 0, 73, 0, 1, 0, 32, 0, 32, 0, 2 }) U16(cmap, v);

        var tables = new (string Tag, byte[] Data)[]
        {
            ("cmap", [.. cmap]), ("glyf", [.. glyph]), ("head", head), ("hhea", hhea),
            ("hmtx", [.. hmtx]), ("loca", [.. loca]), ("maxp", maxp),
        };
        var font = new List<byte>();
        foreach (int v in new[] { 1, 0, tables.Length, 0, 0, 0 }) U16(font, v);
        int offset = 12 + tables.Length * 16;
        foreach (var (tag, data) in tables)
        {
            font.AddRange(System.Text.Encoding.ASCII.GetBytes(tag));
            U16(font, 0); U16(font, 0);
            U16(font, offset >> 16); U16(font, offset);
            U16(font, data.Length >> 16); U16(font, data.Length);
            offset += (data.Length + 3) & ~3;
        }
        foreach (var (_, data) in tables)
        {
            font.AddRange(data);
            while (font.Count % 4 != 0) font.Add(0);
        }
        return [.. font];
    }
}
