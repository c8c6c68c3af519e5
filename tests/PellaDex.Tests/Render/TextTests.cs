using PellaDex.Data.Art;
using PellaDex.Render;
using PellaDex.Render.TrueColor;

namespace PellaDex.Tests.Render;

public class TextTests
{
    /// <summary>Black at 0, white at 5, mid grey everywhere else.</summary>
    private static Palette Grey()
    {
        var colors = Enumerable.Repeat(new Rgb(128, 128, 128), 256).ToArray();
        colors[0] = new Rgb(0, 0, 0);
        colors[5] = new Rgb(255, 255, 255);
        return new Palette(colors);
    }

    [Fact]
    public void BitmapFontFromSheetsMeasuresAndDrawsAlignedShadowedAndOutlined()
    {
        var fonts = new FontLibrary(TestFonts.Sheets());
        var font = fonts.ForIndex(0);
        Assert.Equal(7, font.LineHeight);
        Assert.Equal(5, font.AscentFor(0));
        Assert.Equal(8, font.Measure("AB"));
        Assert.Equal(10, font.Measure("AB", 1));

        // Right-aligned at 20: "AB" is 8 wide, so 'A' starts at 12; its ink is 3 wide, 5 high, from
        // the baseline 10 up. The shadow (colour 7) shows one pixel down and right of it.
        var frame = new Framebuffer(40, 20);
        font.Draw(frame, "AB", 20, 10, 0, TextAlign.Right, 9, 7);
        byte At(int x, int y) => frame.Pixels[y * 40 + x];
        Assert.Equal(9, At(12, 5));
        Assert.Equal(9, At(14, 9));
        Assert.Equal(0, At(15, 5));
        Assert.Equal(0, At(11, 5));
        Assert.Equal(7, At(15, 10));
        Assert.Equal(0, At(12, 4));

        // Centred on 20 with an outline that keeps the colours: a black ring around light text
        // on grey, none around black text.
        frame.Palette = Grey();
        frame.Clear(3);
        fonts.Settings.Outline = TextOutline.KeepColors;
        font.Draw(frame, "A", 20, 10, 0, TextAlign.Center, 5);
        Assert.Equal(5, At(18, 5));
        Assert.Equal(0, At(17, 5));
        Assert.Equal(0, At(18, 4));
        frame.Clear(3);
        font.Draw(frame, "A", 20, 10, 0, TextAlign.Center, 0);
        Assert.Equal(3, At(17, 5));

        // The canvas draws the same glyphs, scaled, with the outline ring behind them.
        var canvas = new Canvas(40, 30);
        canvas.DrawText(font, "A", 4, 20, Color.Rgb(230, 40, 40), scale: 2);
        Assert.Equal(Color.Rgb(230, 40, 40), new Color(canvas.Pixels[10 * 40 + 4]));
        Assert.Equal(Color.Rgb(230, 40, 40), new Color(canvas.Pixels[19 * 40 + 9]));
        Assert.Equal(Color.Black, new Color(canvas.Pixels[10 * 40 + 3]));
        Assert.Equal(0u, canvas.Pixels[10 * 40 + 1]);
    }

    [Fact]
    public void ModernFaceMeasuresAndDrawsAlignedWithOutline()
    {
        var settings = new TextSettings { Modern = TestFonts.Modern(), Mode = TextMode.Modern };
        // Capitals 7 high need 10 pixels em: 'I' advances 5, the bar covers x 1 to 4 and 7 rows up.
        var font = BitmapText.ModernOnly(settings, 7);
        Assert.Equal(10, font.Measure("II"));
        Assert.Equal(8, font.AscentFor(0));
        Assert.Equal(10, font.LineHeight);
        // At scale 2 the face is set at 20 pixels, so the measure in unscaled pixels stays 10.
        Assert.Equal(10, font.MeasureDrawn("II", false, 2));

        var frame = new Framebuffer(40, 30);
        font.Draw(frame, "I I", 30, 20, 0, TextAlign.Right, 5);
        // "I I" is 13 wide, so the pen starts at 17: bars at 18-20 and, from the pen at 24.5
        // rounded to even, 25-27, rows 13 to 19.
        byte At(int x, int y) => frame.Pixels[y * 40 + x];
        Assert.Equal(5, At(18, 15));
        Assert.Equal(5, At(27, 19));
        Assert.Equal(0, At(23, 15));
        Assert.Equal(0, At(28, 15));
        Assert.Equal(0, At(18, 12));

        // White outline mode: white letters over a black ring.
        settings.Outline = TextOutline.White;
        var canvas = new Canvas(40, 30);
        canvas.DrawText(font, "I", 10, 20, Color.Rgb(255, 0, 0));
        Assert.Equal(Color.White, new Color(canvas.Pixels[15 * 40 + 12]));
        Assert.Equal(Color.Black, new Color(canvas.Pixels[15 * 40 + 10]));
        Assert.Equal(0u, canvas.Pixels[15 * 40 + 8]);
    }

    [Fact]
    public void BitmapFontFallsBackWithoutTheModernFaceOrAGlyph()
    {
        var fonts = new FontLibrary(TestFonts.Sheets());
        var font = fonts.ForIndex(0);
        // No modern face is in the folder, so the modern mode keeps the bitmap glyphs.
        fonts.Settings.Mode = TextMode.Modern;
        Assert.Null(fonts.Settings.Modern);
        Assert.Equal(8, font.Measure("AB"));
        // A character past Windows-1252 is set as '?'; one the font lacks takes no room.
        Assert.Equal(font.Measure("?"), font.Measure("\u4e00"));
        Assert.Equal(0, font.Measure("\u00e9"));
    }
}
