/*
 * Turns a picture resource body into a bounding box and a flat array of palette indexes. Parse
 * checks the class word and the header, then reads one row-start offset per row, and DecodeRow
 * expands each row's run-encoded bytes into that row's slice of the pixel array. The constructor
 * requires the pixel count to equal width times height, so every Picture, parsed or built
 * directly, keeps that rule.
 */
using System.Buffers.Binary;
using PellaDex.Data.Resources;

namespace PellaDex.Data.Art;

// A sprite of the sort the game's pictures are made of: a bounding box, a
// table of where each row starts and the pixels themselves in the game's own
// run encoding — a byte of 192 or above counts and repeats the byte after it.
public sealed class Picture
{
    public const byte Transparent = 1;

    public int Left { get; }
    public int Top { get; }
    public int Width { get; }
    public int Height { get; }

    // Width times Height palette indexes, row after row.
    public byte[] Pixels { get; }

    private const int HeaderSize = 24;
    private const int RunFlag = 0xC0;

    public Picture(int left, int top, int width, int height, byte[] pixels)
    {
        if (width < 0 || height < 0 || pixels.Length != width * height)
            throw new ArgumentException(Strings.BadPictureSize, nameof(pixels));
        Left = left;
        Top = top;
        Width = width;
        Height = height;
        Pixels = pixels;
    }

    public static Picture Parse(ReadOnlySpan<byte> body)
    {
        if (body.Length < HeaderSize
            || BinaryPrimitives.ReadInt32LittleEndian(body) != ClassIds.Picture)
            throw new ResourceFormatException(Strings.BadPicture);

        int left = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
        int top = BinaryPrimitives.ReadInt32LittleEndian(body[8..]);
        int right = BinaryPrimitives.ReadInt32LittleEndian(body[12..]);
        int bottom = BinaryPrimitives.ReadInt32LittleEndian(body[16..]);
        int data = BinaryPrimitives.ReadInt32LittleEndian(body[20..]);

        // Right and bottom are exclusive edges: a box from left 10 to right 14 gives a width of 4.
        int width = right - left, height = bottom - top;
        // The sizes are added in long arithmetic, so a huge height or data length cannot wrap
        // around and pass the check. The pixel count is capped at Array.MaxLength before the array
        // is allocated.
        if (width < 0 || height < 0 || data < 0
            || HeaderSize + 4L * height + data > body.Length
            || (long)width * height > Array.MaxLength)
            throw new ResourceFormatException(Strings.BadPicture);

        var offsets = body.Slice(HeaderSize, 4 * height);
        var bytes = body.Slice(HeaderSize + 4 * height, data);
        var pixels = new byte[width * height];

        for (int row = 0; row < height; row++)
        {
            // Each offset counts from the start of the run data, not from the body, and rows may
            // begin anywhere in it.
            int pos = BinaryPrimitives.ReadInt32LittleEndian(offsets.Slice(4 * row));
            DecodeRow(bytes, pos, pixels.AsSpan(row * width, width));
        }

        return new Picture(left, top, width, height, pixels);
    }

    private static void DecodeRow(ReadOnlySpan<byte> data, int pos, Span<byte> row)
    {
        int x = 0;
        while (x < row.Length)
        {
            // The unsigned compare also rejects a negative offset read from the table.
            if ((uint)pos >= (uint)data.Length)
                throw new ResourceFormatException(Strings.BadPicture);

            // A byte below 192 is one pixel of that index. A byte of 192 or more is a count (the
            // byte minus 192) for the byte after it, so C3 07 gives three pixels of index 7, and
            // an index of 192 or more can only be written as a run, such as C1 C8.
            int run = 1;
            if (data[pos] >= RunFlag)
            {
                run = data[pos] - RunFlag;
                if (++pos >= data.Length)
                    throw new ResourceFormatException(Strings.BadPicture);
            }

            // A count of zero (a run byte of exactly 192) is rejected, as is any run that would
            // spill past the row's end into the next row.
            if (run == 0 || x + run > row.Length)
                throw new ResourceFormatException(Strings.BadPicture);

            row.Slice(x, run).Fill(data[pos]);
            pos++;
            x += run;
        }
    }
}
