using PellaDex.Data.Install;
using PellaDex.Data.Installer;

namespace PellaDex.Data.Import;

/// <summary>
/// Importing from GOG's own installer: unpack it into a folder next to the output one, then run the regular import over that.
/// </summary>
public static class InstallerImport
{
    /// <summary>The share of the import's progress the unpacking is worth while there's an installer to unpack.</summary>
    private const double UnpackShare = 0.15;

    /// <summary>
    /// Unpacks <paramref name="installer"/> and imports the game's folder from inside it, into <paramref name="outFolder"/>; the temporary unpacked files don't outlive this.
    /// </summary>
    /// <param name="installer">The installer's <c>.exe</c>.</param>
    /// <param name="outFolder">The folder to write the open data into.</param>
    /// <param name="ffmpeg">The path of the ffmpeg tool, for the movies; when there isn't one the movies are left out.</param>
    public static bool Run(string installer, string outFolder, string? ffmpeg, TextWriter log, IProgress<ImportProgress>? progress = null, string? modernFonts = null)
    {
        // Beside the output folder, so "out" unpacks into "out.unpacking", apart from the import's
        // own "out.importing".
        string working = outFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + ".unpacking";
        try
        {
            if (Directory.Exists(working)) Directory.Delete(working, true);

            progress?.Report(new ImportProgress(0, "Unpacking GOG's installer"));
            var gog = GogInstaller.Open(installer);
            log.WriteLine($"Unpacking {gog.Files.Count()} files from {installer}");
            string dirname = Path.Combine(working, GameInstall.FolderName);
            gog.Extract(dirname, new UnpackProgress(progress, UnpackShare));

            // Unpacking takes the first 0.15 of the progress and the import the remaining 0.85.
            return Importer.Run(dirname, outFolder, ffmpeg, log, new ScaledProgress(progress, UnpackShare, 1 - UnpackShare), modernFonts);
        }
        catch (InvalidDataException problem)
        {
            // Logged as it stands, without the prefix given to I/O failures. Exceptions thrown
            // from inside Importer.Run are caught by these handlers too.
            log.WriteLine(problem.Message);
            return false;
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
        {
            log.WriteLine($"Could not unpack the installer: {problem.Message}");
            return false;
        }
        finally
        {
            // Runs whether the import succeeded or not. A failed delete is swallowed so it cannot
            // replace the result or the exception being returned.
            try { if (Directory.Exists(working)) Directory.Delete(working, true); }
            catch (Exception problem) when (problem is IOException or UnauthorizedAccessException) { }
        }
    }
}
