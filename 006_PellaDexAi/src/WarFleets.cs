using System;
using System.Collections.Generic;
using System.Linq;
using PellaDex.Sim;
using PellaDex.Sim.Players;
using Galaxy = PellaDex.Sim.Galaxy;

namespace PellaDex.Ai;

/// <summary>
/// Warfleet movement: merging idle fleets, attacking hostile colonies and
/// fleets, and sending what is left to bases, shipyards and weak colonies.
/// </summary>
internal static class WarFleets
{
    /// <summary>A place and its score.</summary>
    private readonly record struct Target(double Score, Galaxy.ISpaceObject Place);

    /// <summary>Descending score.</summary>
    private static int Highest(Target a, Target b) =>
        a.Score > b.Score ? -1 : b.Score > a.Score ? 1 : 0;

    /// <summary>Ascending score.</summary>
    private static int Lowest(Target a, Target b) =>
        a.Score < b.Score ? -1 : b.Score < a.Score ? 1 : 0;

    public static void Run(Game game, Player p)
    {
        // Nothing is ordered this turn unless at least one warfleet was stopped. A player whose
        // fleets are all colony fleets or retreating is left alone.
        if (!Reset(game, p)) return;
        Attack(game, p);
        Patrol(game, p);
    }

    /// <summary>The warfleets, colony ships and empty fleets excluded.</summary>
    private static List<Fleet> Warfleets(Player p) =>
        [.. p.Fleets.Where(f => !Fleets.IsColonyFleet(f) && f.Ships.Count > 0)];

    /// <summary>Whether a fleet that can take orders is waiting for one.</summary>
    private static bool SomeIdle(Player p) =>
        Warfleets(p).Any(f => f.Orders.Count == 0 && !f.InCombat);

    /// <summary>
    /// Stops every fleet that is neither a colony fleet nor retreating. When
    /// none was stopped, <see cref="Run"/> goes no further.
    /// </summary>
    private static bool Reset(Game game, Player p)
    {
        bool any = false;
        // Loops over a copy, so stopping fleets cannot disturb the enumeration of p.Fleets.
        foreach (Fleet f in p.Fleets.ToList())
        {
            if (Fleets.IsColonyFleet(f) || f.Retreating) continue;
            Fleets.Stop(game, f);
            any = true;
        }
        return any;
    }

    /// <summary>Merges what is idle, then sends the rest against a hostile place.</summary>
    private static void Attack(Game game, Player p)
    {
        Merge(game, p);
        if (!SomeIdle(p)) return;

        Target[] targets = TargetList(game, p);
        SendStrong(game, p, targets);

        // When every warfleet is still idle and no shipyard is building anything
        // but colony ships, every warfleet attacks.
        bool idle = Warfleets(p).All(f => f.Orders.Count == 0);
        // Only the first queued item of each shipyard is looked at.
        bool settling = p.Colonies.Any(
            c => c.FirstOfKind(ComponentKind.Shipyard) is { Queue: { Count: > 0 } } yard && !Fleets.HasColonizer(yard.Queue[0]));
        if (idle && !settling) SendAll(game, p, targets);
    }

    /// <summary>
    /// A warfleet with no orders and fewer than twenty-one ships joins another
    /// warfleet with fewer than twenty-one ships.
    /// </summary>
    private static void Merge(Game game, Player p)
    {
        foreach (Fleet small in Warfleets(p))
        {
            // The cap of 21 only limits which fleets take part. Two fleets of 20 may still combine
            // into 40.
            if (small.Orders.Count > 0 || small.Ships.Count >= 21) continue;

            // This list is rebuilt for each small fleet, so it reflects earlier sends in this
            // loop.
            foreach (Fleet big in Warfleets(p))
            {
                if (big == small || big.Ships.Count >= 21) continue;
                if (Fleets.SendSafely(game, small, big, big.Star)) break;
            }
        }
    }

    /// <summary>
    /// Colonies and fleets of every remaining player not at peace, weakest
    /// first.
    /// </summary>
    private static Target[] TargetList(Game game, Player p)
    {
        var targets = new List<Target>();
        foreach (Player them in game.Players)
        {
            // A treaty level of 1 or more counts as peace. Eliminated players are skipped.
            if (them == p || p.Treaties[them.Index].Level() >= 1 || them.Eliminated) continue;

            foreach (Colony c in them.Colonies)
                targets.Add(new Target(HostileStrength(game, p, c.Planet), c.Planet));
            foreach (Fleet f in them.Fleets)
                targets.Add(new Target(HostileStrength(game, p, f), f));
        }
        Target[] arr = [.. targets];
        // Weakest first, so the easiest targets claim fleets before harder ones.
        MsvcSort.Sort(arr, Lowest);
        return arr;
    }

    /// <summary>Each target to the first idle fleet at least as strong as the caution demands.</summary>
    private static void SendStrong(Game game, Player p, Target[] targets)
    {
        foreach (Target t in targets)
        {
            // With a caution of 1.5, a target scoring 40 needs strength 60. A target scoring 0
            // accepts any idle fleet.
            double needed = p.Caution * t.Score;
            foreach (Fleet f in Warfleets(p))
            {
                // A fleet ordered for an earlier target now has orders and is skipped. Each target
                // gets at most one fleet.
                if (f.Orders.Count != 0 || needed > f.Strength) continue;
                if (Send(game, f, t.Place)) break;
            }
        }
    }

    /// <summary>Every warfleet to the first target reachable.</summary>
    private static void SendAll(Game game, Player p, Target[] targets)
    {
        foreach (Fleet f in Warfleets(p))
            foreach (Target t in targets)
                if (Send(game, f, t.Place)) break;
    }

    private static bool Send(Game game, Fleet fleet, Galaxy.ISpaceObject place)
    {
        int star = Fleets.StarOf(game, place);
        // A fleet already at the target star is ordered without planning a route.
        if (fleet.Star != star && !game.PlanRoute(fleet, star)) return false;
        game.GiveOrder(fleet, Order.To(place));
        return true;
    }

    /// <summary>
    /// Sends idle fleets with inexperienced crews to finished bases, the
    /// largest first; then idle fleets to finished shipyards, the most
    /// productive first; then idle fleets to the weakest colonies.
    /// </summary>
    private static void Patrol(Game game, Player p)
    {
        if (SomeIdle(p))
        {
            Target[] bases = p.Colonies
                .Where(c => c.FirstOfKind(TechInfo.TrainingBaseKind) is { } b && b.Percent >= 100d)
                .Select(c => new Target(c.FirstOfKind(TechInfo.TrainingBaseKind)!.Count, c.Planet))
                .ToArray();
            MsvcSort.Sort(bases, Highest);
            // Only fleets with at least one ship below experience level 2 go to bases.
            SendIdle(game, p, bases,
                f => f.Ships.Any(s => s.ExperienceLevel < 2));
        }

        // Finished shipyards, by the work they can do.
        if (SomeIdle(p))
        {
            Target[] yards = p.Colonies
                .Where(c => c.FirstOfKind(ComponentKind.Shipyard) is { } y && y.Percent >= 100d)
                .Select(c => new Target(
                    Game.YardWork(c.FirstOfKind(ComponentKind.Shipyard)!, c.Resources[3] * 10d), c.Planet))
                .ToArray();
            MsvcSort.Sort(yards, Highest);
            SendIdle(game, p, yards, _ => true);
        }

        // Whatever is left goes to the weakest colony reachable.
        if (SomeIdle(p))
        {
            // Every colony counts here, built up or not.
            Target[] all = p.Colonies
                .Select(c => new Target(game.ColonyStrength(c), c.Planet))
                .ToArray();
            MsvcSort.Sort(all, Lowest);
            SendIdle(game, p, all, _ => true);
        }
    }

    /// <summary>Each idle fleet wanted for a place takes the first one reachable.</summary>
    private static void SendIdle(Game game, Player p, Target[] places,
        Func<Fleet, bool> wanted)
    {
        foreach (Fleet f in Warfleets(p))
        {
            if (f.Orders.Count > 0 || !wanted(f)) continue;
            foreach (Target t in places)
                if (Fleets.SendSafely(game, f, t.Place, Fleets.StarOf(game, t.Place))) break;
        }
    }

    /// <summary>
    /// The hostile strength at a place: a hostile fleet together with what waits
    /// at its orbit center, or a hostile colony together with the hostile fleets
    /// waiting there.
    /// </summary>
    private static double HostileStrength(Game game, Player p, Galaxy.ISpaceObject place)
    {
        // The same peace rule as TargetList, but eliminated owners are not excluded.
        bool Hostile(Player who) => who != p && p.Treaties[who.Index].Level() < 1;
        double AtCenter(Galaxy.ISpaceObject center, double sum, Fleet skip)
        {
            if (center is Galaxy.Planet pp && pp.Colony is { } col && Hostile(col.Owner))
                sum += game.ColonyStrength(col);
            // Only fleets with no orders around the same orbit center are counted. The skip keeps
            // the fleet from being counted twice.
            foreach (Fleet f in game.Universe.Stars[Fleets.StarOf(game, center)].Fleets)
                if (f != skip && f.OrbitCenter == center && f.Orders.Count == 0 && Hostile(f.Owner))
                    sum += f.Strength;
            return sum;
        }

        if (place is Fleet fleet)
        {
            // A fleet of a non-hostile owner adds nothing, but hostile forces at its center still
            // count. For example, a hostile fleet of 30 at a hostile colony of 50, with another
            // idle hostile fleet of 10, gives 90.
            double fs = Hostile(fleet.Owner) ? fleet.Strength : 0;
            return fleet.OrbitCenter is { } o ? AtCenter(o, fs, fleet) : fs;
        }

        double sum = 0;
        if (place is Galaxy.Planet planet && planet.Colony is { } col2 && Hostile(col2.Owner))
            sum = game.ColonyStrength(col2);
        foreach (Fleet f in game.Universe.Stars[Fleets.StarOf(game, place)].Fleets)
            if (f.OrbitCenter == place && f.Orders.Count == 0 && Hostile(f.Owner))
                sum += f.Strength;
        return sum;
    }
}
