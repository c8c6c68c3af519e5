using PellaDex.Data;
using PellaDex.Data.Png;
using PellaDex.Forms.Drawing;
using PellaDex.Render.TrueColor;

namespace PellaDex.Ui.Forms;

// The picture store. "Main:18703" is picture 18703 from art/main.
// "Main@2x:7001" is the same picture in the art2x edition. Pictures are
// read as PNG files and cached by name, including the ones not found.
public sealed class GameArt(DataFiles files) : IArtSource
{
    /// <summary>
    /// Keys ignore case, so "main:7" and "Main:7" share one entry.
    /// </summary>
    private readonly Dictionary<string, RgbaImage?> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    public RgbaImage? Get(string name)
    {
        // A cached null counts as a hit too, so a missing picture is looked for once per store.
        if (_cache.TryGetValue(name, out var hit))
            return hit;
        var parts = name.Split(':');
        RgbaImage? img = null;
        // A leading word before the colon names the directory the picture
        // is read from; a trailing "@2x" on it asks for the art2x edition.
        var twoX = parts.Length == 2 &&
            parts[0].EndsWith("@2x", StringComparison.OrdinalIgnoreCase);
        var dir = !twoX ? parts.Length == 2 ? parts[0] : ""
            : parts[0][..^3];
        // Only letters before a single colon and digits after it lead to a file. Any other name is
        // cached as null without touching the disk.
        if (parts.Length == 2 && dir.Length > 0
            && dir.All(char.IsLetter) && parts[1].All(char.IsDigit))
        {
            var artRoot = files.RootIndex(
                "art", dir.ToLowerInvariant(), parts[1] + ".png");
            var art2xRoot = files.RootIndex(
                "art2x", dir.ToLowerInvariant(), parts[1] + ".png");
            // A 2x name finds nothing when no root holds the picture in
            // art2x, or when the root that does comes after the one holding
            // the ordinary picture.
            var source = twoX && (art2xRoot < 0 || art2xRoot > artRoot)
                ? ""
                : files.Path(
                    twoX ? "art2x" : "art",
                    dir.ToLowerInvariant(),
                    parts[1] + ".png");
            // The empty path left by a refused 2x name fails File.Exists, which gives null.
            img = File.Exists(source)
                ? RgbaImage.From(PngReader.Read(File.ReadAllBytes(source)))
                : null;
        }
        _cache[name] = img;
        return img;
    }

    public RgbaImage Need(string name) =>
        Get(name) ?? throw new FileNotFoundException(name);
}
