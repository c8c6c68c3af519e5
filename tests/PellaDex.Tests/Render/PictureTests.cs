using PellaDex.Data.Art;
using PellaDex.Data.Png;
using PellaDex.Render;
using PellaDex.Ui;

namespace PellaDex.Tests.Render;

public class PictureTests
{
    private static void Png(string path, int width, int height, byte[] pixels)
    {
        var palette = Enumerable.Range(0, 256).Select(i => new Rgb((byte)i, (byte)i, (byte)i)).ToArray();
        using var stream = File.Create(path);
        PngWriter.Write(stream, new IndexedImage(width, height, pixels, palette, []));
    }

    [Fact]
    public void PicturesLoadFromPalettedPngsAndDrawIntoTheFramebuffer()
    {
        string folder = Directory.CreateTempSubdirectory("pelladex-pictures").FullName;
        string hd = Directory.CreateDirectory(Path.Combine(folder, "hd")).FullName;
        // A 2x2 picture whose top-right pixel is the see-through index 1, and its 4x4 twin in 9.
        Png(Path.Combine(folder, "7.png"), 2, 2, [20, 1, 30, 40]);
        Png(Path.Combine(hd, "7.png"), 4, 4, Enumerable.Repeat((byte)9, 16).ToArray());
        var pictures = new PictureLibrary(folder, hd);

        Assert.Null(pictures.Get(8));
        var sprite = pictures.Get(7)!;
        Assert.Same(sprite, pictures.Get(7));
        Assert.Equal((2, 2), (sprite.Width, sprite.Height));

        var frame = new Framebuffer(4, 4);
        frame.Clear(5);
        frame.Draw(sprite, 1, 1);
        Assert.Equal(new byte[] { 5, 5, 5, 5, 5, 20, 5, 5, 5, 30, 40, 5, 5, 5, 5, 5 }, frame.Pixels);

        // The HD surface draws the twin one to one in palette pixels.
        var staging = new Framebuffer(4, 4, 2);
        staging.Draw(sprite, 1, 1);
        Assert.Equal(9, staging.Pixels[2 * 8 + 2]);
        Assert.Equal(9, staging.Pixels[5 * 8 + 5]);
        Assert.Equal(0, staging.Pixels[6 * 8 + 6]);
    }

    [Fact]
    public void ClassicPlacementFitsTheSurfaceAndMapsPointsBack()
    {
        // Wider than 4:3: bars left and right, scale 2.
        var wide = ClassicPlacement.For(1920, 1080, 640, 480);
        Assert.Equal(new ClassicPlacement(240, 0, 1440, 1080, 2), wide);
        Assert.Equal((0, 0), wide.ToClassic(240, 0, 640, 480));
        Assert.Equal((639, 479), wide.ToClassic(1679, 1079, 640, 480));
        Assert.Equal((-1, 0), wide.ToClassic(239, 0, 640, 480));
        // Taller: bars top and bottom. Smaller than the surface: scale stays one.
        Assert.Equal(new ClassicPlacement(0, 60, 640, 480, 1), ClassicPlacement.For(640, 600, 640, 480));
        Assert.Equal(new ClassicPlacement(0, 0, 320, 240, 1), ClassicPlacement.For(320, 240, 640, 480));
    }

    [Fact]
    public void RepeatedRowsFillTheSmoothColumnsWithTheirCommonestColour()
    {
        // Four columns over two rows, repeated to four rows; column 2 alone (one wide) is smoothed.
        var sprite = new Sprite(4, 2, [20, 30, 50, 70, 20, 30, 60, 80]);
        var layout = new WideLayout([], [], [(0, 2)], RepeatRows: true, SmoothColumns: [(2, 1)]);
        var frame = new Framebuffer(4, 4);
        WideDraw.Draw(frame, sprite, 0, 0, layout, 0, 2);
        Assert.Equal(new byte[] { 20, 30, 50, 70, 20, 30, 50, 80, 20, 30, 50, 70, 20, 30, 50, 80 }, frame.Pixels);
    }
}
