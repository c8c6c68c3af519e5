/*
 * Holds the name, flag, fleet color and species a human player chooses.
 */
using PellaDex.Sim.Players;

namespace PellaDex.Sim.Setup;

public sealed record HumanPlayerSetup(string Name, int Flag, int FleetColor, Species Species);
