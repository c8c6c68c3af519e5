using PellaDex.Sim;
using PellaDex.Sim.Players;

namespace PellaDex.Ai;

/// <summary>
/// The admiral's factory scheduling: colony ships first, then combat ships while at war,
/// with refits that upgrade what's already flying.
/// </summary>
internal static class ShipBuilding
{
    private const int ColonyShipSlot = 2;     // the blueprint slot of the colonizing ship
    private const int Frigate = 1;
    private const int Starbase = 3;
    private const int Sphere = 4;
    private const int Radiating = 5;

    /// <summary>
    /// Order ships while the budget allows: one colony ship if none exists, warships while
    /// at war, then more colony ships.
    /// </summary>
    public static void Run(Game game, Player p, Budget budget, int colonyShipCap)
    {
        // what do we build?
        if (Fleets.ColonyShipCount(p) < 1)
            BuildColonyShip(game, p, budget, colonyShipCap);
        // Each loop stops only on false. Every success fills an empty shipyard queue, which
        // BestYard and Refit skip, so the loop ends once no yard is left or the budget refuses.
        if (Fleets.AtWar(game, p))
            do { } while (BuildWarship(game, p, budget));
        do { } while (BuildColonyShip(game, p, budget, colonyShipCap));
    }

    /// <summary>
    /// Order a colony ship below the cap. With no colony fleet under way, only when there
    /// is none at all; otherwise only when the budget affords its upkeep.
    /// </summary>
    private static bool BuildColonyShip(Game game, Player p, Budget budget, int cap)
    {
        // This count includes colony ships at the front of a queue, so a ship ordered by an
        // earlier call counts towards the cap.
        int wanted = Fleets.ColonyShipCount(p);
        if (wanted >= cap) return false;

        // While no colony fleet has orders, a ship is ordered only when the count is zero.
        if (!Fleets.ColonyFleets(p).Any(f => f.Orders.Count > 0))
        {
            if (wanted > 0)
                return false;
        }
        else
        {
            double upkeep = Fleets.Upkeep(p, p.Designs[ColonyShipSlot]);
            if (!budget.Afford(Budget.Ships, upkeep) || !budget.Spare(upkeep))
                return false;
        }

        Colony? yard = BestYard(p);
        if (yard is null) return false;
        game.OrderShip(yard.Planet, ColonyShipSlot);
        return true;
    }

    private static bool BuildWarship(Game game, Player p, Budget budget)
    {
        // Difficulty decides the ship types: frigates always, starbases above 1, and spheres and
        // radiating ships above 2. Refits are tried before any new ship.
        int difficulty = game.Setup.Difficulty;

        // refit first! then build a new ship (or don't)
        if (difficulty > 2 && (Refit(game, p, budget, Sphere) || Refit(game, p, budget, Radiating))) return true;
        if (difficulty > 1 && Refit(game, p, budget, Starbase)) return true;
        if (Refit(game, p, budget, Frigate)) return true;

        int design = Frigate;
        if (difficulty > 1 && Usable(game, p, p.Designs[Starbase]))
            design = Starbase;
        if (difficulty > 2)
        {
            bool first = Usable(game, p, p.Designs[Sphere]), second = Usable(game, p, p.Designs[Radiating]);
            if (first) design = Sphere;
            if (second) design = Radiating;
            // Next(100) + 1 runs from 1 to 100, so each of the two is picked half the time.
            if (first && second) design = game.Random.Next(100) + 1 <= 50 ? Sphere : Radiating;
        }

        bool rich = Rich(game, p);
        double upkeepBill = Fleets.Upkeep(p, p.Designs[design]);
        // A rich empire skips both budget checks.
        if (!budget.Afford(Budget.Ships, upkeepBill) && !rich) return false;
        // Free money less the reserve, queued ships, this ship's upkeep and one colony ship's
        // upkeep must not go below zero. With 100 free, 20 reserve, 30 queued and upkeeps of 40
        // and 15, the result is -5, so no ship is ordered.
        if (budget.Free() - budget.Reserve - budget.ShipQueue() - upkeepBill
            - Fleets.Upkeep(p, p.Designs[ColonyShipSlot]) < 0 && !rich)
            return false;

        Colony? yard = BestYard(p);
        if (yard is null) return false;
        game.OrderShip(yard.Planet, design);
        return true;
    }

    /// <summary>
    /// Refit the first older ship of this type orbiting a colony with an idle shipyard to
    /// the current design; the work already paid for carries over.
    /// </summary>
    private static bool Refit(Game game, Player p, Budget budget, int type)
    {
        Design? design = p.Designs[type];
        if (design is null) return false;
        bool rich = Rich(game, p);

        foreach (Colony colony in p.Colonies)
        {
            Structure? yard = colony.FirstOfKind(ComponentKind.Shipyard);
            // A colony without a shipyard gives null, which also differs from 0, so only empty
            // shipyards remain.
            if (yard?.Queue.Count != 0) continue;

            foreach (Fleet fleet in game.Universe.Stars[colony.Star].Fleets.ToList())
            {
                if (fleet.Owner != p || Fleets.IsColonyFleet(fleet)
                    || fleet.OrbitCenter != colony.Planet || fleet.InCombat)
                    continue;

                foreach (Design old in fleet.Ships.ToList())
                {
                    // A lower Id marks an older design of the same type.
                    if (old.Type != type || old.Id >= design.Id) continue;
                    double gain = Fleets.Upkeep(p, design);
                    double lose = Fleets.Upkeep(p, old);
                    // The refit is charged only the upkeep difference between the new and the old
                    // design.
                    if (!budget.Afford(Budget.Ships, gain - lose) && !rich) continue;
                    if (budget.Free() - budget.Reserve - budget.ShipQueue() - gain + lose
                        - Fleets.Upkeep(p, p.Designs[ColonyShipSlot]) < 0 && !rich)
                        continue;

                    // out with the old: the new design's damage carries over.
                    fleet.RemoveShip(old, game.Tables.Tech);
                    Design fresh = design.Copy();
                    fresh.TakeOver(old);
                    Game.QueueShip(yard, fresh);
                    // The old ship's worth is its build cost scaled by its condition, and the yard
                    // starts that far along. An old cost of 200 at 75 percent is worth 150. A new
                    // cost of 300 then starts the yard at half its total, and a new cost of 150 or
                    // less finishes it at once.
                    double oldCost = old.BuildCost() * (old.ConditionPercent() * 0.01);
                    double newCost = fresh.BuildCost();
                    yard.Progress = yard.Total * (newCost <= oldCost ? 1 : oldCost / newCost);
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>Hulls we can build — enough armor for the hull, and a drive range.</summary>
    private static bool Usable(Game game, Player p, Design? design)
        => design is not null
            && p.BestArmor > 0
            && design.Type <= game.Tables.Tech(p.BestArmor).ArmorHullLimit
            && design.DriveRange() > 0;

    /// <summary>The rich-empire exception from the expenditure budget: build anyway.</summary>
    private static bool Rich(Game game, Player p)
        => game.Setup.Difficulty >= 4 && p.Money > p.Upkeep * 5;

    /// <summary>
    /// Pick which shipyard gets the next ship, by the work each could do this turn. Queues
    /// already non-empty are skipped.
    /// </summary>
    private static Colony? BestYard(Player p)
    {
        double best = -99999.9;
        Colony? bestColony = null;
        foreach (Colony colony in p.Colonies)
        {
            Structure? yard = colony.FirstOfKind(ComponentKind.Shipyard);
            // Colonies without a shipyard, or whose shipyard is busy, are skipped.
            if (yard is not { Queue.Count: 0 }) continue;
            double work = Game.YardWork(yard, colony.Resources[3] * 10);
            if (best <= work)
            {
                best = work;
                bestColony = colony;
            }
        }
        return bestColony;
    }
}
