using PellaDex.Sim.Setup;

namespace PellaDex.Sim.Saving.Original;

/// <summary>
/// A single player saved game of the original, loaded straight from disc.
/// </summary>
public static class OriginalSave
{
    public const uint SinglePlayerMagic = 0x5078476D;
    public const int Version = 1072;

    public static bool IsSave(Stream stream)
    {
        try
        {
            // With no tables, only the header is read.
            return new OriginalSaveReader(stream, null, null).ReadHeader();
        }
        catch (EndOfStreamException)
        {
            // A stream shorter than the header is simply not a save. Other exceptions still
            // propagate.
            return false;
        }
    }

    /// <summary>
    /// The tables are what turn the index saved with a star or a planet back into the one in the game being
    /// played, which is why one part of the data cannot be understood without the other.
    /// </summary>
    public static (Game Game, int SelectedStar, int SelectedId) Load(Stream stream, GameTables tables, IComputerPlayer? computerPlayers)
    {
        var reader = new OriginalSaveReader(stream, tables, computerPlayers);
        if (!reader.ReadHeader())
            throw new InvalidDataException("Not a single player saved game of Pax Imperia: Eminent Domain 1.072.");

        var game = reader.ReadGame();

        // The tick count follows from the calendar: a hundred steps a year from 2100, four ticks a step.
        game.Tick = ((game.Calendar.Year - 2100) * 100L + game.Calendar.Step) * 4L;
        return (game, reader.CurrentStar, reader.SelectionId);
    }
}
