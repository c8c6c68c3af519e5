namespace PellaDex.Sim.Combat;

/// <summary>
/// The planet as an object in battle.
/// </summary>
public sealed class CombatPlanet : BattleObject
{
    /// <summary>
    /// Id and position are set afterwards through the BattleObject members.
    /// </summary>
    public CombatPlanet()
    {
    }
}
