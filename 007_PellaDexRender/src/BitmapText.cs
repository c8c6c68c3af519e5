namespace PellaDex.Render;

using PellaDex.Data.Png;
using PellaDex.Data.Toml;
using PellaDex.Render.Fonts;

/// <summary>One of the game's bitmap fonts, read from the glyph sheets the importer writes: a regular and a bold set, drawn into the framebuffer or as ink for the canvas. Where the text settings ask for the modern face and one is loaded, text is set in it instead at a size that gives its capitals the bitmap font's height.</summary>
public sealed class BitmapText
{
    /// <summary>One set: the sheet's pixels (index 1 is ink), where each glyph sits on it, and the set's metrics as the font file gave them.</summary>
    private sealed record Face(byte[] Sheet, int Stride, Dictionary<int, (int X, int Y, int Width, int Rows)> Glyphs, IReadOnlyList<int> Metrics);

    private readonly Face? _regular, _bold;

    /// <summary>The capital height a modern-only font is set at; zero for a bitmap font.</summary>
    private readonly int _capitals;

    /// <summary>Bitmap glyphs as canvas ink, by code, scale and weight, made once.</summary>
    private readonly Dictionary<(int, int, bool), byte[]> _ink = [];

    private BitmapText(Face? regular, Face? bold, int capitals)
    {
        _regular = regular;
        _bold = bold;
        _capitals = capitals;
    }

    /// <summary>The text-mode settings this font follows; a font library hands all its fonts one object.</summary>
    public TextSettings? Settings { get; set; }

    /// <summary>Read a font from the TOML map FontImporter writes, its sheets beside it. A set missing from the map falls back to the other.</summary>
    public static BitmapText Load(string path)
    {
        var root = TomlReader.Parse(File.ReadAllText(path));
        var folder = Path.GetDirectoryName(path) ?? "";
        return new BitmapText(Read(root, "regular", folder), Read(root, "bold", folder), 0);
    }

    /// <summary>A font with no bitmap sets: always the modern face of the settings, its capitals the given number of pixels high.</summary>
    public static BitmapText ModernOnly(TextSettings settings, int size) => new(null, null, size) { Settings = settings };

    private static Face? Read(Dictionary<string, object> root, string label, string folder)
    {
        if (!root.TryGetValue(label, out var value) || value is not Dictionary<string, object> set) return null;
        var sheet = PngReader.Read(File.ReadAllBytes(Path.Combine(folder, TomlReader.String(set, "sheet"))));
        var glyphs = new Dictionary<int, (int, int, int, int)>();
        foreach (var glyph in TomlReader.Tables(set, "glyph"))
            glyphs[TomlReader.Int(glyph, "code")] = (TomlReader.Int(glyph, "x"), TomlReader.Int(glyph, "y"),
                TomlReader.Int(glyph, "width"), TomlReader.Int(glyph, "rows"));
        var metrics = set.TryGetValue("metrics", out var list) && list is List<object> items
            ? items.Select(m => (int)(long)m).ToArray() : [];
        return new Face(sheet.Pixels, sheet.Width, glyphs, metrics);
    }

    /// <summary>Whether a colour is dark enough that the 'keep colours' outline leaves it without one.</summary>
    public static bool IsDark(byte r, byte g, byte b) =>
        // The same 2, 4, 3 channel weights the framebuffer matches colours with; below a quarter of
        // full brightness counts as dark.
        2 * r + 4 * g + 3 * b < 9 * 64;

    /// <summary>Style bit 0 picks the bold set.</summary>
    private static bool Bold(int style) => (style & 1) != 0;

    private Face? For(bool bold) => bold ? _bold ?? _regular : _regular ?? _bold;

    /// <summary>The modern face when it sets this font's text: always for a modern-only font, else in the modern mode when the face is loaded.</summary>
    private ModernFont? Modern => Settings?.Modern is { } modern && (_capitals > 0 || Settings.Mode == TextMode.Modern) ? modern : null;

    /// <summary>The modern face's size in pixels em at a scale.</summary>
    private int EmSize(ModernFont modern, bool bold, int scale) =>
        modern.SizeForCapitals(_capitals > 0 ? _capitals : BitmapAscent(bold)) * scale;

    /// <summary>Windows-1252 codes; anything past it draws as '?'.</summary>
    private static int Code(char c) => c <= 255 ? c : '?';

    /// <summary>The height of the tallest glyph of a set, the metrics' stand-in when a set has none.</summary>
    private static int Rows(Face? face) => face is null || face.Glyphs.Count == 0 ? 0 : face.Glyphs.Values.Max(g => g.Rows);

    /// <summary>The regular set's first metric is the line height, its second the regular ascent; the bold set's one metric its ascent.</summary>
    private int BitmapAscent(bool bold)
    {
        if (bold && _bold is { Metrics.Count: > 0 }) return _bold.Metrics[0];
        if (_regular is { Metrics.Count: > 1 }) return _regular.Metrics[1];
        return Rows(For(bold));
    }

    /// <summary>The distance from one line's top to the next's.</summary>
    public int LineHeight => DrawnLineHeight(1);

    /// <summary>How far a style's glyphs reach above the baseline.</summary>
    public int AscentFor(int style) => DrawnAscent(Bold(style), 1);

    /// <summary>The width of a line in a style, in pixels at scale one.</summary>
    public int Measure(string text, int style = 0) => MeasureDrawn(text, Bold(style), 1);

    /// <summary>The width of a line drawn at a scale, in unscaled pixels rounded up: the modern face is set at the scaled size, so it need not be the width at scale one times the scale.</summary>
    public int MeasureDrawn(string text, bool bold, int scale)
    {
        if (Modern is { } modern) return (modern.Measure(text, EmSize(modern, bold, scale), bold) + scale - 1) / scale;
        if (For(bold) is not { } face) return 0;
        int width = 0;
        foreach (char c in text)
            if (face.Glyphs.TryGetValue(Code(c), out var glyph)) width += glyph.Width;
        return width;
    }

    /// <summary>The line height at a scale, in unscaled pixels rounded up.</summary>
    public int DrawnLineHeight(int scale)
    {
        if (Modern is { } modern)
        {
            int size = EmSize(modern, false, scale);
            return (modern.Ascent(size, false) + modern.Descent(size, false) + scale - 1) / scale;
        }
        return _regular is { Metrics.Count: > 0 } ? _regular.Metrics[0] : Math.Max(Rows(_regular), Rows(_bold));
    }

    /// <summary>The ascent at a scale, in unscaled pixels rounded up.</summary>
    public int DrawnAscent(bool bold, int scale)
    {
        if (Modern is { } modern) return (modern.Ascent(EmSize(modern, bold, scale), bold) + scale - 1) / scale;
        return BitmapAscent(bold);
    }

    /// <summary>The ink of a line for the canvas: y is the baseline, and both it and the glyphs are in canvas pixels, bitmap glyphs enlarged by the scale.</summary>
    public IReadOnlyList<InkGlyph> Glyphs(string text, int x, int y, int scale, bool bold)
    {
        var ink = new List<InkGlyph>();
        if (Modern is { } modern)
        {
            int size = EmSize(modern, bold, scale);
            // Advances add up unrounded, so the glyphs keep the spacing Measure gives.
            float pen = x;
            foreach (char c in text)
            {
                var glyph = modern.Glyph(c, size, bold);
                if (glyph.Width > 0) ink.Add(new InkGlyph(glyph.Coverage, glyph.Width, glyph.Height, (int)MathF.Round(pen) + glyph.Left, y - glyph.Top));
                pen += glyph.Advance;
            }
            return ink;
        }
        if (For(bold) is not { } face) return ink;
        int top = y - BitmapAscent(bold) * scale;
        foreach (char c in text)
        {
            if (!face.Glyphs.TryGetValue(Code(c), out var g)) continue;
            if (g.Width > 0 && g.Rows > 0)
            {
                if (!_ink.TryGetValue((Code(c), scale, bold), out var coverage))
                {
                    // Each sheet pixel becomes a scale-by-scale block of full coverage.
                    coverage = new byte[g.Width * scale * g.Rows * scale];
                    for (int row = 0; row < g.Rows * scale; row++)
                        for (int column = 0; column < g.Width * scale; column++)
                            if (face.Sheet[(g.Y + row / scale) * face.Stride + g.X + column / scale] == 1)
                                coverage[row * g.Width * scale + column] = 255;
                    _ink[(Code(c), scale, bold)] = coverage;
                }
                ink.Add(new InkGlyph(coverage, g.Width * scale, g.Rows * scale, x, top));
            }
            x += g.Width * scale;
        }
        return ink;
    }

    /// <summary>The outline behind a glyph: its ink grown by the margin on every side, so the result is 2 × margin wider and taller.</summary>
    public byte[] Ring(InkGlyph glyph, int margin) => Outline.Grow(glyph.Coverage, glyph.Width, glyph.Height, margin);

    /// <summary>Draw a line into the framebuffer with its baseline at y: left of, centred on or ending at x by the alignment, in a palette colour, over a shadow one pixel down and right unless the shadow colour is 0, outlined as the text settings say.</summary>
    public void Draw(Framebuffer target, string text, int x, int y, int style = 0, int align = TextAlign.Left,
        byte color = (byte)FontColor.Standard, byte shadow = 0)
    {
        bool bold = Bold(style);
        x -= align switch { TextAlign.Center => Measure(text, style) / 2, TextAlign.Right => Measure(text, style), _ => 0 };
        var outline = Settings?.Outline ?? TextOutline.None;
        if (outline == TextOutline.Shadow && shadow == 0) shadow = target.Nearest(0, 0, 0);
        if (shadow != 0) Ink(target, text, x + 1, y + 1, bold, shadow);
        var rgb = target.Palette?.Colors[color];
        if (outline is TextOutline.KeepColors or TextOutline.White && !(outline == TextOutline.KeepColors && rgb is { } c && IsDark(c.R, c.G, c.B)))
        {
            // The ring sits one palette pixel around the glyphs, under their ink.
            byte black = target.Nearest(0, 0, 0);
            foreach (var glyph in Glyphs(text, x * target.Scale, y * target.Scale, target.Scale, bold))
                target.DrawCoverage(Ring(glyph, 1), glyph.Width + 2, glyph.Height + 2, glyph.X - 1, glyph.Y - 1, black);
            if (outline == TextOutline.White) color = target.Nearest(255, 255, 255);
        }
        Ink(target, text, x, y, bold, color);
    }

    /// <summary>The glyphs alone in one colour: bitmap sets straight from the sheet, the modern face blended at the surface's resolution.</summary>
    private void Ink(Framebuffer target, string text, int x, int y, bool bold, byte color)
    {
        if (Modern is not null || For(bold) is not { } face)
        {
            foreach (var glyph in Glyphs(text, x * target.Scale, y * target.Scale, target.Scale, bold))
                target.DrawCoverage(glyph.Coverage, glyph.Width, glyph.Height, glyph.X, glyph.Y, color);
            return;
        }
        int top = y - BitmapAscent(bold);
        foreach (char c in text)
        {
            if (!face.Glyphs.TryGetValue(Code(c), out var g)) continue;
            target.DrawMask(face.Sheet, face.Stride, g.X, g.Y, g.Width, g.Rows, x, top, color);
            x += g.Width;
        }
    }
}
