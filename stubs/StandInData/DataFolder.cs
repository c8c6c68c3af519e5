// Writes stand-ins for the original game's proprietary files: a stand-in for an imported data
// folder, the layout the game reads at run time, made by running the importer's own steps over a
// stand-in game folder. The install check (Importer.Run) is not run: it refuses these files.
using PellaDex.Data.Import;
using PellaDex.Data.Install;
using PellaDex.Data.Png;
using PellaDex.Data.Resources;
using PellaDex.Data.Tables;

namespace PellaDex.StandIn;

public static class DataFolder
{
    /// <summary>
    /// Writes the data folder into <paramref name="folder"/>: palettes/, art/ (and art2x/ when
    /// <paramref name="upscale"/>), fonts/, icon.png, tables/, original/Data, Sound and MUSIC, and
    /// import.toml last. <paramref name="ffmpeg"/>, when given, adds the music track.
    /// </summary>
    public static void Write(string folder, string? ffmpeg = null, bool upscale = false)
    {
        string game = Path.Combine(Path.GetTempPath(), "pelladex-standin-" + Guid.NewGuid().ToString("N"));
        try
        {
            OriginalFolder.Write(game, ffmpeg);
            Directory.CreateDirectory(folder);
            var palettes = ArtImporter.ImportPalettes(game, folder);
            foreach (string img in Directory.GetFiles(Path.Combine(game, "Image"), "*.img").Order(StringComparer.Ordinal))
                ArtImporter.ImportImageFile(img, folder, palettes);
            FontImporter.ImportAll(game, folder);
            // The modern face shipped beside this program, where the game's import puts its own.
            Copy(Path.Combine(AppContext.BaseDirectory, "fonts"), Path.Combine(folder, "fonts"));
            if (upscale) UpscaleImporter.UpscaleAll(folder);

            var exe = File.ReadAllBytes(Path.Combine(game, OriginalFolder.Executable));
            if (ExecutableIcon.Read(exe) is { } icon)
                using (var stream = File.Create(Path.Combine(folder, ExecutableIcon.FileName)))
                    PngWriter.Write(stream, icon);
            string tables = Directory.CreateDirectory(Path.Combine(folder, "tables")).FullName;
            File.WriteAllText(Path.Combine(tables, DirectionTables.FileName), DirectionTables.FromExecutable(exe).ToToml());
            var combat = ResourceFile.Load(Path.Combine(game, "Image", "Combat.img"));
            File.WriteAllText(Path.Combine(tables, SpriteRows.FileName), SpriteRows.ToToml(SpriteRows.Measure(combat)));

            foreach (string sub in new[] { "Data", "Sound", "MUSIC" })
                Copy(Path.Combine(game, sub), Path.Combine(folder, "original", sub));
            File.WriteAllText(Path.Combine(folder, Importer.StampFile),
                $"# A stand-in data folder written by stubs/StandInData, not an import of the game.\nimport_version = \"{Importer.ImportVersion}\"\n");
        }
        finally
        {
            if (Directory.Exists(game)) Directory.Delete(game, true);
        }
    }

    private static void Copy(string from, string to)
    {
        if (!Directory.Exists(from)) return;
        foreach (string source in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, source));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, true);
        }
    }
}
