using System;
using System.Collections.Generic;
using System.Linq;
using PellaDex.Sim.Players;

namespace SimpleCombat;

/// <summary>
/// The pre-combat phase: when the orbitals outrange an engaging fleet, the fleet spends its first
/// rounds closing the distance instead of firing.
/// </summary>
public static class Approach
{
    /// <summary>The distance a weapon can fire at, by the farthest band it does damage in.</summary>
    public static int Reach(TechInfo weapon)
    {
        var damage = weapon.Damage;
        // Bands are checked farthest first; a weapon with no damaging band gives 0.
        return damage.Count > 3 && damage[3] > 0 ? 1500
            : damage.Count > 2 && damage[2] > 0 ? 750
            : damage.Count > 1 && damage[1] > 0 ? 500
            : damage.Count > 0 && damage[0] > 0 ? 300
            : 0;
    }

    /// <summary>
    /// The rounds the engaging fleet spends closing from the orbitals' longest reach down to the
    /// longest reach of its own non-point-defence weapons, at the pace of its slowest ship - none
    /// when it is not outranged, and the most allowed when its slowest ship cannot move.
    /// </summary>
    public static int Rounds(IEnumerable<Structure> orbitals, Fleet fleet, Settings settings)
    {
        var mine = orbitals.SelectMany(o => o.WeaponTechs.OfType<TechInfo>()).Select(Reach)
            .DefaultIfEmpty().Max();
        var theirs = fleet.Ships.SelectMany(s => s.Weapons.Where(w => w.Mode != 3)).Select(w => Reach(w.Tech))
            .DefaultIfEmpty().Max();
        // No orbital weapons gives mine 0. The empty check guards Min below, which throws on an
        // empty sequence.
        if (mine <= theirs || fleet.Ships.Count == 0) return 0;
        var speed = fleet.Ships.Min(s => s.CombatSpeed());
        if (speed <= 0) return settings.MostApproachRounds;
        // E.g. 1500 against 500, speed 10, 20 steps a round: 1000 / 10 / 20 = 5 rounds, capped at
        // MostApproachRounds.
        return (int)Math.Clamp(
            Math.Ceiling((mine - theirs) / (double)speed / settings.ApproachStepsPerRound), 0,
            settings.MostApproachRounds);
    }
}
