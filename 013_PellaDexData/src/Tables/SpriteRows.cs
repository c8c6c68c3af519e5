using PellaDex.Data.Art;
using PellaDex.Data.Resources;
using PellaDex.Data.Toml;

namespace PellaDex.Data.Tables;

/// <summary>Where each Image/Combat.img picture draws a combatant's sprite — a translation asset,
/// not mechanics: the value is the last row with a visible pixel, measured
/// off the war's own pixels by InitialiseCombatBackground's loop.</summary>
public static class SpriteRows
{
    public const string FileName = "combat-sprites.toml";

    /// <summary>InitialiseCombatBackground's loop, restricted to the sprite pictures.
    /// Also remembers each picture's dimensions: the source art is pinned to Map.dat's, so the
    /// committed atlas need not carry the images themselves.</summary>
    public static CombatSprites Measure(ResourceFile imageFile)
    {
        var rows = new Dictionary<int, int>();
        var sizes = new Dictionary<int, (int Width, int Height)>();
        foreach (var entry in imageFile.Entries(ResourceType.Picture))
        {
            // A repeated id is measured once, and the first entry wins.
            if (!rows.ContainsKey(entry.Id))
            {
                var picture = Picture.Parse(imageFile.Get(ResourceType.Picture, entry.Id).Span);
                rows[entry.Id] = LastRow(picture);
                sizes[entry.Id] = (picture.Width, picture.Height);
            }
        }
        return new CombatSprites(rows, sizes);
    }

    /// <summary>The loop reads index 0 when nothing qualifies, which no sprite does.</summary>
    private static int LastRow(Picture picture)
    {
        // Row 0 is never tested, and any pixel other than 1 counts as visible. A picture whose
        // rows from 1 up are all 1 yields 0. Example: four rows with a visible pixel only in row 2
        // give 2.
        for (var y = picture.Height - 1; y > 0; y--)
        {
            for (var x = 0; x < picture.Width; x++)
            {
                if (picture.Pixels[y * picture.Width + x] != Picture.Transparent)
                {
                    return y;
                }
            }
        }
        return 0;
    }

    public static string ToToml(CombatSprites sprites)
    {
        var toml = new System.Text.StringBuilder(
            "# Each Image/Combat.img picture: r last row with a visible pixel, w width, h height.\n");
        // Sorted by id so the written file is the same on every run.
        foreach (var (key, row) in sprites.Rows.OrderBy(r => r.Key))
        {
            var (width, height) = sprites.Sizes[key];
            toml.Append(System.Globalization.CultureInfo.InvariantCulture,
                $"r{key} = {row}\nw{key} = {width}\nh{key} = {height}\n");
        }
        return toml.ToString();
    }

    public static CombatSprites FromToml(string text)
    {
        // A value beyond int range throws and does not wrap.
        var values = TomlReader.Parse(text).ToDictionary(kv => kv.Key, kv => checked((int)(long)kv.Value));
        Dictionary<int, int> SizeTable(char prefix) => values
            .Where(kv => kv.Key[0] == prefix)
            .ToDictionary(kv => int.Parse(kv.Key[1..], System.Globalization.CultureInfo.InvariantCulture), kv => kv.Value);

        var widths = SizeTable('w');
        var heights = SizeTable('h');
        return new CombatSprites(
            SizeTable('r'),
            widths.ToDictionary(kv => kv.Key, kv => (kv.Value, heights[kv.Key])));
    }
}
