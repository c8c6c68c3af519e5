/*
 * Turns a PNG file held in memory into an IndexedImage. Read walks the chunks in order, checking
 * each one's length and CRC. It keeps the IHDR size, the palette and the tRNS alphas, and joins
 * the data of every IDAT chunk into one stream. At IEND it passes that stream to Unfilter, which
 * inflates it and undoes each row's filter. Chunk types it does not know are passed over, and
 * every failure is raised through Bad.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using PellaDex.Data.Art;

namespace PellaDex.Data.Png;

/// <summary>Reads back the PNGs the importer writes: 8-bit paletted, not interlaced, any of PNG's
/// five row filters.</summary>
public static class PngReader
{
    public static IndexedImage Read(byte[] file)
    {
        ReadOnlySpan<byte> signature = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];
        if (file.Length < 8 || !file.AsSpan(0, 8).SequenceEqual(signature))
            throw Bad("no PNG signature");

        int width = 0, height = 0;
        Rgb[]? palette = null;
        byte[] alpha = [];
        var idat = new MemoryStream();
        int at = 8;
        while (true)
        {
            // Besides its data, each chunk needs twelve bytes: four of length, four of type and
            // four of CRC. A 13-byte IHDR therefore takes 25 bytes.
            if (file.Length - at < 12)
                throw Bad("the file ends inside a chunk");
            int length = BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(at));
            if (length < 0 || file.Length - at - 12 < length)
                throw Bad("the file ends inside a chunk");
            string type = Encoding.ASCII.GetString(file, at + 4, 4);
            var data = file.AsSpan(at + 8, length);
            // The CRC covers the type and the data but not the length, so it is taken from four
            // bytes past the chunk's start.
            if (Crc32.Compute(file.AsSpan(at + 4, 4 + length)) != BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(at + 8 + length)))
                throw Bad($"chunk {type} fails its checksum");
            at += 12 + length;

            switch (type)
            {
                case "IHDR":
                    if (length != 13)
                        throw Bad("bad IHDR");
                    width = BinaryPrimitives.ReadInt32BigEndian(data);
                    height = BinaryPrimitives.ReadInt32BigEndian(data[4..]);
                    // Byte 8 is the bit depth and byte 9 the colour type, where 3 means paletted.
                    // Byte 12 is the interlace method.
                    if (data[8] != 8 || data[9] != 3)
                        throw Bad("not an 8-bit paletted image");
                    if (data[12] != 0)
                        throw Bad("interlaced");
                    if (width <= 0 || height <= 0)
                        throw Bad("bad size");
                    break;
                case "PLTE":
                    palette = new Rgb[length / 3];
                    for (int i = 0; i < palette.Length; i++)
                        palette[i] = new Rgb(data[3 * i], data[3 * i + 1], data[3 * i + 2]);
                    break;
                case "tRNS":
                    alpha = data.ToArray();
                    break;
                case "IDAT":
                    // The image data may be split over several IDAT chunks; joined, they make one
                    // zlib stream.
                    idat.Write(data);
                    break;
                case "IEND":
                    if (width == 0)
                        throw Bad("no IHDR");
                    if (palette is null)
                        throw Bad("no palette");
                    // The stream is rewound so the decompressor reads the joined data from its
                    // start. Chunks after IEND are never looked at.
                    idat.Position = 0;
                    return new IndexedImage(width, height, Unfilter(idat, width, height), palette, alpha);
            }
        }
    }

    /// <summary>Inflates the rows and undoes each one's filter against the row above.</summary>
    private static byte[] Unfilter(Stream idat, int width, int height)
    {
        // checked turns a width times height beyond int's range into an OverflowException rather
        // than a wrong buffer size.
        var pixels = new byte[checked(width * height)];
        var previous = new byte[width];
        var row = new byte[width];
        using var zlib = new ZLibStream(idat, CompressionMode.Decompress);
        for (int y = 0; y < height; y++)
        {
            int filter;
            try
            {
                filter = zlib.ReadByte();
                zlib.ReadExactly(row);
            }
            catch (Exception e) when (e is EndOfStreamException or InvalidDataException)
            {
                throw Bad("the image data is cut short or damaged");
            }
            for (int x = 0; x < width; x++)
            {
                // One byte a pixel, so "the pixel to the left" is the byte before.
                int a = x > 0 ? row[x - 1] : 0, b = previous[x], c = x > 0 ? previous[x - 1] : 0;
                // a, b and c are the left, upper and upper-left bytes, already unfiltered. Adding
                // the filter's prediction, modulo 256, gives back the stored index.
                row[x] += filter switch
                {
                    0 => 0,
                    1 => (byte)a,
                    2 => (byte)b,
                    3 => (byte)((a + b) / 2),
                    4 => Paeth(a, b, c),
                    _ => throw Bad($"unknown row filter {filter}"),
                };
            }
            row.CopyTo(pixels, y * width);
            (previous, row) = (row, previous);
        }
        return pixels;
    }

    private static byte Paeth(int a, int b, int c)
    {
        // Paeth picks the neighbour nearest to a + b - c, preferring a, then b, on ties. With
        // a=10, b=20, c=15, p is 15 and the distances are 5, 5 and 0, so the result is c.
        int p = a + b - c;
        int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return (byte)(pa <= pb && pa <= pc ? a : pb <= pc ? b : c);
    }

    private static InvalidDataException Bad(string reason) => new(string.Format(Strings.BadPng, reason));
}
