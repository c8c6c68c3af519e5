/*
 * Round-trips PngWriter output through PngReader: an 8-bit paletted image with a partial
 * transparency table comes back unchanged. A file with one flipped bit, and an RGBA file written
 * by WriteRgba, are both refused with InvalidDataException.
 */
using PellaDex.Data.Art;
using PellaDex.Data.Png;

namespace PellaDex.Tests.Data;

public class PngTests
{
    /// <summary>A paletted picture written and read back is the same picture, transparency table included.</summary>
    [Fact]
    public void PalettedRoundTrip()
    {
        Rgb[] palette = [.. Enumerable.Range(0, 256).Select(i => new Rgb((byte)i, (byte)(255 - i), 7))];
        byte[] pixels = [.. Enumerable.Range(0, 5 * 3).Select(i => (byte)(i * 17))];
        var stream = new MemoryStream();
        // The alpha table has two entries, fewer than the 256 palette colours, and is read back at
        // that length.
        PngWriter.Write(stream, new IndexedImage(5, 3, pixels, palette, [255, 0]));

        var back = PngReader.Read(stream.ToArray());

        Assert.Equal((5, 3), (back.Width, back.Height));
        Assert.Equal(pixels, back.Pixels);
        Assert.Equal(palette, back.Palette);
        Assert.Equal([255, 0], back.Alpha);
    }

    /// <summary>A damaged chunk, and an RGBA screenshot, are not pictures the reader takes.</summary>
    [Fact]
    public void RefusesWhatItCannotRead()
    {
        var stream = new MemoryStream();
        PngWriter.Write(stream, new IndexedImage(1, 1, [0], [new Rgb(1, 2, 3)], []));
        byte[] damaged = stream.ToArray();
        // Flips one bit 20 bytes from the end, just before the 12-byte IEND chunk that closes
        // every PNG, so the chunk ahead of it no longer matches its CRC.
        damaged[^20] ^= 1;
        var rgba = new MemoryStream();
        PngWriter.WriteRgba(rgba, 2, 1, [1, 2, 3, 255, 4, 5, 6, 0]);

        Assert.StartsWith("Not a PNG file this reader understands: chunk", Assert.Throws<InvalidDataException>(() => PngReader.Read(damaged)).Message);
        Assert.Equal("Not a PNG file this reader understands: not an 8-bit paletted image",
            Assert.Throws<InvalidDataException>(() => PngReader.Read(rgba.ToArray())).Message);
    }
}
