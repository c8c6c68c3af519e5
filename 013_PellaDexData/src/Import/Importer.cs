using PellaDex.Data.Install;
using PellaDex.Data.Resources;

namespace PellaDex.Data.Import;

/// <summary>Where the import is in itself: what step it's on, out of 0 to 1.</summary>
public readonly record struct ImportProgress(double Fraction, string Step);

/// <summary>
/// Converts the game's data files into the open formats, into a folder away from the game's own.
/// </summary>
public static class Importer
{
    /// <summary>The version this importer writes, stamped into the output folder.</summary>
    public const string ImportVersion = "5";

    /// <summary>The file the version is stamped into.</summary>
    public const string StampFile = "import.toml";

    /// <summary>The share of the progress the pictures take.</summary>
    private const double PicturesShare = 0.25;

    /// <summary>The share of the progress the doubled pictures take.</summary>
    private const double UpscaleShare = 0.35;

    /// <summary>The share of the progress the movies take.</summary>
    private const double MoviesShare = 0.3;

    /// <summary>The folders copied across as they are, under the output folder's "original".</summary>
    private static readonly string[] _copiedFolders = ["Data", "Sound", "MUSIC"];

    /// <summary>
    /// Converts the install into <paramref name="outFolder"/>, writing progress as the work goes. Returns whether it finished; the text in <paramref name="log"/> says anything that's needed.
    /// </summary>
    /// <param name="source">The install folder (or the <c>Pax Imperia.exe</c> itself).</param>
    /// <param name="outFolder">The folder to write the open data into; the import is written beside it first and replaces it only when complete, so an interrupted import never leaves a half-written folder behind.</param>
    /// <param name="ffmpeg">The path of the ffmpeg tool, for the movies; when there isn't one the movies are left out.</param>
    public static bool Run(string source,
        string outFolder,
        string? ffmpeg,
        TextWriter log,
        IProgress<ImportProgress>? progress = null,
        string? modernFonts = null)
    {
        void Report(double fraction, string step) => progress?.Report(new ImportProgress(Math.Clamp(fraction, 0, 1), step));

        string? folder = GameInstall.Resolve(source);
        if (folder is null)
        {
            log.WriteLine($"No Pax Imperia: Eminent Domain install found in {source}");
            return false;
        }

        Report(0, "Checking the game's files");
        var result = GameInstall.Verify(folder);
        log.WriteLine(result.Describe());
        // Anything other than the exact supported build stops here, before any output is written.
        if (!result.IsGogBuild) return false;

        // The trailing separator is trimmed first, so "out/" gives "out.importing" beside the
        // output folder rather than ".importing" inside it.
        string working = outFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + ".importing";
        // A working folder left by an interrupted run is cleared so its files do not mix with this
        // run's.
        if (Directory.Exists(working)) Directory.Delete(working, true);
        Directory.CreateDirectory(working);

        // The palettes first, then every picture file measured against them.
        var palettes = ArtImporter.ImportPalettes(folder, working);
        log.WriteLine($"Palettes: {palettes.Count}");

        string[] imgFiles = Directory.GetFiles(Path.Combine(folder, "Image"), "*.img").Order(StringComparer.Ordinal).ToArray();
        for (var i = 0; i < imgFiles.Length; i++)
        {
            // Progress runs 0–0.25 for pictures, 0.25–0.6 for doubling, 0.6–0.9 for movies, then
            // copying. For example, the second of four .img files reports 0.25 × 1/4 = 0.0625.
            // Math.Max(1, all) in the later steps avoids dividing by zero when there is nothing to
            // do.
            Report(PicturesShare * i / imgFiles.Length, "Converting the pictures");
            var measured = ArtImporter.ImportImageFile(imgFiles[i], working, palettes);
            log.WriteLine($"{Path.GetFileName(imgFiles[i])}: {measured.Pictures} pictures, {measured.UncertainPalettes} with an uncertain palette");
        }

        // The font sheets, and any modern fonts given alongside.
        log.WriteLine($"Fonts: {FontImporter.ImportAll(folder, working)}");
        // Copied only when the folder exists; a path given but absent is skipped without a
        // message.
        if (modernFonts is not null && Directory.Exists(modernFonts)) CopyTree(modernFonts, Path.Combine(working, FontImporter.FontFolder));

        // The pictures just written, drawn again at twice the size.
        log.WriteLine($"Pictures remade at 2x: {UpscaleImporter.UpscaleAll(working, (done, all) => Report(PicturesShare + UpscaleShare * done / Math.Max(1, all), "Drawing the pictures at twice the size"))}");

        var exeBytes = File.ReadAllBytes(Path.Combine(folder, GameInstall.Executable));

        // The executable's own icon as icon.png at the top level; left out when there is none.
        var exeIcon = ExecutableIcon.Read(exeBytes);
        if (exeIcon is not null)
        {
            using (var stream = File.Create(Path.Combine(working, ExecutableIcon.FileName)))
                Png.PngWriter.Write(stream, exeIcon);
            log.WriteLine("Icon: the executable's");
        }

        string tables = Directory.CreateDirectory(Path.Combine(working, "tables")).FullName;
        File.WriteAllText(Path.Combine(tables, Tables.DirectionTables.FileName), Tables.DirectionTables.FromExecutable(exeBytes).ToToml());
        log.WriteLine($"Tables: {Tables.DirectionTables.FileName}");

        var combat = ResourceFile.Load(Path.Combine(folder, "Image", "Combat.img"));
        File.WriteAllText(Path.Combine(tables, Tables.SpriteRows.FileName), Tables.SpriteRows.ToToml(Tables.SpriteRows.Measure(combat)));
        log.WriteLine($"Tables: {Tables.SpriteRows.FileName}");

        // Where the pictures' share ends and the movies' begins.
        double moviesAt = PicturesShare + UpscaleShare;

        // A missing ffmpeg is not an error, and the import goes on without movies. A failed
        // conversion, by contrast, stops here with the old output folder untouched.
        if (ffmpeg is null || !File.Exists(ffmpeg))
        {
            log.WriteLine("No ffmpeg tool to convert the movies (--ffmpeg PATH): imported without them");
        }
        else if (!MovieImporter.ImportAll(folder, working, ffmpeg, log, (done, all) => Report(moviesAt + MoviesShare * done / Math.Max(1, all), "Converting the movies")))
        {
            return false;
        }

        Report(moviesAt + MoviesShare, "Copying the sounds, music and game tables");
        foreach (string sub in _copiedFolders)
            CopyTree(Path.Combine(folder, sub), Path.Combine(working, "original", sub));

        // The stamp is written last inside the working folder, so a folder carrying it has
        // finished every other step; IsImported relies on this.
        File.WriteAllText(Path.Combine(working, StampFile), $"import_version = \"{ImportVersion}\"\ngog_build = \"2.0.0.12\"\n");

        // The old output is removed only after everything has succeeded. Between the delete and
        // the move there is briefly no output folder.
        if (Directory.Exists(outFolder)) Directory.Delete(outFolder, true);
        Directory.Move(working, outFolder);
        Report(1, "Done");
        log.WriteLine($"Imported into {outFolder}");
        return true;
    }

    /// <summary>Whether <paramref name="folder"/> already holds an import of this version.</summary>
    public static bool IsImported(string folder)
    {
        string stamp = Path.Combine(folder, StampFile);
        // A stamp from another import version counts as not imported, so changing ImportVersion
        // forces a fresh import.
        return File.Exists(stamp) && File.ReadAllText(stamp).Contains($"import_version = \"{ImportVersion}\"", StringComparison.Ordinal);
    }

    private static void CopyTree(string from, string to)
    {
        foreach (string source in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(from, source);
            string target = Path.Combine(to, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // File.Copy without overwrite throws if the target exists. The targets lie inside the
            // freshly created working folder.
            File.Copy(source, target);
        }
    }
}
