namespace PellaDex.Sim.Players;

/// <summary>Limits of ship types: type, structure, capacity, cost base</summary>
public sealed record HullInfo(int Type, int Structure, int Capacity, int Cost);
