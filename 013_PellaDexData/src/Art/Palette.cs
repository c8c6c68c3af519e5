using System.Buffers.Binary;
using PellaDex.Data.Resources;

namespace PellaDex.Data.Art;

// A colour table of the sort the game's pictures are drawn with: 256
// three-byte colours with a four-byte resource class of their own in front.
public sealed class Palette
{
    public const int Size = 256;
    /// <summary>
    /// 4 + 3 * 256 = 772 bytes; anything after them is ignored.
    /// </summary>
    private const int BodyLength = 4 + 3 * Size;

    private readonly Rgb[] _colors;

    public Palette(Rgb[] colors)
    {
        if (colors.Length != Size)
            throw new ArgumentException(string.Format(Strings.BadPaletteSize, colors.Length), nameof(colors));
        _colors = colors;
    }

    public Rgb this[int index] => _colors[index];

    public IReadOnlyList<Rgb> Colors => _colors;

    public static Palette Parse(ReadOnlySpan<byte> body)
    {
        // The length is checked first, so reading the class id always has its four bytes.
        if (body.Length < BodyLength
            || BinaryPrimitives.ReadInt32LittleEndian(body) != ClassIds.Palette)
            throw new ResourceFormatException(Strings.BadPalette);

        var colors = new Rgb[Size];
        for (int i = 0; i < Size; i++)
        {
            int at = 4 + i * 3;
            // The bytes are read in R, G, B order.
            colors[i] = new Rgb(body[at], body[at + 1], body[at + 2]);
        }

        return new Palette(colors);
    }
}
