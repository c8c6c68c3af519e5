using System.Globalization;
using System.Text;
using PellaDex.Data.Art;
using PellaDex.Data.Png;
using PellaDex.Data.Text;

namespace PellaDex.Data.Import;

/// <summary>
/// Turns the game's bitmap fonts into sheet images: one image per size holding every glyph side by side, with the map from glyph code to place in TOML beside it.
/// </summary>
public static class FontImporter
{
    /// <summary>The folder the sheets go into, under the output folder.</summary>
    public const string FontFolder = "fonts";

    /// <summary>The sheet's two colours: black for index 0, white for index 1.</summary>
    private static readonly Rgb[] _palette = [new(0, 0, 0), new(255, 255, 255)];

    /// <summary>Glyphs per sheet row.</summary>
    private const int Columns = 16;

    /// <summary>
    /// Writes every <c>pft</c> font in the game folder as sheet images and a TOML map each, returning how many font files were converted.
    /// </summary>
    public static int ImportAll(string gameFolder, string outFolder)
    {
        string dir = Directory.CreateDirectory(Path.Combine(outFolder, FontFolder)).FullName;

        int count = 0;
        // Sorted ordinally so the files go through in the same order on every platform, whatever
        // order the file system lists them in.
        foreach (string path in Directory.GetFiles(Path.Combine(gameFolder, "Data"), "pft*").Order(StringComparer.Ordinal))
        {
            string name = Path.GetFileName(path);
            var font = BitmapFont.Parse(File.ReadAllBytes(path));

            var toml = new StringBuilder();
            toml.Append(CultureInfo.InvariantCulture, $"# Glyph sheets converted from Data/{name}.\n\n");

            // Either size may be absent. WriteSet skips a null one, so that size's table is left
            // out of the TOML.
            WriteSet(font.Regular, "regular", name, dir, toml);
            WriteSet(font.Bold, "bold", name, dir, toml);

            File.WriteAllText(Path.Combine(dir, name + ".toml"), toml.ToString());
            count++;
        }

        return count;
    }

    /// <summary>
    /// Lays one size's glyphs out as a single indexed image — the width of the widest glyph, the longest glyph's height, sixteen per row — and records each one's place and metrics in the same order the file holds them.
    /// </summary>
    private static void WriteSet(GlyphSet? set, string label, string name, string dir, StringBuilder toml)
    {
        if (set is null) return;

        // Max(1, …) keeps a set whose glyphs all have zero width from giving zero-width cells.
        int gw = Math.Max(1, set.Glyphs.Max(g => g.Width)) + 1; // +1: a gap between glyphs, so the sheet shows where one ends
        int gh = Math.Max(1, set.Glyphs.Max(g => g.Rows));
        // Rounds up. For example, 95 glyphs at 16 per row need 6 rows.
        int rows = (set.Glyphs.Count + Columns - 1) / Columns;

        // For example, a widest glyph of 7 gives cells 8 wide and a sheet 128 pixels wide.
        int w = gw * Columns;
        int h = gh * rows;
        var pixels = new byte[w * h];

        string file = name + "-" + label + ".png";
        toml.Append(CultureInfo.InvariantCulture, $"[{label}]\n");
        toml.Append(CultureInfo.InvariantCulture, $"sheet = \"{file}\"\nfirst = {set.First}\nlast = {set.Last}\n");
        toml.Append("metrics = [").Append(string.Join(", ", set.Metrics)).Append("]\n\n");

        for (int i = 0; i < set.Glyphs.Count; i++)
        {
            var glyph = set.Glyphs[i];
            // Glyphs fill rows left to right. Glyph 17 lands in column 1 of row 1, at x = gw and y
            // = gh.
            int cell = i % Columns * gw;
            int top = i / Columns * gh;
            for (int y = 0; y < glyph.Rows; y++)
                for (int x = 0; x < glyph.Width; x++)
                    if (glyph.IsSet(x, y)) pixels[(top + y) * w + cell + x] = 1;

            toml.Append(CultureInfo.InvariantCulture, $"[[{label}.glyph]]\ncode = {glyph.Code}\nx = {cell}\ny = {top}\nwidth = {glyph.Width}\nrows = {glyph.Rows}\n\n");
        }

        using var stream = File.Create(Path.Combine(dir, file));
        PngWriter.Write(stream, new IndexedImage(w, h, pixels, _palette, [0, 255]));
    }
}
