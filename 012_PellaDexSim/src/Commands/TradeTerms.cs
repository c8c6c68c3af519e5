using PellaDex.Sim.Players;

namespace PellaDex.Sim.Commands;

/// <summary>
/// One direction of a trade deal: lists of planets, techs and ships to hand over,
/// a map gift and credits.
/// </summary>
public sealed record TradeTerms(
    int[] Planets,
    int[] Techs,
    int[] Ships,
    bool Map,
    int Credits)
{
    /// <summary>
    /// The same three lists and two values as a <see cref="TradeHalf"/>, with the
    /// lists copied into new arrays.
    /// </summary>
    public static TradeTerms Of(TradeHalf half) => new([.. half.Planets], [.. half.Techs], [.. half.Ships], half.Map, half.Credits);

    /// <summary>
    /// Appends the lists to what the half already holds, so an empty TradeHalf gives an exact copy.
    /// </summary>
    internal void CopyTo(TradeHalf half)
    {
        half.Planets.AddRange(Planets);
        half.Techs.AddRange(Techs);
        half.Ships.AddRange(Ships);
        // Map and Credits are overwritten, not combined.
        half.Map = Map;
        half.Credits = Credits;
    }
}
