using System.Buffers.Binary;
using System.IO.Compression;

namespace PellaDex.Data.Png;

/// <summary>Writes PNG files: 8-bit paletted ones for the imported pictures, and 8-bit RGBA ones for
/// screenshots.</summary>
public static class PngWriter
{
    private static ReadOnlySpan<byte> Signature => [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>PNG's colour types.</summary>
    private const byte Paletted = 3, Rgba = 6;

    /// <summary>A PLTE chunk holds at most 256 colours, and tRNS no more entries than that.</summary>
    private const int MaxColors = 256;

    public static void Write(Stream stream, IndexedImage image)
    {
        int colors = Math.Min(image.Palette.Count, MaxColors);
        var plte = new byte[3 * colors];
        for (int i = 0; i < colors; i++)
        {
            plte[3 * i] = image.Palette[i].R;
            plte[3 * i + 1] = image.Palette[i].G;
            plte[3 * i + 2] = image.Palette[i].B;
        }

        stream.Write(Signature);
        Chunk(stream, "IHDR", Header(image.Width, image.Height, Paletted));
        Chunk(stream, "PLTE", plte);
        if (image.Alpha.Count > 0)
            Chunk(stream, "tRNS", image.Alpha.Take(Math.Min(colors, image.Alpha.Count)).ToArray());
        Chunk(stream, "IDAT", Deflate(image.Pixels, image.Width, image.Height, 1));
        Chunk(stream, "IEND", []);
    }

    /// <summary>Four bytes a pixel, red first and alpha last.</summary>
    public static void WriteRgba(Stream stream, int width, int height, ReadOnlySpan<byte> rgba)
    {
        stream.Write(Signature);
        Chunk(stream, "IHDR", Header(width, height, Rgba));
        Chunk(stream, "IDAT", Deflate(rgba, width, height, 4));
        Chunk(stream, "IEND", []);
    }

    private static byte[] Header(int width, int height, byte colorType)
    {
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = colorType;
        // Bytes 10 to 12: deflate, the one filter method, no interlace.
        return header;
    }

    /// <summary>The rows, each after a filter byte of 0 (none), in a zlib stream.</summary>
    private static byte[] Deflate(ReadOnlySpan<byte> pixels, int width, int height, int bytesPerPixel)
    {
        int row = width * bytesPerPixel;
        var output = new MemoryStream();
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
        {
            for (int y = 0; y < height; y++)
            {
                zlib.WriteByte(0);
                zlib.Write(pixels.Slice(y * row, row));
            }
        }
        return output.ToArray();
    }

    private static void Chunk(Stream stream, string type, byte[] data)
    {
        Span<byte> head = stackalloc byte[8];
        BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        for (int i = 0; i < 4; i++)
            head[4 + i] = (byte)type[i];
        stream.Write(head);
        stream.Write(data);
        Span<byte> crc = stackalloc byte[4];
        // The CRC covers the type and the data, not the length.
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32.Append(Crc32.Compute(head[4..]), data));
        stream.Write(crc);
    }
}
