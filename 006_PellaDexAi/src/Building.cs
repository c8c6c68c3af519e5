/*
 * Places the computer's build orders for shipyards, defensive installations and training bases.
 * Run drives the shipyard and training helpers in loops that go on while Budget.Afford keeps that
 * category under its share of earnings and the helper keeps ordering. Defences are handled in a
 * single pass over the colonies. Both loop helpers take the best improvement of their kind and
 * refuse it unless Budget.Spare leaves income for its cost. They prefer raising an existing
 * installation that is below that improvement's level, otherwise they pick a new site, and each
 * order goes through game.OrderStructure.
 */
using PellaDex.Sim;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;

namespace PellaDex.Ai;

internal static class Building
{
    private const int SizeResource = 3;
    private const int MrrshanSpecies = 0;

    public static void Run(Game game, Player p, Budget budget)
    {
        // Build the shipyards; keep building until the budget stops.
        while (budget.Afford(Budget.Shipyards, 0))
        {
            // A false return from a helper ends its loop even while the budget check would still
            // allow more.
            if (!BuildShipyard(game, p, budget))
                break;
        }

        BuildDefenses(game, p, budget);

        // A non-Mrrshan with spare training budget raises the best
        // basic-training level it can build.
        if (!p.Species.Is(MrrshanSpecies))
        {
            while (budget.Afford(Budget.Training, 0))
            {
                if (!BuildTraining(game, p, budget))
                    break;
            }
        }
    }

    /// <summary>
    /// Upgrades the first undamaged shipyard below the best level; failing
    /// that, goes to the largest colony of size at least 200 in a star system
    /// where the player has no shipyard yet.
    /// </summary>
    private static bool BuildShipyard(Game game, Player p, Budget budget)
    {
        int id = game.BestOfKind(p, TechInfo.ShipyardKind);
        if (id < 0)
            return false;

        TechInfo tech = game.Tables.Tech(id);
        if (!budget.Spare(TechLevels.Cost(tech, p)))
            return false;

        Planet? planet = p.Colonies
                          .FirstOrDefault(c =>
                          {
                              Structure? sy = c.FirstOfKind(TechInfo.ShipyardKind);
                              // An existing yard counts as upgradable only while its count is
                              // below the best tech's installation level and the colony is not
                              // damaged; the first such colony in the list wins.
                              return sy is not null && sy.Count < tech.InstallationLevel && Game.Damaged(c) is null;
                          })?
                          .Planet;

        if (planet is null)
        {
            // Starting the running best at 200 means only colonies of size 200 or more qualify,
            // and because of >= a later colony of equal size replaces an earlier one. Example:
            // Resources[3] of 20 gives 200 and qualifies; 19 gives 190 and does not.
            double best = 200.0;
            foreach (Colony here in p.Colonies)
            {
                Star star = game.Universe.Stars[here.Star];
                // The whole star system is skipped if any planet there owned by the player already
                // holds a shipyard.
                if (star.Planets.Any(pl => pl.Colony?.Owner == p && pl.Colony.FirstOfKind(TechInfo.ShipyardKind) is not null))
                    continue;

                foreach (Planet candidate in star.Planets)
                {
                    if (candidate.Colony is null || candidate.Colony.Owner != p)
                        continue;

                    double size = candidate.Colony.Resources[SizeResource] * 10;
                    if (size >= best)
                    {
                        best = size;
                        planet = candidate;
                    }
                }
            }
        }

        if (planet is null)
            return false;

        game.OrderStructure(planet, id);
        return true;
    }

    /// <summary>
    /// Defensive installations: each undamaged colony of size at least 100
    /// whose defences number below half its population orders one defence,
    /// picked at random among the kinds it still wants. The cap per kind grows
    /// with difficulty.
    /// </summary>
    private static void BuildDefenses(Game game, Player p, Budget budget)
    {
        // Difficulty 1, 2 and 3 allow 2, 3 and 4 of each defence kind; every other difficulty
        // value allows 5.
        int perKindCap = game.Setup.Difficulty switch { 1 => 2, 2 => 3, 3 => 4, _ => 5 };

        // ToList makes the loop run over a copy of the colony list taken before any order is
        // placed.
        foreach (Colony c in p.Colonies.ToList())
        {
            bool Wanted(int kind) => game.StructureAllowed(c, kind)
                                     && budget.CanAfford(kind)
                                     && (c.FirstOfKind(kind) is not Structure st || st.Count < perKindCap);

            // Damaged colonies and those under size 100 are skipped; Resources[3] of 9 gives 90
            // and is skipped.
            if (Game.Damaged(c) is not null || c.Resources[SizeResource] * 10 < 100)
                continue;

            double popSize = c.CurrentPopulation;

            // Existing defences are the summed counts of structures whose kind lies between
            // MissileBaseKind and MineFieldKind inclusive.
            double other = 0;
            foreach (Structure st in c.Structures)
                if (st.Tech.Kind is >= TechInfo.MissileBaseKind and <= TechInfo.MineFieldKind)
                    other += st.Count;

            // Slots are indexed directly by kind number, and only the four defence kinds are ever
            // set.
            bool[] slots = new bool[11];
            foreach (int kind in new[] { TechInfo.FighterBaseKind, TechInfo.MissileBaseKind, TechInfo.BattleStationKind, TechInfo.MineFieldKind })
                slots[kind] = Wanted(kind);

            // Example: a population of 10 with 5 defences gives 5 >= 5, so nothing is ordered
            // there.
            if (other >= popSize * 0.5)
                continue;

            if (!slots.Any(w => w))
                continue;

            int picked;
            do
            {
                // Draws from the four consecutive kinds starting at MissileBaseKind and redraws
                // until it hits a wanted slot.
                picked = game.Random.Next(4) + TechInfo.MissileBaseKind;
            } while (!slots[picked]);

            int improvement = game.BestOfKind(p, picked);
            game.OrderStructure(c.Planet, improvement);
        }
    }

    private static bool BuildTraining(Game game, Player p, Budget budget)
    {
        int id = game.BestOfKind(p, TechInfo.TrainingBaseKind);
        if (id < 0)
            return false;

        TechInfo tech = game.Tables.Tech(id);
        if (!budget.Spare(TechLevels.Cost(tech, p)))
            return false;

        Planet? target = p.Colonies
                          .FirstOrDefault(c =>
                          {
                              Structure? t = c.FirstOfKind(TechInfo.TrainingBaseKind);
                              return t is not null && t.Count < tech.InstallationLevel && Game.Damaged(c) is null;
                          })?
                          .Planet;

        if (target is null)
        {
            // A new training base is founded only when the player has none at all; otherwise the
            // false return stops the training loop in Run.
            if (p.Colonies.Any(c => c.FirstOfKind(TechInfo.TrainingBaseKind) is not null))
                return false;

            // The new base goes to the first undamaged colony that has a shipyard and no training
            // base.
            target = p.Colonies
                      .FirstOrDefault(c => c.FirstOfKind(TechInfo.ShipyardKind) is not null
                                       && c.FirstOfKind(TechInfo.TrainingBaseKind) is null
                                       && Game.Damaged(c) is null)?
                      .Planet;
        }

        if (target is null)
            return false;

        game.OrderStructure(target, id);
        return true;
    }
}
