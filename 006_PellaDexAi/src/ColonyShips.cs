using PellaDex.Sim;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;

namespace PellaDex.Ai;

/// <summary>
/// Colonizing. Ships orbiting a free planet found a colony there; the rest
/// are stopped and sent to the most valuable free planets, first those near
/// the player's stars, then any, then to the player's own colonies.
/// </summary>
internal static class ColonyShips
{
    private const int GasGiantClass = 5;

    /// <summary>
    /// Founds a colony wherever a colony fleet orbits a free planet.
    /// </summary>
    public static void Colonize(Game game, Player p)
    {
        foreach (Fleet fleet in Fleets.ColonyFleets(p))
        {
            // Fleets in combat and planets that are already colonised are skipped.
            if (fleet.OrbitCenter is not Planet planet || planet.Colony is not null || fleet.InCombat)
                continue;

            if (game.UseColonyShip(fleet) is int fleetIndex)
            {
                // The step events from colonising are not used here.
                StepEvents moved = 0;
                game.Colonize(p, planet, fleetIndex, ref moved);
            }
        }
    }

    public static void Send(Game game, Player p)
    {
        bool any = false;
        foreach (Fleet fleet in p.Fleets.ToList())
        {
            // Retreating colony fleets keep their orders, so they are not idle for the passes
            // below.
            if (Fleets.IsColonyFleet(fleet) && !fleet.Retreating)
            {
                Fleets.Stop(game, fleet);
                any = true;
            }
        }

        if (!any)
            return;

        // near is built by position in Stars, but Targets reads it by s.Index, so each star's
        // Index must equal its position.
        bool[] near = game.Universe.Stars.Select(s => Near(game, p, s)).ToArray();
        SendTo(game, p, Targets(game, p, near));
        if (SomeIdle(p))
            SendTo(game, p, Targets(game, p, null));
        if (SomeIdle(p))
            SendByFleet(game, p);
    }

    private static bool Near(Game game, Player p, Star star)
    {
        // A star counts as near when the player owns a planet there, or one of its wormholes has a
        // partner in a star where the player does.
        return HasPlanet(p, star)
            || star.Wormholes.Any(w =>
            {
                Wormhole? back = w.Partner;
                return back is not null && HasPlanet(p, game.Universe.Stars[back.Star]);
            });
    }

    private static bool HasPlanet(Player p, Star star)
    {
        return star.Planets.Any(pl => pl.Owner == p);
    }

    private readonly record struct Target(double Score, Planet Planet);

    /// <summary>
    /// With a star set, only planets there; with none, every planet in the
    /// galaxy. Gas giants never become targets.
    /// </summary>
    private static Target[] Targets(Game game, Player p, bool[]? near)
    {
        List<Target> targets = [];
        foreach (Star s in game.Universe.Stars)
        {
            if (near is not null && !near[s.Index])
                continue;

            foreach (Planet planet in s.Planets)
            {
                if (planet.Colony is not null || planet.Class == GasGiantClass)
                    continue;

                // Example: maximum population 100, habitability 0.5 and score 2 give 100. Planets
                // that score 0 still stay in the list.
                double value = (double)Colony.MaximumPopulation(p, planet, null)
                             * Colony.Habitability(p.Species, planet)
                             * planet.Score;
                targets.Add(new Target(value, planet));
            }
        }

        Target[] sorted = targets.ToArray();
        // Sorted in descending order of score. Equal scores compare as 0.
        MsvcSort.Sort<Target>(sorted, (a, b) => a.Score > b.Score ? -1 : (b.Score > a.Score ? 1 : 0));
        return sorted;
    }

    private static void SendTo(Game game, Player p, Target[] targets)
    {
        // The break sends at most one fleet to each target per pass.
        foreach (Target target in targets)
        {
            int star = StarOf(game, target.Planet);
            foreach (Fleet fleet in Fleets.ColonyFleets(p))
            {
                if (fleet.Orders.Count > 0 || fleet.InCombat)
                    continue;

                if (Fleets.SendSafely(game, fleet, target.Planet, star))
                    break;
            }
        }
    }

    /// <summary>
    /// Sends each idle colony fleet to the player's own colonies, those with
    /// the strongest friendly presence first.
    /// </summary>
    private static void SendByFleet(Game game, Player p)
    {
        Target[] targets = p.Colonies
                            .Select(c => new Target(Fleets.FriendlyStrength(game, p, c.Planet), c.Planet))
                            .ToArray();
        MsvcSort.Sort<Target>(targets, (a, b) => a.Score > b.Score ? -1 : (b.Score > a.Score ? 1 : 0));

        foreach (Fleet fleet in Fleets.ColonyFleets(p))
        {
            if (fleet.Orders.Count > 0 || fleet.InCombat)
                continue;

            foreach (Target target in targets)
            {
                if (Fleets.SendSafely(game, fleet, target.Planet, StarOf(game, target.Planet)))
                    break;
            }
        }
    }

    private static bool SomeIdle(Player p)
    {
        return Fleets.ColonyFleets(p).Any(f => f.Orders.Count == 0 && !f.InCombat);
    }

    private static int StarOf(Game game, Planet planet)
    {
        // First throws if no star holds the planet.
        return game.Universe.Stars.First(s => s.Planets.Contains(planet)).Index;
    }
}
