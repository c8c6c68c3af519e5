/*
 * Converts a palette to and from JASC-PAL text: Format writes the header, the version and a count
 * of 256, then one "R G B" line per colour, and Parse reads that layout back into a Palette.
 */
using System.Globalization;
using PellaDex.Data.Art;

namespace PellaDex.Data.Import;

// JASC-PAL, the interchange format editors write.
public static class JascPalette
{
    public static string Format(Palette palette)
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("JASC-PAL\n0100\n256\n");
        foreach (var colour in palette.Colors)
        {
            builder.Append(colour.R).Append(' ').Append(colour.G).Append(' ').Append(colour.B).Append('\n');
        }
        return builder.ToString();
    }

    public static Palette Parse(string text)
    {
        // Splitting on \n into trimmed, non-empty entries accepts CRLF text and blank lines. The
        // version on the second line is not checked, and any lines past the count are ignored.
        var lines = text.Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        if (lines.Length < 3 || lines[0] != "JASC-PAL" || !int.TryParse(lines[2], CultureInfo.InvariantCulture, out var count) || lines.Length < 3 + count)
        {
            throw new System.FormatException("Not a palette resource");
        }
        var colors = new Rgb[count];
        for (var i = 0; i < count; i++)
        {
            var parts = lines[3 + i].Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            colors[i] = new Rgb(byte.Parse(parts[0], CultureInfo.InvariantCulture), byte.Parse(parts[1], CultureInfo.InvariantCulture), byte.Parse(parts[2], CultureInfo.InvariantCulture));
        }
        return new Palette(colors);
    }
}
