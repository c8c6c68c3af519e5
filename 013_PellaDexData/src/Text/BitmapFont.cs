using System.Buffers.Binary;
using PellaDex.Data.Resources;

namespace PellaDex.Data.Text;

/// <summary>
/// A GGL bitmap font file: a regular set and a bold set, each a contiguous run of
/// glyphs, stored as packed 1-bit rasters.
/// </summary>
/// <remarks>
/// Layout: the magic <c>'I','I'</c>, then per set a little-endian <c>short</c> first
/// code and <c>short</c> last code, a number of <c>int</c> metrics (two for the regular
/// set, one for the bold set) and, unless the first code is negative, one entry per
/// glyph. Glyph entries hold a width <c>int</c> and either nothing (width zero) or a
/// byte count and the packed rows.
/// </remarks>
public sealed class BitmapFont
{
	private BitmapFont(GlyphSet regular, GlyphSet bold)
	{
		Regular = regular;
		Bold = bold;
	}

	/// <summary>The upright set.</summary>
	public GlyphSet Regular { get; }

	/// <summary>
	/// The emboldened set, stored separately rather than derived.
	/// </summary>
	public GlyphSet Bold { get; }

	/// <summary>Parses an unpacked <c>.bin</c> file.</summary>
	/// <exception cref="ResourceFormatException">The file is malformed.</exception>
	public static BitmapFont Parse(ReadOnlySpan<byte> file)
	{
		if (file.Length < 2 || file[0] != 'I' || file[1] != 'I')
			throw new ResourceFormatException("Not a valid bitmap font file");
		int pos = 2;
		GlyphSet regular = ReadSet(file, ref pos, metricCount: 2);
		GlyphSet bold = ReadSet(file, ref pos, metricCount: 1);
		// Trailing bytes after the bold set are rejected.
		if (pos != file.Length)
			throw new ResourceFormatException("Not a valid bitmap font file");
		return new BitmapFont(regular, bold);
	}

	private static GlyphSet ReadSet(ReadOnlySpan<byte> file, ref int pos, int metricCount)
	{
		// The metrics are present even for a set that has no glyphs.
		int first = ReadInt16(file, ref pos), last = ReadInt16(file, ref pos);
		var metrics = new int[metricCount];
		for (int i = 0; i < metricCount; ++i)
			metrics[i] = ReadInt32(file, ref pos);
		// A negative first code means no glyph entries follow, and the set is returned as null.
		if (first < 0)
			return null!;
		// last = first - 1 allows an empty set, and codes stop at 255.
		if (last > 255 || last < first - 1)
			throw new ResourceFormatException("Not a valid bitmap font file");
		var glyphs = new List<Glyph>();
		for (int code = first; code <= last; ++code)
		{
			int width = ReadInt32(file, ref pos);
			if (width == 0)
			{
				glyphs.Add(new Glyph(code, 0, Array.Empty<byte>()));
				continue;
			}
			int length = ReadInt32(file, ref pos);
			// Rows are padded to whole bytes, so length must be a multiple of the row size. Width
			// 10 takes 2 bytes a row, so 24 bytes give 12 rows. Comparing against the remaining
			// bytes avoids overflowing pos + length.
			if (width < 0 || length < 0 || length > file.Length - pos ||
				length % ((width + 7) >> 3) != 0)
				throw new ResourceFormatException("Not a valid bitmap font file");
			// The glyph gets its own copy of the rows, independent of the input span.
			glyphs.Add(new Glyph(code, width, file.Slice(pos, length).ToArray()));
			pos += length;
		}

		return new GlyphSet(first, last, metrics, glyphs);
	}

	private static short ReadInt16(ReadOnlySpan<byte> file, ref int pos)
	{
		if (file.Length - pos < 2)
			throw new ResourceFormatException("Not a valid bitmap font file");
		short v = BinaryPrimitives.ReadInt16LittleEndian(file[pos..]);
		pos += 2;
		return v;
	}

	private static int ReadInt32(ReadOnlySpan<byte> file, ref int pos)
	{
		if (file.Length - pos < 4)
			throw new ResourceFormatException("Not a valid bitmap font file");
		int v = BinaryPrimitives.ReadInt32LittleEndian(file[pos..]);
		pos += 4;
		return v;
	}
}
