using System;
using System.Collections.Generic;
using System.Linq;
using PellaDex.Modding;
using PellaDex.Sim;
using PellaDex.Sim.Players;

namespace SimpleCombat;

/// <summary>
/// How a round is decided. A combatant's firepower is turned into a volley, which is then spent
/// against ships or orbital structures: shields soak beams and drones, missiles pass them, and
/// the damage that gets through is dealt through the game's own damage flow.
/// </summary>
public static class Fight
{
    private const string RandomId = "simple-combat";

    /// <summary>
    /// The volley one side delivers against another. Each class of fire lands by its aim against
    /// the target's defences (hull defence for beams and drones, missile screen and ECM for
    /// missiles). The defender's small-craft defence then stops part of the missiles and drones,
    /// split by their share of the incoming fire, with the target's drone dodge cutting what it
    /// takes from the drones.
    /// </summary>
    public static Volley Fire(Firepower from, Firepower at, double smallCraftDefense, Settings settings)
    {
        // Beams and drones start from 50, missiles from 100: aim 60 against hull defence 20 lands
        // 90% of the beam.
        double beam = from.Beam * Chance(from.BeamAim - at.HullDefense + 50),
            missile = from.Missile * Chance(from.MissileAim - at.MissileScreen - at.Ecm + 100),
            drone = from.Drones * Chance(from.DroneAim - at.HullDefense + 50);
        var landing = missile + drone;
        // small-craft defence is split between missiles and drones by their share of what lands
        if (landing > 0 && smallCraftDefense > 0)
        {
            // E.g. defence 30 against 60 missile and 40 drone: 18 goes to missiles and 12 to
            // drones, less their dodge, capped at 95%.
            var dodged = smallCraftDefense * missile / landing;
            var escaped = (smallCraftDefense - dodged) * (1 - Math.Clamp(at.DroneDodge, 0, 95) / 100);
            missile *= 1 - (missile > 0 ? Math.Min(settings.MostStopped, dodged / missile) : 0);
            drone *= 1 - (drone > 0 ? Math.Min(settings.MostStopped, escaped / drone) : 0);
        }
        // Bombs skip the aim and small-craft rolls.
        return new Volley(beam, missile, drone, from.Bombs).Times(settings.AttackShare);
    }

    /// <summary>Chance a chance-shaped advantage goes home: 5-100%, never certain and never hopeless.</summary>
    private static double Chance(double chance) => Math.Clamp(chance, 5, 100) / 100;

    /// <summary>
    /// Spend a volley against a group of ships: it is spread over them in proportion to their
    /// structure, and what gets through is landed on the survivors, weakest first. Returns what is
    /// left of the volley.
    /// </summary>
    public static Volley OnShips(Game game, IEnumerable<Design> ships, Volley v, Player by) => OnShips(game, ships, v, by, out _);

    public static Volley OnShips(Game game, IEnumerable<Design> ships, Volley v, Player by, out int credit)
    {
        credit = 0;
        // Sorting by ShipId keeps the hit order and the random draws independent of the input
        // order.
        var target = ships.OrderBy(s => s.ShipId).ToList();
        // Each ship counts at least 1 structure, so none gets a zero share.
        var pool = target.Sum(s => (double)Math.Max(1, s.MaxStructure));
        if (target.Count == 0) return v;
        // Under 1 total damage is discarded; bombs are kept.
        if (v.Total < 1) { v.Beam = v.Missile = v.Drones = 0; return v; }

        var carried = new Volley(0, 0, 0, 0);
        foreach (var ship in target)
        {
            var portion = v.Times(Math.Max(1, ship.MaxStructure) / pool);
            // Bombs are never spent on ships; they go back with any leftover.
            portion.Bombs = 0;
            carried += Land(game, ship, portion, by, ref credit);
        }
        foreach (var ship in target.Where(s => s.Structure > 0 && s.Fleet != null)
            .OrderBy(s => s.Structure).ThenBy(s => s.ShipId))   // leftovers, weakest first
        {
            if (carried.Total < 1) break;
            carried = Land(game, ship, carried, by, ref credit);
        }
        if (carried.Total >= 1)
        {
            carried.Bombs = v.Bombs;
            return carried;
        }
        v.Beam = v.Missile = v.Drones = 0;
        return v;
    }

    /// <summary>
    /// Land a volley on one ship: its shield, scaled by the shield's condition, soaks beams and
    /// drones, the damage that gets through rolls component hits (Game.ComponentHitChance) and the
    /// rest wears the hull down. Hands back what is left of the volley.
    /// </summary>
    private static Volley Land(Game game, Design ship, Volley v, Player by, ref int credit)
    {
        var shield = ship.Shield;
        var (percent, capacity) = shield == null ? (0.0, 0.0)
            : (shield.Tech.ShieldPercent * shield.Condition / 100.0, shield.Tech.ShieldCapacity * shield.Condition / 100.0);
        var after = Strike(v, percent, capacity, ship.Structure, out var dealt);
        var expected = dealt * Game.ComponentHitChance(ship);
        // Expected component hits round at random: 2.3 gives 2, or 3 with 30% chance.
        var fromShots = (int)expected + (new ModRandom(game, RandomId).NextDouble() < expected - Math.Floor(expected) ? 1 : 0);
        // Damage rolled as component hits is taken off the hull damage and replaced by what
        // DamageComponents returns. A true result earns a tenth of max structure, e.g. 25 for 250.
        if (game.DamageShip(ship, (int)Math.Ceiling(dealt) - fromShots + Game.DamageComponents(ship, fromShots), by))
            credit += ship.MaxStructure / 10;
        return after;
    }

    /// <summary>
    /// Spend a volley against orbital structures and deal the losses stack by stack, counting
    /// kill credit for the units destroyed.
    /// </summary>
    public static Volley OnStructures(Game game, IEnumerable<Structure> stacks, Volley v) => OnStructures(game, stacks, v, out _);

    public static Volley OnStructures(Game game, IEnumerable<Structure> stacks, Volley v, out int credit)
    {
        credit = 0;
        foreach (var orbital in stacks.ToList())
        {
            if (v.Total < 1) { v.Beam = v.Missile = v.Drones = 0; break; }
            var (percent, capacity) = orbital.ShieldTech == null ? (0.0, 0.0)
                : (orbital.ShieldTech.ShieldPercent * 1.0, orbital.ShieldTech.ShieldCapacity * 1.0);   // orbitals run their shields flat out
            v = Strike(v, percent, capacity, orbital.HitPoints, out var dealt);
            // A stack gone from the colony counts 0 units; dropping from 3 to 1 units at 100 hit
            // points earns 20 credit.
            var lost = orbital.Colony.Structures.Contains(orbital) ? orbital.Count : 0;
            game.DamageStructure(orbital, dealt);
            credit += (lost - (orbital.Colony.Structures.Contains(orbital) ? orbital.Count : 0)) * orbital.Tech.HitPoints / 10;
        }
        return v;
    }

    /// <summary>
    /// Experience: the kill credit is shared over the fleets' ships, each also getting the
    /// per-round gain.
    /// </summary>
    public static void Experience(IEnumerable<Fleet> fleets, int credit, Settings settings)
    {
        // Integer division drops the remainder: 25 over 4 ships gives 6 each. With no ships the
        // loop never runs, so nothing divides.
        var ships = fleets.SelectMany(f => f.Ships).ToList();
        foreach (var s in ships)
            s.AddExperience(credit / ships.Count + settings.ExperiencePerRound);
    }

    /// <summary>
    /// A volley against one target: the shield takes its percentage and then its capacity off
    /// beams and drones, missiles pass it, and what reaches the target is dealt up to what it can
    /// take. Hands back what is left, bombs kept whole.
    /// </summary>
    private static Volley Strike(Volley v, double percent, double capacity, double canTake, out double dealt)
    {
        var kinetic = v.Beam + v.Drones;
        // The floor at 0 keeps capacity from eating missiles: 100 kinetic at 30% and capacity 20
        // leaves 50.
        var hits = Math.Max(0, kinetic * (1 - Math.Clamp(percent, 0, 100) / 100) - capacity) + v.Missile;
        if (hits <= canTake) { dealt = hits; v.Beam = v.Missile = v.Drones = 0; return v; }
        dealt = canTake;
        // What is left is the unshielded volley scaled by the unspent share, so the next target
        // applies its own shield; taking 30 of 120 leaves 75%.
        var left = v.Times(1 - canTake / hits);
        left.Bombs = v.Bombs;
        return left;
    }
}
