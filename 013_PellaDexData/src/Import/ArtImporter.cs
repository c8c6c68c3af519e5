using System.Globalization;
using System.Text;
using PellaDex.Data.Art;
using PellaDex.Data.Png;
using PellaDex.Data.Resources;

namespace PellaDex.Data.Import;

/// <summary>
/// Turns the game's pictures into PNG files with their hot spots and palette references recorded in a TOML index, and its palette files into Jasc `.pal` ones.
/// </summary>
public static class ArtImporter
{
    /// <summary>The folder the picture files go into, under the output folder.</summary>
    public const string ArtFolder = "art";

    /// <summary>The folder the palette files go into, under the output folder.</summary>
    public const string PaletteFolder = "palettes";

    /// <summary>The index file written next to one .img's pictures.</summary>
    public const string PictureIndex = "pictures.toml";

    /// <summary>
    /// Writes the game's palettes into <paramref name="outFolder"/> as Jasc `.pal` files named by their resource id, and returns them.
    /// </summary>
    /// <param name="gameFolder">The folder holding the game's files.</param>
    /// <param name="outFolder">The folder to write into.</param>
    public static IReadOnlyList<Palette> ImportPalettes(string gameFolder, string outFolder)
    {
        string palData = Path.Combine(gameFolder, "Data", "PalData");
        var file = ResourceFile.Load(palData);

        string dir = Directory.CreateDirectory(Path.Combine(outFolder, PaletteFolder)).FullName;
        var palettes = new List<Palette>();
        foreach (var entry in file.Entries(ResourceType.Palette))
        {
            // The list keeps the file's entry order, and the pictures' palette choices index into
            // that order.
            var palette = Palette.Parse(file.Get(ResourceType.Palette, entry.Id).Span);
            palettes.Add(palette);
            File.WriteAllText(Path.Combine(dir, $"{entry.Id}.pal"), JascPalette.Format(palette));
        }

        return palettes;
    }

    /// <summary>
    /// What one image file produced: how many pictures went out, and how many of those had no palette the measurement clearly favoured, with a warning saying so in their index entries.
    /// </summary>
    public sealed record ImageFileResult(int Pictures, int UncertainPalettes);

    /// <summary>
    /// Writes one .img's pictures as PNG files beside a <see cref="PictureIndex"/> TOML that records each one's id, position, size and palette; the palette is measured for each group of ids and may differ per picture.
    /// </summary>
    /// <param name="imgPath">The .img file.</param>
    /// <param name="outFolder">The folder to write into.</param>
    /// <param name="palettes">The palettes the measurement chooses between; any one picture draws with one of them.</param>
    public static ImageFileResult ImportImageFile(string imgPath, string outFolder, IReadOnlyList<Palette> palettes)
    {
        var file = ResourceFile.Load(imgPath);
        // Lowercased so the art folder's name does not depend on how the .img file's name is
        // cased.
        string name = Path.GetFileNameWithoutExtension(imgPath).ToLowerInvariant();
        string dir = Directory.CreateDirectory(Path.Combine(outFolder, ArtFolder, name)).FullName;

        var toml = new StringBuilder();
        toml.Append(CultureInfo.InvariantCulture, $"# Pictures converted from Image/{Path.GetFileName(imgPath)}.\n");
        toml.Append(CultureInfo.InvariantCulture, $"# palette: the Data/PalData palette embedded in the PNG, measured per group of {PaletteGuess.GroupSize} ids.\n");
        toml.Append("# At runtime pictures are drawn with their window's palette; see docs/formats/converted.md.\n\n");

        int uncertain = 0;
        var entries = file.Entries(ResourceType.Picture);

        // Measure every picture under every palette first, then choose one palette per group of ids.
        var parsed = new PaletteGuess.Measurement[entries.Count];
        // Every picture is measured before any is written, so that each group's choice can weigh
        // all of its members. The pictures are parsed again below for writing.
        for (int i = 0; i < entries.Count; i++)
        {
            var measured = Picture.Parse(file.GetByIndex(ResourceType.Picture, i).Span);
            parsed[i] = PaletteGuess.Measure(measured, palettes);
        }

        // Ids are banded by integer division. With GroupSize 50, ids 0–49 form group 0 and ids
        // 50–99 form group 1, wherever they sit in the file.
        var groups = Enumerable.Range(0, entries.Count)
            .GroupBy(i => entries[i].Id / PaletteGuess.GroupSize)
            .ToDictionary(
                g => g.Key,
                g => PaletteGuess.ChooseForGroup([.. g.Select(i => parsed[i])], palettes.Count));

        int classIndex = 0;
        int? previous = null;
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            // Consecutive resource indices with the same id are the parts of one resource; a later part is unreachable by its id.
            classIndex = previous == entry.Id ? classIndex + 1 : 0;
            previous = entry.Id;
            string artFile = classIndex == 0 ? $"{entry.Id}.png" : $"{entry.Id}.{classIndex}.png";

            var picture = Picture.Parse(file.GetByIndex(ResourceType.Picture, i).Span);
            // The groups were keyed from these same entries, so this lookup always finds one.
            var group = groups[entry.Id / PaletteGuess.GroupSize];
            int chosen = PaletteGuess.ChooseForPicture(parsed[i], group);
            bool uncertainPicture = PaletteGuess.IsUncertain(picture, chosen, group, palettes);
            if (uncertainPicture) uncertain++;

            using (var stream = File.Create(Path.Combine(dir, artFile)))
                PngWriter.Write(stream, ToIndexedImage(picture, palettes[chosen]));

            toml.Append("[[picture]]\n");
            // Invariant culture writes the numbers the same way whatever the machine's locale.
            toml.Append(CultureInfo.InvariantCulture, $"id = {entry.Id}\n");
            toml.Append(CultureInfo.InvariantCulture, $"file = \"{artFile}\"\n");
            if (classIndex > 0) toml.Append("unreachable_by_id = true\n");
            toml.Append(CultureInfo.InvariantCulture, $"left = {picture.Left}\ntop = {picture.Top}\n");
            toml.Append(CultureInfo.InvariantCulture, $"width = {picture.Width}\nheight = {picture.Height}\n");
            // Palettes are written by list position offset by 1000. For example, the third palette
            // (index 2) is written as 1002.
            toml.Append(CultureInfo.InvariantCulture, $"palette = {1000 + chosen}\n");
            // Written only when this picture's own choice departs from its group's palette.
            if (chosen != group.Palette) toml.Append(CultureInfo.InvariantCulture, $"palette_differs_from_group = {1000 + group.Palette}\n");
            if (uncertainPicture) toml.Append(CultureInfo.InvariantCulture, $"palette_uncertain = true\npalette_runner_up = {1000 + group.RunnerUp}\n");
            toml.Append('\n');
        }

        // Written once, after the loop, so the index lists exactly the PNGs this call produced.
        File.WriteAllText(Path.Combine(dir, PictureIndex), toml.ToString());
        return new ImageFileResult(entries.Count, uncertain);
    }

    /// <summary>This picture as an indexed image in the given palette, with indices 255 and 0 marked as special.</summary>
    public static IndexedImage ToIndexedImage(Picture picture, Palette palette) =>
        new(picture.Width, picture.Height, picture.Pixels, palette.Colors, [255, 0]);
}
