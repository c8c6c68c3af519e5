using PellaDex.Data.Resources;
using PellaDex.Data.Tables;
using PellaDex.Ui;

namespace PellaDex.Host;

/// <summary>The designed races, kept in their own species file.</summary>
internal sealed class SpeciesFile : ICustomSpecies
{
    /// <summary>The file's name.</summary>
    public const string FileName = "SpecData";

    private readonly string path;
    private readonly string defaultName;
    private readonly string defaultDescription;
    private readonly TextWriter log;

    public SpeciesFile(string path, string defaultName, string defaultDescription, TextWriter log)
    {
        this.path = path;
        this.defaultName = defaultName;
        this.defaultDescription = defaultDescription;
        this.log = log;
    }

    /// <summary>Every race the game was saved with; none when the file is not there yet.</summary>
    public IReadOnlyList<RaceTemplate> Load()
    {
        // A missing file is the normal first run: empty, and nothing is logged.
        if (!File.Exists(path))
        {
            return [];
        }

        try
        {
            // The defaults go to the reader as given; this class never alters them.
            return RaceTemplate.ReadSpeciesFile(File.ReadAllBytes(path), defaultName, defaultDescription);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ResourceFormatException)
        {
            // A damaged or interrupted file costs every race it held, so it says why, and the game goes on
            // without them — as a save that will not open does.
            log.WriteLine($"Designed species could not be read from {path}: {e.Message}");
            return [];
        }
    }

    /// <summary>The game's designed races, written through a scratch file and a move, so a file that
    /// will not be written damages nothing.</summary>
    public void Save(IReadOnlyList<RaceTemplate> species)
    {
        try
        {
            // The bytes are built before anything is written, so a failure to build them leaves
            // both files untouched.
            string incoming = path + ".new";
            File.WriteAllBytes(incoming, RaceTemplate.WriteSpeciesFile(species));
            // The old file is replaced only once the new one is wholly written; a failed write
            // leaves it as it was.
            File.Move(incoming, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Failures are only logged; the caller gets no sign that the races were not kept.
            log.WriteLine($"Designed species could not be written to {path}: {e.Message}");
        }
    }
}
