using PellaDex.Sim.Combat;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;

namespace PellaDex.Sim;

/// <summary>
/// Something happening, of a kind the registered plugins are told about.
/// </summary>
public enum ModEventKind
{
    /// <summary>A technology was learned.</summary>
    TechLearned,
    /// <summary>A ship was built.</summary>
    ShipBuilt,
    /// <summary>A ship was destroyed.</summary>
    ShipDestroyed,
    /// <summary>A colony was founded.</summary>
    ColonyFounded,
    /// <summary>A colony changed hands.</summary>
    ColonyChangedHands,
    /// <summary>A colony was lost.</summary>
    ColonyDestroyed,
    /// <summary>A treaty was made or broken.</summary>
    TreatyChanged,
    /// <summary>A player was eliminated.</summary>
    PlayerEliminated,
}
