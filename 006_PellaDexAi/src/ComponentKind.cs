using PellaDex.Sim.Players;

namespace PellaDex.Ai;

/// <summary>
/// The tech kinds the admiral looks for in a ship's parts and a colony's structures.
/// </summary>
internal static class ComponentKind
{
    /// <summary>The colonizer module a colony ship carries.</summary>
    public const int Colonizing = TechInfo.ColonizerKind;

    /// <summary>The shipyard a colony builds ships in.</summary>
    public const int Shipyard = TechInfo.ShipyardKind;
}
