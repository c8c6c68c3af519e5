using System.Collections.Generic;

namespace PellaDex.Data.Text;

/// <summary>
/// A single Windows‑1252 code point drawn 1 bit per pixel, rows left to right, top to bottom,
/// eight pixels to a byte (high bit first).
/// </summary>
public sealed record Glyph(int Code, int Width, byte[] Bits)
{
    /// <summary>The number of bytes in each row.</summary>
    public int BytesPerRow => (Width + 7) >> 3;

    /// <summary>The number of rows.</summary>
    public int Rows => BytesPerRow == 0 ? 0 : Bits.Length / BytesPerRow;

    /// <summary>Whether the pixel at the given position is set.</summary>
    public bool IsSet(int x, int y) => (Bits[y * BytesPerRow + (x >> 3)] & (0x80 >> (x & 7))) != 0;
}

/// <summary>
/// The set a resource type holds: a range of code points, each with a width and a glyph.
/// </summary>
public sealed record GlyphSet(
    int First,
    int Last,
    IReadOnlyList<int> Metrics,
    IReadOnlyList<Glyph> Glyphs);
