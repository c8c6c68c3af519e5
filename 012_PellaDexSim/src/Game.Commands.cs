/*
 * Handles player commands and per-step bookkeeping for research, shipbuilding, star sight and
 * treaties. Research choice runs PickResearch through pickers that each return a tech id or null,
 * and AssignResearch fills that field's slot. When a field has nothing left, FieldExhausted hands
 * its points to other active fields. Shipyards build from the head of their queue, start a refit
 * when the queue is empty, and pass each finished ship to a fleet. Treaty writes through SetTreaty
 * can trigger resupply, sight recomputation and the elimination and victory check.
 */
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;

namespace PellaDex.Sim;

public sealed partial class Game
{
    /// <summary>
    /// AI players at difficulty 3 or above take the first non-null result of favored, most
    /// expensive, cheapest with colonial tie-break, and plain cheapest. Everyone else gets the
    /// plain cheapest. With no choice, fallBack decides whether the field's points are
    /// redistributed.
    /// </summary>
    internal void PickResearch(Player p, int field, bool fallBack)
    {
        int? choice;
        if (p.IsAi && Setup.Difficulty >= 3)
            choice = FavoredResearch(p, field) ?? MostExpensiveResearch(p, field)
                ?? CheapestResearch(p, field, true) ?? CheapestResearch(p, field, false);
        else choice = CheapestResearch(p, field, false);
        if (choice is { } tech)
            AssignResearch(p, tech, field);
        else if (fallBack)
            FieldExhausted(p, field);
    }

    private int? FavoredResearch(Player p, int field)
    {
        // Only fields 1 and 2 consult the favored list, and the first open tech in Open's order
        // whose id is listed wins.
        if (field is not (1 or 2)) return null;
        return Open(p, field).FirstOrDefault(t => _favoredResearch.Contains(t.Id))?.Id;
    }

    private int? MostExpensiveResearch(Player p, int field)
    {
        // Picks the costliest open tech only if its cost is at most half the integer-halved total
        // of all open costs. Costs 10, 30 and 40 give 80/2 = 40 >= 40, so the 40 is chosen; costs
        // 10 and 40 give 25 < 40, so null. A lone tech passes only at cost 0, and the first of
        // equal maxima is kept.
        if (field == (int)Field.Colonization) return null;
        int total = 0;
        int maxCost = -1;
        int? best = null;
        foreach (var t in Open(p, field))
        {
            var cost = TechLevels.ResearchCost(t, p);
            total += cost;
            if (maxCost < cost)
            {
                maxCost = cost;
                best = t.Id;
            }
        }
        return total / 2 >= maxCost ? best : null;
    }

    private int? CheapestResearch(Player p, int field, bool colonialTies)
    {
        TechInfo? best = null;
        int bestCost = 0;
        foreach (var t in Open(p, field))
        {
            var cost = TechLevels.ResearchCost(t, p);
            // A strictly lower cost replaces the best, so among equal costs the earliest in Open's
            // order stays. The exception is the colonization field with colonialTies, where a
            // later tie whose resource has an equal or lower _colonialRank takes over.
            if (best is null || cost < bestCost)
            {
                best = t;
                bestCost = cost;
            }
            else if (colonialTies && cost == bestCost && field == (int)Field.Colonization &&
                _colonialRank[t.Resource] <= _colonialRank[best.Resource])
                best = t;
        }
        return best?.Id;
    }

    private void AssignResearch(Player p, int tech, int field)
    {
        var slot = p.ResearchSlots[field];
        slot.Tech = tech;
        slot.Cost = TechLevels.ResearchCost(Tables.Tech(tech), p);
        // Resumes from progress StopResearch saved for this tech, or the default when none was
        // saved.
        slot.Progress = p.SavedProgress.GetValueOrDefault(tech);
    }

    internal void FieldExhausted(Player p, int field)
    {
        // Does nothing while any tech in this field is still researchable.
        if (Tables.Techs.Any(t => t.ResearchField == field && CanResearch(p, t)))
            return;
        // The allocation is zeroed before the global check, so it is dropped even when nothing
        // anywhere remains to research.
        var leftover = p.Research[field];
        p.Research[field] = 0;
        if (!Tables.Techs.Any(t => CanResearch(p, t)))
            return;
        // May start a weapon tech in slot 4 first, so that slot can take a share of the leftover.
        WaitingFighter(p);
        // Deals the leftover one point per round to each field with an active slot other than this
        // one. Five points over fields 0 and 3 give 3 and 2. If no field qualifies, the loop ends
        // and the rest is discarded.
        while (leftover != 0)
        {
            var converted = false;
            for (var f = 0; f < ResearchFields && leftover != 0; f++)
            {
                if (p.ResearchSlots[f].Tech == -1 || f == field) continue;
                leftover--;
                p.Research[f]++;
                converted = true;
            }
            if (!converted) break;
        }
    }

    private void WaitingFighter(Player p)
    {
        // Takes the first unknown weapon tech in table order, and assigns it only if slot 4 is
        // idle and the tech is researchable.
        var fighter = Tables.Techs.FirstOrDefault(t => !p.Knows(t.Id) && t.Kind == TechKind.Weapon);
        if (fighter is not null && p.ResearchSlots[4].Tech == -1 && CanResearch(p, fighter))
            AssignResearch(p, fighter.Id, 4);
    }

    public void ResearchTech(Player player, int tech, int field) => AssignResearch(player, tech, field);

    public static void StopResearch(Player player, int field)
    {
        var slot = player.ResearchSlots[field];
        // A slot Tech of -1 means empty; progress is stored per tech so a later assignment of the
        // same tech resumes it.
        if (slot.Tech != -1)
            player.SavedProgress[slot.Tech] = slot.Progress;
        slot.Clear();
    }

    public static void SetAllocation(Player player, int field, int value)
    {
        // Caps the field at what the other fields leave of 100, never below zero. Others summing
        // 70 with a request of 50 give 30, and others at 100 or more give 0.
        var allocated = player.Research.Where((_, f) => f != field).Sum();
        player.Research[field] = Math.Min(value, Math.Max(0, 100 - allocated));
    }

    public static bool Researchable(Player player, TechInfo tech) => CanResearch(player, tech);
    public static bool BeingResearched(Player player, int tech) => player.ResearchSlots.Any(s => s.Tech == tech);
    public static int ResearchCostFor(Player player, TechInfo tech) => TechLevels.ResearchCost(tech, player);

    private Design? Commanded(Player player, int shipId)
    {
        var ship = FindShip(shipId);
        // A ship is commandable only when its fleet belongs to the player and is not in combat;
        // otherwise callers receive null and act on nothing.
        return ship?.Fleet is { } f && f.Owner == player && !f.InCombat ? ship : null;
    }

    public void ScrapShip(Player player, int shipId)
    {
        var ship = Commanded(player, shipId);
        ship?.Fleet!.RemoveShip(ship, Tables.Tech);
    }

    public void MarkRefit(Player player, int shipId, int designSlot)
    {
        var ship = Commanded(player, shipId);
        // A refit needs the fleet orbiting a colony with a shipyard and a design in the given
        // slot. Under the OwnYardRefits setting, the colony must also be the player's own.
        if (ship is null || !AtShipyard(ship.Fleet!))
            return;
        if (player.Designs[designSlot] is not { } design)
            return;
        if (Fixed(Fixes.OwnYardRefits) && ship.Fleet!.OrbitCenter is Planet { Colony: { } c } && c.Owner != player)
            return;
        // The refit target is a fresh copy with its own ship id, which StartRefit later queues.
        ship.Refit = NewShip(design);
    }

    public static bool AtShipyard(Fleet fleet) =>
        fleet.OrbitCenter is Planet { Colony: { } colony } && colony.FirstOfKind(StructureKind.Shipyard) is not null;

    /// <summary>
    /// Offers only designs of the same type whose Id is higher than the ship's.
    /// </summary>
    public static IEnumerable<Design> RefitChoices(Player player, Design ship) =>
        player.Designs.OfType<Design>().Where(d => d.Type == ship.Type && ship.Id < d.Id);

    /// <summary>
    /// Gives the integer average of the ships' condition percentages, or 0 for an empty fleet.
    /// </summary>
    public static int FleetCondition(Fleet fleet) =>
        fleet.Ships.Count == 0 ? 0 : fleet.Ships.Sum(s => s.ConditionPercent()) / fleet.Ships.Count;

    internal Fleet CreateFleet(Player player, Star star, Planet planet)
    {
        var id = ObjectIds.Take();
        // The name joins the star name, a table text and the player's pre-incremented counter, so
        // each new fleet gets the next number.
        var fleet = new Fleet(id, star.Name + Tables.FleetNameText + ++player.FleetCounter, player, star.Index);
        // AI fleets move to the planet's coordinates and take a random orbit, while other players'
        // fleets orbit the planet itself.
        if (player.IsAi)
        {
            fleet.MoveTo(planet.X, planet.Y);
            fleet.EnterOrbit(Random);
        }
        else
            fleet.EnterOrbit(Random, planet);
        fleet.UpdateStats(Tables.Tech);
        // New fleets go to the front of both the star's and the player's fleet lists.
        star.Fleets.Insert(0, fleet);
        if (Supplies(star, player))
            Resupply(fleet);
        UpdateSight(star);
        player.Fleets.Insert(0, fleet);
        return fleet;
    }

    internal Design NewShip(Design design)
    {
        var copy = design.Copy();
        // Each copy draws its own id from SecondaryIds.
        copy.ShipId = SecondaryIds.Take();
        return copy;
    }

    internal static void QueueShip(Structure yard, Design ship)
    {
        // Front insertion plus the reset makes this ship the one under construction, with Total at
        // its cost.
        yard.Queue.Insert(0, ship);
        yard.Progress = 0;
        yard.Total = ship.BuildCost();
    }

    private double BuildShips(Colony colony, double points)
    {
        // Building needs a shipyard, points above zero, owner Support of at least 100 and the yard
        // at full Percent. Otherwise all points come back unchanged.
        if (colony.FirstOfKind(StructureKind.Shipyard) is { } yard && points > 0 &&
            colony.Owner.Support >= 100 && yard.Percent >= 100)
            points = BuildAtYard(yard, points);
        return points;
    }

    private double BuildAtYard(Structure yard, double points)
    {
        // An empty queue first tries to start a refit, and if it stays empty the points are
        // returned untouched.
        if (yard.Queue.Count == 0)
        {
            StartRefit(yard);
            if (yard.Queue.Count == 0)
                return points;
        }
        // Work is applied only while Progress lies in [0, Total).
        if (yard.Progress >= 0 && yard.Progress < yard.Total)
        {
            var work = YardWork(yard, points);
            var spend = true;
            if (work > 0)
            {
                var progress = work + yard.Progress;
                // On overshoot the ship completes and the surplus is returned. Take Total 100,
                // Progress 80, points 50 and work 40, which leaves a surplus of 20 work. Scaled,
                // it returns 50 * 20 / 40 = 25 points; unscaled, it returns 20. In every other
                // case the points are used up, even when work was zero.
                if (yard.Total < progress)
                {
                    points = Fixed(Fixes.ShipyardOverflow)
                        ? points * (work - (yard.Total - yard.Progress)) / work
                        : work - (yard.Total - yard.Progress);
                    yard.Progress = yard.Total;
                    spend = false;
                }
                else
                    yard.Progress = progress;
            }
            if (spend)
                points = 0;
        }
        // Also finishes a ship whose Progress already reached Total before this call.
        if (yard.Total <= yard.Progress)
            FinishShip(yard);
        return points;
    }

    public static double YardWork(Structure yard, double points)
    {
        // Each yard beyond the first adds half, scaled by Percent, so Count 3 at Percent 100 gives
        // (2 * 0.5 + 1) * 1 = 2. A production advisor with Star -1 multiplies this by its value
        // plus one.
        var bonus = ((yard.Count - 1) * 0.5 + 1) * yard.Percent * 0.01;
        if (yard.Colony.Owner.Advisors.FirstOrDefault(a => a.Role == AdvisorRole.Production && a.Star == -1) is { } gov)
            return (gov.Value(AdvisorRole.Production) + 1) * bonus * points;
        return bonus * points;
    }

    private void StartRefit(Structure yard)
    {
        var planet = yard.Colony.Planet;
        // Uses the first idle fleet of the colony's owner orbiting this planet that holds a ship
        // marked for refit. Only one ship is handled per call.
        foreach (var fleet in Universe.Stars[yard.Colony.Star].Fleets)
        {
            if (fleet.Owner != yard.Colony.Owner || fleet.Orders.Count != 0 || fleet.OrbitCenter != planet)
                continue;
            var ship = fleet.Ships.FirstOrDefault(s => s.Refit is not null);
            if (ship is null)
                continue;
            // The pending copy becomes the queued ship and keeps a link back to the ship it
            // replaces. That ship leaves its fleet and is passed to TakeOver.
            var old = ship.Refit!;
            ship.Refit = null;
            old.Refit = ship;
            fleet.RemoveShip(ship, Tables.Tech);
            old.TakeOver(ship);
            QueueShip(yard, old);
            var target = old.BuildCost();
            // Starting progress credits the old ship's cost scaled by condition. Condition 50 and
            // cost 200 pay 100, and against a new cost of 400 Progress starts at 0.25 of Total.
            // Any payment at or above the target starts complete.
            var paid = ship.ConditionPercent() * 0.01 * ship.BuildCost();
            yard.Progress = yard.Total * (target <= paid ? 1 : paid / target);
            break;
        }
    }

    private void FinishShip(Structure yard)
    {
        // The head of the queue leaves, and Total becomes the next ship's cost, or 0 if none
        // remain. The ship joins the colony's shipyard fleet before the notice and event, and its
        // Refit link is cleared last.
        var fleet = ShipyardFleet(yard.Colony);
        var ship = yard.Queue[0];
        yard.Queue.RemoveAt(0);
        yard.Progress = 0;
        yard.Total = yard.Queue.Count > 0 ? yard.Queue[0].BuildCost() : 0;
        fleet.AddShip(ship, Tables.Tech);
        Notify(new GameNotice(NoticeKind.ShipFinished, yard.Colony.Owner, 0, null, yard.Colony.Planet, ship, 0));
        Happen(new ModEvent(ModEventKind.ShipBuilt, yard.Colony.Owner, null, yard.Colony.Planet, ship));
        ship.Refit = null;
    }

    public void Observe(Player player)
    {
        foreach (var star in Universe.Stars)
            UpdateSight(star, player);
    }

    internal void UpdateSight(Star star, Player? shownTo = null)
    {
        // A given viewer is first set to 1, and the passes below may raise it back to 2.
        if (shownTo is not null)
            SetSight(star, shownTo, 1);
        // Presence is computed once for all passes. Present players get 2, and absent players drop
        // from 2 to 1 while other values stay.
        var present = Players.Select(p => Present(star, p)).ToArray();
        for (var p = 0; p < Players.Count; p++)
        {
            if (present[p])
                SetSight(star, Players[p], 2);
            else if (star.Sight[p] == 2)
                SetSight(star, Players[p], 1);
        }
        // When a's treaty toward b has slot 6 at 1, each side sees 2 wherever the other is
        // present. Only a's record is read.
        for (var a = 0; a < Players.Count; a++)
            for (var b = a + 1; b < Players.Count; b++)
                if (Players[a].Treaties[b].Slot(6) == 1)
                {
                    if (present[b]) SetSight(star, Players[a], 2);
                    if (present[a]) SetSight(star, Players[b], 2);
                }
        // Two present players whose treaty level is 200 get slot 1 set to 1 both ways, and each
        // receives a first-contact notice.
        for (var a = 0; a < Players.Count; a++)
            for (var b = a + 1; b < Players.Count && present[a]; b++)
                if (present[b] && Players[a].Treaties[b].Level() == 200)
                {
                    // Events from these writes go to a local and are discarded.
                    var events = StepEvents.None;
                    SetTreaty(Players[a], Players[b], 1, 1, ref events);
                    SetTreaty(Players[b], Players[a], 1, 1, ref events);
                    Met(Players[a], Players[b]);
                }
    }

    private void Met(Player a, Player b)
    {
        Notify(new GameNotice(NoticeKind.FirstContact, a, 0, b));
        Notify(new GameNotice(NoticeKind.FirstContact, b, 0, a));
    }

    private static void SetSight(Star star, Player player, int sight)
    {
        // CovertOps species and eliminated players always record 2, whatever value is requested.
        if (player.Species.Has(SpeciesTrait.CovertOps) || player.Eliminated)
            sight = 2;
        star.Sight[player.Index] = sight;
    }

    private static bool Present(Star star, Player player) =>
        !player.Eliminated && (star.Planets.Any(p => p.Owner == player) ||
            star.Fleets.Any(f => f.Owner == player));

    public bool Over { get; internal set; }

    public Player? LocalPlayer => Players.FirstOrDefault(p => !p.IsAi);

    private void StepStarSystems(ref StepEvents events)
    {
        foreach (var star in Universe.Stars)
            StepStarSystem(star, ref events);
    }

    private void StepStarSystem(Star star, ref StepEvents events)
    {
        foreach (var planet in star.Planets)
            planet.Orbit.Step();
        // Iterates a copy because removal and movement change star.Fleets. Empty fleets are
        // removed, fleets in combat are skipped, and the rest encounter and then move.
        foreach (var fleet in star.Fleets.ToList())
        {
            if (fleet.Ships.Count < 1)
                RemoveFleet(fleet, ref events);
            else if (!fleet.InCombat)
            {
                Encounter(star, fleet);
                MoveFleet(fleet, ref events);
            }
        }
    }

    private void RemoveFleet(Fleet fleet, ref StepEvents events)
    {
        var owner = fleet.Owner;
        // If the owner no longer lists the fleet, it was already removed and nothing more happens.
        // Otherwise every fleet targeting or orbiting it drops its orders and takes a random
        // orbit.
        if (!owner.Fleets.Remove(fleet))
            return;
        foreach (var other in Players.SelectMany(p => p.Fleets).ToList())
            ForgetTarget(other, fleet);
        var star = Universe.Stars[fleet.Star];
        star.Fleets.Remove(fleet);
        UpdateSight(star);
        CheckEliminationAndVictory(owner, eliminate: false, ref events);
    }

    /// <summary>Sends a fleet on from wherever it was bound once that place is no use to it.</summary>
    private void ForgetTarget(Fleet fleet, ISpaceObject gone)
    {
        if (fleet.Orders.Any(o => o.Target == gone) || fleet.OrbitCenter == gone)
        {
            ClearOrders(fleet);
            fleet.EnterOrbit(Random);
        }
    }

    private void CheckEliminationAndVictory(Player player, bool eliminate, ref StepEvents events)
    {
        if (eliminate)
            Eliminate(player, ref events);
        // A player with no colonies and no fleets is eliminated here even when not asked to be.
        if (!player.Eliminated && player.Colonies.Count == 0 && player.Fleets.Count == 0)
        {
            Eliminate(player, ref events);
            eliminate = true;
        }
        // Once the game is over, later calls only eliminate.
        if (Over)
            return;
        // The game stays over unless some pair of surviving players has a treaty level of 3 or
        // less, or exactly 200. With one or no survivors nothing resets it.
        Over = true;
        foreach (var p in Players.Where(p => !p.Eliminated))
            foreach (var other in Players.Where(o => !o.Eliminated && o != p))
            {
                var state = p.Treaties[other.Index].Level();
                if (state <= 3 || state == 200)
                    Over = false;
            }
        if (Over)
        {
            foreach (var p in Players)
                Raise(p, p.Eliminated ? StepEvents.Defeat : StepEvents.Victory);
        }
        else if (eliminate)
        {
            Raise(player, StepEvents.Defeat);
            foreach (var other in Players.Where(p => p != player && !p.IsAi))
            {
                Raise(other, StepEvents.PlayerEliminated);
                Notify(new GameNotice(NoticeKind.PlayerEliminated, other, 0, player));
            }
        }
    }

    private void Eliminate(Player player, ref StepEvents events)
    {
        player.Eliminated = true;
        Happen(new ModEvent(ModEventKind.PlayerEliminated, player));
        foreach (var other in Players.Where(p => p != player))
        {
            // Both directions of each treaty with the eliminated player are written at state 200
            // with value 1.
            SetTreaty(other, player, 200, 1, ref events);
            SetTreaty(player, other, 200, 1, ref events);
        }
        foreach (var other in Players.Where(p => p != player))
        {
            // Drops packages proposed by the eliminated player and missions aimed at it.
            other.Packages.RemoveAll(k => k.Proposer == player);
            other.Missions.RemoveAll(m => m.Target == player);
        }
        ForgetTurnedAdvisors(player);
        player.Missions.Clear();
        player.Packages.Clear();
    }

    internal void SetTreaty(Player from, Player toward, int state, int value, ref StepEvents events)
    {
        var treaty = from.Treaties[toward.Index];
        // State 200 skips reading a prior slot and always raises TreatyChanged; other states raise
        // it only when the value changes.
        var before = state == 200 ? 0 : treaty.Slot(state);
        treaty.Write(state, value);
        if (state == 200 || before != value)
            Happen(new ModEvent(ModEventKind.TreatyChanged, from, toward, null, null, null, state, value));
        // State 3 set to 1 resupplies every fleet. State 6 flipping between 0 and 1 recomputes
        // sight at all stars. State 4 set to 1 reruns the end check for from.
        if (state == 3 && value == 1)
            ResupplyAll();
        if (state == 6 && (value == 1 && before == 0 || value == 0 && before == 1))
            foreach (var star in Universe.Stars)
                UpdateSight(star);
        if (state == 4 && value == 1)
            CheckEliminationAndVictory(from, eliminate: false, ref events);
        // These human signals are skipped for AI or eliminated players. Value 3 on any nonzero
        // state raises an offer, and a changed state 0 toward another player raises war.
        if (from.IsAi || from.Eliminated)
            return;
        if (state != 0 && value == 3)
            Raise(from, StepEvents.TreatyOffered);
        else if (state == 0 && value != before && toward != from)
        {
            Raise(from, StepEvents.WarDeclared);
            Notify(new GameNotice(NoticeKind.WarChanged, from, 0, toward));
        }
    }

    private void ResupplyAll()
    {
        foreach (var fleet in Players.SelectMany(p => p.Fleets))
            if (Supplies(Universe.Stars[fleet.Star], fleet.Owner))
                Resupply(fleet);
    }

    public bool Supplies(Star star, Player player) =>
        star.Planets.Any(p => p.Owner == player && p.Colony is not null) ||
        Players.Any(p => p != player && p.Treaties[player.Index].Level() >= 4 &&
            p.Treaties[player.Index].ValueGiven(TreatyState.SpotResupply) > 0);

    private void Resupply(Fleet fleet)
    {
        // Clears each ship's jump count, then recomputes fleet stats so supply-dependent values
        // refresh.
        foreach (var ship in fleet.Ships)
            ship.JumpsSinceSupply = 0;
        fleet.UpdateStats(Tables.Tech);
    }

    /// <summary>One colony's plan items still below full percentage, in plan order.</summary>
    public IReadOnlyList<Improvement> UnfinishedImprovements(Colony colony)
    {
        var list = new List<Improvement>();
        // A missing plan counts as empty, and each planned tech maps to its improvement slot, with
        // empty slots skipped.
        foreach (var id in colony.Owner.Plans[colony.Plan] ?? Array.Empty<int>())
            if (colony.Improvements[ImprovementSlot(Tables.Tech(id))] is { } imp && imp.Percent < 100)
                list.Add(imp);
        return list;
    }

    /// <summary>How many finished improvements of each resource a colony has.</summary>
    public static int[] FinishedByResource(Colony colony)
    {
        // Holds one counter per resource value 0 to 4, and only improvements at exactly 100 are
        // counted.
        var counts = new int[5];
        foreach (var imp in colony.Improvements)
            if (imp is not null && imp.Percent == 100)
                counts[imp.Tech.Resource]++;
        return counts;
    }

    /// <summary>Sets a colony's funding share.</summary>
    public static void ChangeFunding(Player player, Planet planet, int value)
    {
        var colony = planet.Colony;
        if (colony is null || colony.Owner != player)
            return;
        // Shifts the player's total by the same difference as the colony, then floors both at 0.
        var change = value - colony.Funding;
        colony.Funding += change;
        player.Funding = Math.Max(0, player.Funding + change);
        colony.Funding = Math.Max(0, colony.Funding);
    }
}
