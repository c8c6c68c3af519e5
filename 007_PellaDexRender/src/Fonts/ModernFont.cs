using System.IO;

namespace PellaDex.Render.Fonts;

/// <summary>
/// The redrawn text: Titillium Web, read from the TrueType file, antialiased on demand. A glyph
/// exists at whatever size is asked for.
/// </summary>
public sealed class ModernFont
{
    /// <summary>Where the file sits inside the packed fonts folder.</summary>
    public const string Folder = "modern";

    /// <summary>
    /// Keyed by character, size and weight. Nothing in this class removes an entry.
    /// </summary>
    private readonly Dictionary<(char, int, bool), RasterGlyph> _glyphs = new();
    private readonly TrueTypeFont _regular;
    private readonly TrueTypeFont _bold;

    public ModernFont(TrueTypeFont regularFont, TrueTypeFont boldFont)
    {
        _regular = regularFont;
        _bold = boldFont;
    }

    /// <summary>Reads the two faces, or <c>null</c> when a file is missing.</summary>
    public static ModernFont? Load(string fontsFolder) => Load(name => Path.Combine(fontsFolder, name));

    /// <summary>
    /// Reads the two faces, given a function that finds a file by name, so a
    /// program can look a font up wherever it keeps its copy of the files.
    /// </summary>
    public static ModernFont? Load(Func<string, string> find)
    {
        string regular = find(Path.Combine(Folder, "TitilliumWeb-Regular.ttf"));
        string bold = find(Path.Combine(Folder, "TitilliumWeb-Bold.ttf"));
        // Both faces must exist, or nothing is loaded.
        return File.Exists(regular) && File.Exists(bold)
            ? new ModernFont(TrueTypeFont.Load(regular), TrueTypeFont.Load(bold))
            : null;
    }

    /// <summary>
    /// The size, in pixels em, that gives capitals roughly the height asked for, never below 4.
    /// </summary>
    public int SizeForCapitals(int pixels) => Math.Max(4,
        (int)MathF.Round(pixels / 0.69f));

    /// <summary>One antialiased glyph, rasterised at that size and kept.</summary>
    public RasterGlyph Glyph(char c, int size, bool bold)
    {
        if (_glyphs.TryGetValue((c, size, bold), out RasterGlyph? held)) return held;

        TrueTypeFont font = bold ? _bold : _regular;
        int glyph = font.GlyphFor(c);
        float scale = (float)size / font.UnitsPerEm;
        IReadOnlyList<IReadOnlyList<(float X, float Y)>> contours = font.Outline(glyph);

        RasterGlyph result;
        // A glyph with no contours, such as a space, has no pixels but still keeps its advance.
        if (contours.Count == 0) result = new RasterGlyph([], 0, 0, 0, 0, font.Advance(glyph) * scale);
        else
        {
            List<(float X, float Y)> all = contours.SelectMany(p => p).ToList();
            int left = (int)MathF.Floor(all.Min(p => p.X) * scale);
            // Bounds are rounded outward, then grown by one pixel on the right and top. Points
            // spanning x 0.3..4.2 give left 0, right 6 and width 6.
            int right = (int)MathF.Ceiling(all.Max(p => p.X) * scale) + 1;
            int top = (int)MathF.Ceiling(all.Max(p => p.Y) * scale) + 1;
            int bottom = (int)MathF.Floor(all.Min(p => p.Y) * scale);
            int width = right - left, height = top - bottom;

            // Font units, y up from the baseline; the raster wants pixels, y down from the top.
            IEnumerable<IReadOnlyList<(float X, float Y)>> onScreen = contours.Select(
                contour =>
                {
                    var points = new List<(float X, float Y)>();
                    // Font units run y up from the baseline, and the raster runs y down from the
                    // top. With scale 0.02 and top 15, a point at y 500 lands on row 15 - 10 = 5.
                    points.AddRange(contour.Select(p => (p.X * scale - left, top - p.Y * scale)));
                    return points;
                });
            result = new RasterGlyph(GlyphRasterizer.Fill(onScreen, width, height),
                width, height, left, top, font.Advance(glyph) * scale);
        }
        _glyphs[(c, size, bold)] = result;
        return result;
    }

    public int Ascent(int size, bool bold) => (int)MathF.Ceiling(
        (bold ? _bold : _regular).Ascender * size / (float)(bold ? _bold : _regular).UnitsPerEm);

    /// <summary>
    /// A negative Descender comes out as a positive depth.
    /// </summary>
    public int Descent(int size, bool bold) => (int)MathF.Ceiling(
        -(bold ? _bold : _regular).Descender * size / (float)(bold ? _bold : _regular).UnitsPerEm);

    /// <summary>
    /// Advances are summed unrounded and rounded up once, so per-glyph fractions do not pile up.
    /// Measuring also fills the glyph cache.
    /// </summary>
    public int Measure(string text, int size, bool bold) =>
        (int)MathF.Ceiling(text.Sum(c => Glyph(c, size, bold).Advance));
}
