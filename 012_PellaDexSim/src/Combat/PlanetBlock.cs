namespace PellaDex.Sim.Combat;

/// <summary>
/// The planet's place on the battle grid.
/// </summary>
public sealed class PlanetBlock : BattleObject
{
    /// <summary>The radius in pixels for every circle test around one.</summary>
    public const int HitRadius = 15;

    /// <summary>
    /// Index is fixed; the position comes through SetPosition like any battle object.
    /// </summary>
    public PlanetBlock(int index) => Index = index;

    public int Index { get; }
}
