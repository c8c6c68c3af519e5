using System;
using System.Collections.Generic;
using System.Linq;
using PellaDex.Sim;
using PellaDex.Sim.Players;

namespace SimpleCombat;

/// <summary>The damage a combatant delivers in a round, summed per effectiveness class.</summary>
public sealed class Firepower
{
    /// <summary>
    /// Aims are sums weighted by damage; the getters divide by the class total to give an average.
    /// </summary>
    private double _beamAim, _missileAim, _droneAim;
    private double _hull, _ecm;
    private int _defended;

    public double Beam { get; private set; }
    public double Missile { get; private set; }
    public double Drones { get; private set; }
    public double PointDefense { get; private set; }     // point-defence weapons

    /// <summary>Damage of the weapons that reach only the short bands.</summary>
    public double ShortRange { get; private set; }
    public double Bombs { get; private set; }

    public double BeamAim => Beam > 0 ? _beamAim / Beam : 0;
    public double MissileAim => Missile > 0 ? _missileAim / Missile : 0;
    public double DroneAim => Drones > 0 ? _droneAim / Drones : 0;
    /// <summary>
    /// Hull defence and ECM average over every ship counted.
    /// </summary>
    public double HullDefense => _defended > 0 ? _hull / _defended : 0;
    public double Ecm => _defended > 0 ? _ecm / _defended : 0;

    /// <summary>Fighters' missile defence, spread over the flights or defended ships.</summary>
    public double MissileScreen { get; private set; }

    /// <summary>Fighters' defence, averaged over the flights.</summary>
    public double DroneDodge { get; private set; }

    /// <summary>The best minesweeper level among the combatant's ships.</summary>
    public int HighestSweeper { get; private set; }

    /// <summary>Combined defence against incoming small craft.</summary>
    public double SmallCraftDefense(Settings settings) =>
        PointDefense + ShortRange * settings.ShortRangeVsSmallCraft + Drones * settings.DronesVsSmallCraft;

    /// <summary>
    /// Aggregate firepower of the fleets' ships: weapons counted by number times condition and
    /// aimed with the ship's combat attack, fighters by their operational count, plus the ships'
    /// hull defence, ECM and minesweeping.
    /// </summary>
    public static Firepower Of(Game game, System.Collections.Generic.IEnumerable<Fleet> fleets)
    {
        var f = new Firepower();
        double flights = 0;
        foreach (var ship in fleets.SelectMany(x => x.Ships))
        {
            var aim = ship.CombatAttack();
            foreach (var w in ship.Weapons)
                f.AddWeapon(w.Tech, w.Count * w.Condition / 100.0, w.Mode == 3, aim);
            foreach (var fight in ship.Fighters.Where(c => c.Tech.Kind == TechInfo.FighterKind))
            {
                var operational = fight.Operational;
                flights += operational;
                f.AddFlights(game, fight.Tech, operational);
            }
            f._hull += ship.HullDefense();
            f._ecm += ship.EcmRating();
            f._defended++;
            f.HighestSweeper = Math.Max(f.HighestSweeper, game.MinesweeperLevel(ship));
        }
        f.FinishScreens(flights);
        return f;
    }

    /// <summary>
    /// Firepower of orbital stacks: each stack counts by its units scaled by the hit points it has
    /// left, its weapons firing at the orbital pace, and its fighter racks flying as flights.
    /// </summary>
    public static Firepower Of(Game game, System.Collections.Generic.IEnumerable<Structure> orbitals, Settings settings)
    {
        var f = new Firepower();
        double flights = 0;
        foreach (var orbital in orbitals)
        {
            // A zero maximum gives no health, which also avoids dividing by zero.
            var health = orbital.MaxHitPoints > 0
                ? orbital.Count * Math.Clamp(orbital.HitPoints / orbital.MaxHitPoints, 0, 1)
                : 0;
            // Aim starts at 100 plus sensor accuracy, with nothing added without a sensor.
            var aim = 100 + (orbital.SensorTech?.SensorAccuracy ?? 0);   // the platform's sensors stand in for a captain
            foreach (TechInfo tech in orbital.WeaponTechs.OfType<TechInfo>())
                f.AddWeapon(tech, health * OrbitalPace(tech, orbital.Count, 1, settings), false, aim);
            // the second energy weapon fires as point defence, three shots a unit
            if (orbital.SecondEnergyTech is { } launcher)
                f.AddWeapon(launcher, health * OrbitalPace(launcher, orbital.Count, 3, settings), true, aim);
            foreach (TechInfo fighter in orbital.FighterTechs.OfType<TechInfo>())
            {
                flights += health;
                f.AddFlights(game, fighter, health);
            }
        }
        f.FinishScreens(flights);
        return f;
    }

    /// <summary>
    /// Per-gun volley rate for an orbital: a slower reload raises the rate towards the orbital
    /// power, while more units and shots per unit spread it thinner.
    /// </summary>
    private static double OrbitalPace(TechInfo tech, int units, int shotsPerUnit, Settings settings)
    {
        // E.g. reload 4, 2 units, one shot, share 1, power 10: 10 * 4 / (4 + 2) = 6.67. Reload and
        // duty are floored at 1.
        var reload = Math.Max(1, tech.Reload);
        var duty = Math.Max(1, units) * shotsPerUnit;
        var denominator = reload * settings.OrbitalReloadShare + duty;
        return settings.OrbitalPower * shotsPerUnit * reload / denominator;
    }

    private void AddWeapon(TechInfo tech, double count, bool pointDefense, double aim)
    {
        // A weapon with no damage bands adds nothing.
        var rolls = tech.Damage.Take(3).DefaultIfEmpty().Max() * count;   // the best of its first three bands
        // Type 1 counts only as bombs; type 2 further down counts as bombs and also as beam or
        // missile fire.
        if (tech.WeaponType == 1) { Bombs += rolls; return; }
        if (pointDefense)
        {
            // Point defence counts its first band only, not the best.
            PointDefense += tech.Damage[0] * count;
            return;
        }
        if (tech.WeaponType == WeaponType.Pulse) Bombs += rolls;
        if (tech.Tracks)
        {
            Missile += rolls;
            // WeaponFlag is read as a signed byte, so values over 127 aim negative.
            _missileAim += (sbyte)tech.WeaponFlag * rolls;
        }
        else
        {
            Beam += rolls;
            _beamAim += (aim + tech.WeaponAccuracy) * rolls;
        }
        // Needs at least four bands with bands 2 and 3 empty; this feeds SmallCraftDefense through
        // ShortRangeVsSmallCraft.
        if (tech.Damage.Count > 3 && tech.Damage[2] == 0 && tech.Damage[3] == 0)
            ShortRange += tech.Damage[0] * count;        // weapons without the long bands
    }

    /// <summary>
    /// Fire a group of fighter flights adds: the best damage of each fighter weapon, three
    /// launches a flight, aimed with the fighter's accuracy, plus the fighters' missile defence
    /// and dodge.
    /// </summary>
    private void AddFlights(Game game, TechInfo fighter, double flights)
    {
        // A zero id is an empty slot. E.g. 2 flights with best damages 5 and 3 give 2 * 3 * 8 = 48
        // drones.
        var bursts = new[] { fighter.FighterWeapon1, fighter.FighterWeapon2 }.Where(id => id != 0)
            .Sum(id => game.Tables.Tech(id).Damage.Max());
        var count = flights * 3 * bursts;
        Drones += count;
        _droneAim += fighter.FighterAccuracy * count;
        MissileScreen += fighter.FighterMissileDefense * flights;   // defence against enemy missiles
        // Weighted by flights so FinishScreens can average it.
        DroneDodge += fighter.FighterDefense * flights;   // averaged over the flights below
    }

    private void FinishScreens(double flights)
    {
        // The missile screen spreads over the flights or ships, whichever is more, and at least 1:
        // 40 over 2 flights and 5 ships gives 8.
        var screens = Math.Max(1.0, Math.Max(flights, _defended));
        MissileScreen /= screens;
        // No flights means no dodge.
        DroneDodge = flights > 0 ? DroneDodge / flights : 0;
    }
}
