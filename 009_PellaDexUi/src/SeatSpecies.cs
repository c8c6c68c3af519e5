using PellaDex.Data.Resources;
using PellaDex.Data.Tables;
using PellaDex.Data.Views;
using PellaDex.Net.Lobby;
using PellaDex.Sim;
using PellaDex.Sim.Commands;

namespace PellaDex.Ui;

/// <summary>How a seat's species rides the wire: the bytes of a species file, or none for a seat that
/// plays one of the stock species.</summary>
public static class SeatSpecies
{
    /// <summary>The seat's species: the template the seat carries, otherwise the stock species it
    /// picked, or the stock species of the seat's own index.</summary>
    public static RaceTemplate For(SeatChoice choice, int seat, IReadOnlyList<RaceTemplate> stock, StringTable strings)
        => Unpack(choice.Custom, strings) ?? stock[(choice.Species >= 0 ? choice.Species : seat) % stock.Count];

    /// <summary>Wire bytes back into the template the Species Editor curates. `null` for no bytes
    /// and for bytes that do not read as a species file.</summary>
    public static RaceTemplate? Unpack(byte[]? custom, StringTable strings)
    {
        if (custom is null || custom.Length <= 0)
        {
            return null;
        }

        try
        {
            // Only the first species in the file is kept; a file with none gives null. The default
            // name and description come from the client's lists.
            return RaceTemplate.ReadSpeciesFile(custom,
                strings.Get(new TextRef(RaceTemplate.DefaultNameString.Item1, RaceTemplate.DefaultNameString.Item2)),
                strings.Get(new TextRef(RaceTemplate.DefaultDescriptionString.Item1, RaceTemplate.DefaultDescriptionString.Item2)))
                .FirstOrDefault();
        }
        catch (Exception error) when (error is ResourceFormatException or InvalidDataException or ArgumentException
            or IndexOutOfRangeException or EndOfStreamException)
        {
            return null;
        }
    }

    /// <summary>A template as the bytes a seat carries.</summary>
    public static byte[] Pack(RaceTemplate species)
        => RaceTemplate.WriteSpeciesFile([species]);
}
