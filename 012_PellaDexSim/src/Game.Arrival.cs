/*
 * Resolves what happens when a fleet reaches the target of its first order: merging into a
 * friendly fleet, starting a fleet or planet battle, entering orbit or jumping through a wormhole.
 * It also drops the finished order, which can trigger colonisation once no orders remain.
 * Player-facing notices and step events queue up here until the front end takes them. Public order
 * entry points (structures, ships, funding, build plans) sit beside route planning. Each step,
 * research adds points to every player's slots, and a finished or granted tech updates structures,
 * designs, armor and upkeep through OnTechLearned.
 */
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;
using PellaDex.Sim.Setup;

namespace PellaDex.Sim;

public sealed partial class Game
{
    /// <summary>
    /// Only the head order is handled. With more orders queued, the target is a waypoint and is
    /// dropped without any merge, battle or orbit. Otherwise the target's type and relations choose
    /// the outcome. Most cases fall through to the shared RemoveOrder at the end.
    /// </summary>
    private void Arrive(Fleet fleet, ref StepEvents events)
    {
        Order order = fleet.Orders[0];
        ISpaceObject target = order.Target;
        if (fleet.Orders.Count > 1)
        {
            // A waypoint wormhole that cannot be jumped has already cleared all orders, so
            // returning here avoids removing an order that no longer exists.
            if (target is Wormhole holeStop && !ArriveAtWormhole(fleet, holeStop)) return;
            RemoveOrder(fleet, order);
            return;
        }
        switch (target)
        {
            case Fleet f when ReferenceEquals(f.Owner, fleet.Owner):
                if (MergeInto(fleet, f)) return;
                break;
            // HostileTo runs only once both fleets have ships, and before the retreat and combat
            // checks. In attack mode it can therefore change treaties even when no battle starts
            // because one side is retreating or already fighting.
            case Fleet f when fleet.Ships.Count > 0 && f.Ships.Count > 0
                                                    && HostileTo(fleet, f.Owner, ref events)
                                                    && !f.Retreating && !fleet.InCombat && !f.InCombat:
                Incident(fleet.Owner, f.Owner, IncidentKind.FleetAttacked);
                ReactToAttack(fleet.Owner, f.Owner);
                // A hostile fleet orbiting a colonised planet is fought as part of a planet battle
                // rather than a fleet battle.
                if (f.OrbitCenter is Planet under && under.Colony != null)
                    StartPlanetBattle(fleet, under, ref events);
                else
                    StartFleetBattle(fleet, f);
                break;
            // Any other fleet target (empty, non-hostile, retreating or already in combat) is
            // simply reached, and the order is removed below.
            case Fleet:
                break;
            case Planet p when PlanetHostile(fleet, p, ref events) && !fleet.InCombat && !p.InCombat:
                Incident(fleet.Owner, p.Owner, IncidentKind.PlanetAttacked);
                ReactToAttack(fleet.Owner, p.Owner);
                StartPlanetBattle(fleet, p, ref events);
                RemoveOrder(fleet, order);
                return;
            case Planet p:
                OrbitAt(fleet, p);
                break;
            case StarCenter star:
                OrbitAt(fleet, star);
                break;
            case Wormhole hole:
                if (!ArriveAtWormhole(fleet, hole))
                    return;
                break;
            // An order with no target is just consumed, while an unrecognised target type returns
            // in the default case and keeps its order.
            case null:
                break;
            default:
                return;
        }
        RemoveOrder(fleet, order);
    }

    /// <summary>
    /// Returns true when the fleet jumped and false when it parked at the wormhole with all orders
    /// cleared. Callers rely on false to stop their own order handling.
    /// </summary>
    private bool ArriveAtWormhole(Fleet fleet, Wormhole hole)
    {
        if (fleet.JumpsLeft > 0)
        {
            Jump(fleet, hole);
            return true;
        }
        // With no jumps left, the fleet stops at the hole. AI fleets enter orbit with no centre
        // but still get an angle measured from the hole, while human fleets orbit the hole itself.
        fleet.MoveTo(hole.X, hole.Y);
        if (fleet.Owner.IsAi)
        {
            fleet.EnterOrbit(Random, null);
            fleet.OrbitAngle = Direction(hole.X, hole.Y, fleet.X, fleet.Y);
        }
        else
        {
            OrbitAt(fleet, hole);
        }
        ClearOrders(fleet);
        return false;
    }

    /// <summary>
    /// Moves ships one at a time from the front of fleet into target until target holds
    /// Fleet.MaxShips or fleet is empty. For example, a target with MaxShips − 2 ships takes two
    /// ships and returns false if any remain. Returns true only when fleet emptied, after removing
    /// its order here so Arrive must not remove it again.
    /// </summary>
    private bool MergeInto(Fleet fleet, Fleet target)
    {
        int room = Fleet.MaxShips - target.Ships.Count;
        while (room > 0 && fleet.Ships.Count > 0)
        {
            Design ship = fleet.Ships[0];
            fleet.RemoveShip(ship, Tables.Tech);
            target.AddShip(ship, Tables.Tech);
            room--;
            if (fleet.Ships.Count == 0)
            {
                RemoveOrder(fleet, fleet.Orders[0]);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Whether <paramref name="fleet"/> treats <paramref name="other"/> as hostile.
    /// Attacking makes the target hostile.
    /// </summary>
    private bool HostileTo(Fleet fleet, Player other, ref StepEvents events)
    {
        // Attack mode forces hostility by setting the treaty in both directions before answering
        // true. Otherwise a treaty level below 2 counts as hostile.
        if (fleet.Mode == FleetMode.Attack)
        {
            SetTreaty(fleet.Owner, other, 0, 1, ref events);
            SetTreaty(other, fleet.Owner, 0, 1, ref events);
            return true;
        }
        return fleet.Owner.Treaties[other.Index].Level() < 2;
    }

    /// <summary>
    /// Unowned and own planets are never hostile. AI and human fleets then follow different rules,
    /// and only the human path can change treaties.
    /// </summary>
    private bool PlanetHostile(Fleet fleet, Planet planet, ref StepEvents events)
    {
        Player owner = planet.Owner;
        if (owner == null || ReferenceEquals(owner, fleet.Owner)) return false;
        int level = fleet.Owner.Treaties[owner.Index].Level();
        if (fleet.Owner.IsAi)
        {
            // The AI only attacks at level 1 or worse, and never with a colony ship aboard.
            if (level > 1) return false;
            return !fleet.Ships.Any(s => s.Specials.Any(c => c.Tech.Kind == 2));
        }
        // A human fleet at treaty level 2 or higher attacks only in attack mode, and doing so
        // resets the treaty both ways as HostileTo does.
        if (level > 1)
        {
            if (fleet.Mode != FleetMode.Attack) return false;
            SetTreaty(fleet.Owner, owner, 0, 1, ref events);
            SetTreaty(owner, fleet.Owner, 0, 1, ref events);
        }
        return true;
    }

    /// <summary>
    /// The orbit angle is measured from the centre to the fleet's current position, so the fleet
    /// keeps the bearing it arrived on.
    /// </summary>
    private void OrbitAt(Fleet fleet, ISpaceObject center)
    {
        fleet.EnterOrbit(Random, center);
        fleet.OrbitAngle = Direction(center.X, center.Y, fleet.X, fleet.Y);
    }

    /// <summary>
    /// A wormhole without a partner leaves the fleet where it is, although ArriveAtWormhole still
    /// reports a jump. The origin star is looked up before fleet.Star changes, so the fleet leaves
    /// the list it is actually in. Sight is recomputed for each star after its fleet list changes.
    /// </summary>
    private void Jump(Fleet fleet, Wormhole hole)
    {
        Wormhole partner = hole.Partner;
        if (partner == null) return;
        foreach (Design ship in fleet.Ships) ship.JumpsSinceSupply++;
        fleet.UpdateStats(Tables.Tech);
        fleet.MoveTo(partner.X, partner.Y);
        OrbitAt(fleet, partner);
        Star from = Universe.Stars[fleet.Star];
        from.Fleets.Remove(fleet);
        UpdateSight(from);
        fleet.Star = partner.Star;          // jumping, not flying to the star
        Star to = Universe.Stars[partner.Star];
        // Inserted at the front of the destination star's fleet list, not appended.
        to.Fleets.Insert(0, fleet);
        // Resupply happens only when the destination star supplies the fleet's owner; otherwise
        // the jump counter raised above remains.
        if (Supplies(to, fleet.Owner)) Resupply(fleet);
        UpdateSight(to);
        hole.Known = true;
        partner.Known = true;
    }

    /// <summary>
    /// When the last order goes, a colonise-mode fleet orbiting an uncolonised planet whose class
    /// is not 5 uses one colony ship on it. The fleet's mode is reset whenever its order list ends
    /// up empty.
    /// </summary>
    private void RemoveOrder(Fleet fleet, Order order)
    {
        fleet.Orders.Remove(order);
        if (fleet.Orders.Count == 0)
        {
            if (fleet.Mode == FleetMode.Colonize
                && fleet.OrbitCenter is Planet p && p.Colony == null && p.Class != 5)
            {
                if (UseColonyShip(fleet) is { } colonised)
                {
                    // Colonize needs an events reference, but no caller here collects events, so
                    // they go into a local value and are discarded.
                    StepEvents dummy = StepEvents.None;
                    Colonize(fleet.Owner, p, colonised, ref dummy);
                }
            }
            fleet.Mode = FleetMode.None;
        }
    }

    /// <summary>A fleet carries a colony ship when one of its designs is flagged.</summary>
    internal static bool HasColonyShip(Fleet fleet) =>
        fleet.Ships.Any(s => s.Specials.Any(c => c.Tech.Kind == 2));

    /// <summary>
    /// Consumes one colony ship from <paramref name="fleet"/> and returns the
    /// one-based index of its colony part within its kind, or null if there is none.
    /// </summary>
    internal int? UseColonyShip(Fleet fleet)
    {
        // Removes the first ship carrying a kind 2 part and stops right away, so the list is
        // changed only once during the loop. For example, a part whose looked-up tech has index 0
        // within its kind returns 1.
        foreach (Design ship in fleet.Ships)
        {
            Component? part = ship.Specials.FirstOrDefault(c => c.Tech.Kind == 2);
            if (part == null) continue;
            int generation = Tables.IndexInKind(Tables.Tech(part.Tech.LookId)) + 1;
            fleet.RemoveShip(ship, Tables.Tech);
            return generation;
        }
        return null;
    }

    /// <summary>
    /// Goes through RemoveOrder, so emptying the list can still start colonisation and resets the
    /// mode.
    /// </summary>
    internal void ClearOrders(Fleet fleet)
    {
        while (fleet.Orders.Count > 0)
            RemoveOrder(fleet, fleet.Orders[0]);
    }

    /// <summary>The star-system scale: whole map units, X87 atan2 heading.</summary>
    internal static double Direction(int fromX, int fromY, int toX, int toY) =>
        Numerics.X87.DirectionDegrees(toX - fromX, toY - fromY);

    /// <summary>
    /// Plain Euclidean distance between two points; for example, (0,0) and (3,4) give 5.
    /// </summary>
    internal static double Distance(int ax, int ay, int bx, int by)
    {
        int dx = ax - bx, dy = ay - by;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Returns a separate list of the recipient's queued notices and removes them from the queue,
    /// so each notice is handed out once.
    /// </summary>
    public IReadOnlyList<GameNotice> TakeNotices(Player recipient)
    {
        var found = _notices.Where(n => ReferenceEquals(n.Recipient, recipient)).ToList();
        _notices.RemoveAll(n => ReferenceEquals(n.Recipient, recipient));
        return found;
    }

    /// <summary>
    /// Read-and-reset: flags raised since the last call are returned once, and the slot goes back
    /// to None.
    /// </summary>
    public StepEvents TakeEvents(Player player)
    {
        StepEvents events = _events[player.Index];
        _events[player.Index] = StepEvents.None;
        return events;
    }

    /// <summary>
    /// AI players never collect events. A human player's flags are OR-ed together until TakeEvents
    /// clears them.
    /// </summary>
    private void Raise(Player player, StepEvents events)
    {
        if (!player.IsAi) _events[player.Index] |= events;
    }

    /// <summary>
    /// Notices addressed to AI players are dropped rather than queued.
    /// </summary>
    private void Notify(GameNotice notice)
    {
        if (!notice.Recipient.IsAi) _notices.Add(notice);
    }

    // ------------------------------------------------------------------ orders

    /// <summary>Build or upgrade a structure.</summary>
    public void OrderStructure(Planet planet, int tech)
    {
        // Silently ignored when the planet has no colony or the tech id is negative.
        Colony? colony = planet.Colony;
        if (colony == null || tech < 0) return;
        AddStructure(colony, Tables.Tech(tech));
    }

    /// <summary>Queue a ship from a design slot.</summary>
    public void OrderShip(Planet planet, int designSlot)
    {
        // Ships are queued at the colony's first kind 5 structure, and nothing happens without one
        // or when the design slot is empty.
        Structure? spaceport = planet.Colony?.FirstOfKind(5);
        if (spaceport == null) return;
        if (planet.Colony!.Owner.Designs[designSlot] is not { } design) return;
        QueueShip(spaceport, NewShip(design));
    }

    /// <summary>Automation: allocate <paramref name="value"/> of the treasury to a colony.</summary>
    public static void SetFunding(Colony colony, double value)
    {
        // Swaps the colony's share of the owner's funding total: the old share is taken out, then
        // the new one added, each result floored at 0. For example, a total of 10 with a colony at
        // 4 set to 6 gives 10 − 4 + 6 = 12.
        Player p = colony.Owner;
        p.Funding = Math.Max(0, p.Funding + colony.Funding * -1);
        colony.Funding = value;
        p.Funding = Math.Max(0, p.Funding + value);
        if (colony.Funding < 0) colony.Funding = 0;
    }

    /// <summary>
    /// The value is converted with X87.ToInt and then clamped to 0–100, so 150 is stored as 100 and
    /// −5 as 0.
    /// </summary>
    public static void SetSpending(Player p, int field, double value) =>
        p.Spending[field] = Math.Clamp(Numerics.X87.ToInt(value), 0, 100);

    /// <summary>The first damaged structure on a colony.</summary>
    public static Structure? Damaged(Colony colony) =>
        colony.Structures.FirstOrDefault(s => s.Percent < 100);

    /// <summary>
    /// Returns −1 when the colony has no next improvement.
    /// </summary>
    public int NextImprovementId(Colony colony) =>
        NextImprovement(colony)?.Tech.Id ?? -1;

    public bool AnythingToResearch(Player p) => Tables.Techs.Any(t => CanResearch(p, t));

    /// <summary>Plan management.</summary>
    public static void CopyPlan(Player player, int from, int to, string name)
    {
        // Copying does nothing if the source slot is empty, the target index is out of range or
        // the target slot is already in use.
        int[]? source = player.Plans[from];
        if (source == null || to < 0 || to >= HitFlash || player.Plans[to] != null) return;
        player.Plans[to] = source.ToArray();   // deep copy, never aliased
        player.PlanNames[to] = name;
    }

    public static void DeletePlan(Player player, int slot)
    {
        if (slot is < 0 or >= HitFlash) return;
        player.Plans[slot] = null;
        player.PlanNames[slot] = null;
        // Colonies that followed the deleted plan fall back to plan 0.
        foreach (Colony c in player.Colonies.Where(c => c.Plan == slot)) c.Plan = 0;
    }

    public static void RenamePlan(Player player, int slot, string name)
    {
        if (slot is >= 0 and < HitFlash && player.Plans[slot] != null)
            player.PlanNames[slot] = name;
    }

    /// <summary>
    /// Rebuilds the plan with the entry taken out at from and placed before the element originally
    /// at to. For example, [a,b,c,d] with from 0 and to 2 becomes [b,a,c,d], and from 3 to 1 gives
    /// [a,d,b,c].
    /// </summary>
    public static void MovePlanEntry(Player player, int slot, int from, int to)
    {
        if (slot is < 0 or >= HitFlash) return;
        int[]? plan = player.Plans[slot];
        if (plan == null || from < 0 || from >= plan.Length) return;
        int entry = plan[from];
        var list = new List<int>(plan.Length);
        for (int i = 0; i < plan.Length; i++)
        {
            if (i == to) list.Add(entry);
            if (i != from) list.Add(plan[i]);
        }
        // A target at or past the end appends the entry, because the loop never reaches that
        // index.
        if (to >= plan.Length) list.Add(entry);   // moved onto the end marker
        player.Plans[slot] = list.ToArray();
    }
    /// <summary>
    /// Only human players get premade designs. A template is skipped when its hull index is
    /// invalid, any part's tech is unknown, or a design with the same name already exists, so
    /// repeated calls add each template at most once.
    /// </summary>
    internal void GivePremadeDesigns(Player player)
    {
        if (player.IsAi || Tables.Designs.Count == 0) return;
        foreach (DesignTemplate template in Tables.Designs)
        {
            if (template.Hull < 0 || template.Hull >= Tables.Hulls.Count) continue;
            if (!template.Parts.All(p => player.Knows(p.Tech))) continue;
            if (player.Designs.Any(d => d?.Name == template.Name)) continue;
            PlayerCreation.AddDesign(this, player, Build(template));
        }
    }

    /// <summary>
    /// Each template part is added count times to its slot, after the hull, name and quality are
    /// set.
    /// </summary>
    private Design Build(DesignTemplate template)
    {
        var design = new Design(Tables.Hulls[template.Hull]) { Name = template.Name };
        design.SetQuality(template.Quality);
        foreach ((int tech, int slot, int count) in template.Parts)
            for (int i = 0; i < count; i++)
                design.Add(Tables.Tech(tech), slot);
        return design;
    }

    public static int ColonyShips(Fleet fleet) =>
        fleet.Ships.Count(s => s.Specials.Any(c => c.Tech.Kind == 2));

    /// <summary>Whether <paramref name="player"/> has anything at the star that can colonise.</summary>
    public static bool CanColonizeFrom(Star star, Player player) =>
        star.Fleets.Any(f => ReferenceEquals(f.Owner, player) && ColonyShips(f) > 0);

    public static bool InTraining(Fleet fleet) => TrainingLevel(fleet) > 0;

    /// <summary>
    /// Reachability is judged by RangeOk on the route the universe gives from the fleet's current
    /// star.
    /// </summary>
    public bool CanReach(Fleet fleet, int toStar) =>
        RangeOk(fleet, Universe.Route(fleet.Star, toStar));

    /// <summary>
    /// The jump legs of <paramref name="fleet"/>'s route to <paramref name="toStar"/>,
    /// as <c>from</c>/<c>to</c> star pairs, stopping at the first leg whose
    /// <em>source</em> the fleet's owner has no sight of. Each segment carries
    /// whether the viewer can still resupply it.
    /// </summary>
    public IReadOnlyList<(int From, int To, bool Supplied)> RouteHops(Fleet fleet, int toStar,
        Player viewer)
    {
        // Fuel is simulated along the route. A supplied destination refills to JumpRange, and any
        // other destination costs one jump. For example, with JumpsLeft 2 and no supply anywhere,
        // the first hop leaves 1 and the second leaves 0, so the second is reported unsupplied.
        List<int> route = Universe.Route(fleet.Star, toStar);
        var hops = new List<(int, int, bool)>();
        int fuel = fleet.JumpsLeft;
        for (int i = 1; i < route.Count; i++)
        {
            int from = route[i - 1], to = route[i];
            // Stop where the *source* hasn't been scouted.
            if (Universe.Stars[from].Sight[fleet.Owner.Index] == 0) break;
            bool supplied;
            if (Supplies(Universe.Stars[to], viewer))
            {
                fuel = fleet.JumpRange;
                supplied = true;
            }
            else
            {
                fuel--;
                // An unsupplied hop still counts as supplied when fuel remains and some star the
                // viewer supplies lies within that many hops of the destination.
                supplied = fuel > 0 && Universe.Stars.Any(s =>
                    Universe.Hops(to, s.Index) <= fuel && Supplies(s, viewer));
            }
            hops.Add((from, to, supplied));
        }
        return hops;
    }
    // -------------------------------------------------------------- research

    private void RunResearchTask()
    {
        // Every player researches each step, AI players included.
        foreach (Player p in Players) Research(p);
    }

    private void Research(Player p)
    {
        for (int i = 0; i < ResearchFields; i++)
        {
            ResearchSlot slot = p.ResearchSlots[i];
            // Slots holding −1 are idle and earn no points.
            if (slot.Tech == -1) continue;
            AddResearchPoints(p, slot);
            if (!slot.Done) continue;
            TechInfo tech = Tables.Tech(slot.Tech);
            GiveTech(p, tech);
            // The slot is cleared before the hooks below run, so PickResearch can refill it.
            slot.Clear();
            OnTechLearned(p, tech);
            Notify(new GameNotice(NoticeKind.ResearchCompleted, p, tech.Id));
            // Species 1 gets the scientist bonus roll before auto research chooses the next topic.
            if (p.Species.Is(1)) ScientistBonus(p, tech);
            if (p.AutoResearch) PickResearch(p, tech.ResearchField, true);
        }
    }

    /// <summary>
    /// Points per step equal Research[field] × ResearchPoints / 100. The whole part goes to
    /// Progress, and the remainder builds up in Fraction until it reaches 1. For example, 20 and 11
    /// give 2.2. With a stored Fraction of 0.9, rest becomes 1.1, so Progress rises by 3 and
    /// Fraction keeps about 0.1.
    /// </summary>
    private void AddResearchPoints(Player p, ResearchSlot slot)
    {
        int field = Tables.Tech(slot.Tech).ResearchField;
        double valued = p.Research[field] * (p.ResearchPoints * 10) * 0.01 * 0.1;
        int whole = Numerics.X87.ToInt(valued);
        double rest = valued - whole + slot.Fraction;
        if (rest >= 1)
        {
            slot.Fraction = rest - 1;
            slot.Progress += whole + 1;
        }
        else
        {
            slot.Fraction = rest;
            slot.Progress += whole;
        }
    }

    /// <summary>
    /// Records the tech and adds its research cost for this player to ResearchTotal. Callers check
    /// Knows first, since KnownCount rises on every call.
    /// </summary>
    internal void GiveTech(Player p, TechInfo tech)
    {
        p.KnownTechs.Add(tech.Id);
        p.KnownCount++;
        // For techs of class 6010, each colony's slot for this improvement is filled only if it is
        // empty, so existing improvements are kept.
        if (tech.ClassId == 6010)
        {
            // Every colony's empty slot for this improvement gets the new one.
            foreach (Colony c in p.Colonies)
                c.Improvements[ImprovementSlot(tech)] ??= new Improvement(tech);
        }
        p.ResearchTotal += TechLevels.ResearchCost(tech, p);
    }

    /// <summary>Learn a tech outright, clearing any slot that was researching it.</summary>
    internal void LearnTech(Player p, TechInfo tech)
    {
        // Already known techs are ignored, so no hooks or notices fire twice.
        if (p.Knows(tech.Id)) return;
        GiveTech(p, tech);
        OnTechLearned(p, tech);
        // A breakthrough notice is sent only when some slot was researching the tech.
        foreach (ResearchSlot slot in p.ResearchSlots)
            if (slot.Tech == tech.Id)
            {
                slot.Clear();
                Notify(new GameNotice(NoticeKind.Breakthrough, p, tech.Id));
                if (p.AutoResearch) PickResearch(p, tech.ResearchField, true);
            }
    }

    /// <summary>
    /// Runs after any tech gain: it raises the mod event, offers premade designs, refits every
    /// colony structure, and recomputes best armor and upkeep.
    /// </summary>
    internal void OnTechLearned(Player p, TechInfo tech)
    {
        Happen(new ModEvent(ModEventKind.TechLearned, p, Tech: tech));
        GivePremadeDesigns(p);

        // Colony structures move to new same-kind techs.
        foreach (Structure s in p.Colonies.SelectMany(c => c.Structures))
            FitStructure(s, tech);

        p.BestArmor = PlayerCreation.BestKnown(p, Tables, 24);

        // Upkeep is rebuilt from zero over every ship in every fleet. Species 5 pays 80%, so ships
        // costing 10 and 20 give 30, or 24 for that species.
        p.Upkeep = 0;
        foreach (Fleet f in p.Fleets)
            foreach (Design ship in f.Ships)
            {
                double cost = ship.Cost;
                p.Upkeep += p.Species.Is(5) ? cost * 0.8 : cost;
            }

        if (p.IsAi) PlayerCreation.RebuildAiDesigns(this, p, tech);
        // Humans get the BestArmor tech added to each non-null design in slot −1, but only when it
        // is above 0.
        if (!p.IsAi && p.BestArmor > 0)
        {
            // Auto-add the newest armor to every existing design.
            foreach (Design d in p.Designs.OfType<Design>())
                d.Add(Tables.Tech(p.BestArmor), -1);
        }
    }

    /// <summary>Moves a structure's parts onto a newly learned tech where it is better.</summary>
    internal void FitStructure(Structure s, TechInfo t)
    {
        // A tech is better than none, or than one of lower research cost to the owner.
        bool Better(TechInfo? old, TechInfo t) => old is null
            || TechLevels.ResearchCost(old, s.Colony.Owner) < TechLevels.ResearchCost(t, s.Colony.Owner);
        // Kind −2 techs never change structures. Kind 5, 6 and 10 structures take a tech of their
        // own kind outright, without the cost comparison used elsewhere.
        if (t.Kind == -2) return;
        int kind = s.Tech.Kind;
        bool sameKind = t.Kind is 5 or 6 or 10;
        if (sameKind && kind == t.Kind) s.Tech = t;
        else if (kind == 8 && t.Kind is 15 or 19)
        {
            // Kind 8 structures place kind 15 or 19 techs in weapon slot 0 and kind 16 techs in
            // slot 1, only when WeaponFlag is 255 and the tech costs more.
            if (t.WeaponFlag == 255 && Better(s.WeaponTechs[0], t)) s.WeaponTechs[0] = t;
        }
        else if (kind == 8 && t.Kind == 16
                 && t.WeaponFlag == 255 && Better(s.WeaponTechs[1], t))
            s.WeaponTechs[1] = t;
        else if (kind == 9 && t.Kind == 23)
        {
            // The fighter slot comes from the looked-up tech's index within its kind: 0–5 go to
            // slot 0, 6–11 to slot 1, 12 and up to slot 2. For example, index 7 goes to slot 1.
            int which = Tables.IndexInKind(Tables.Tech(t.LookId)) < 6 ? 0
                      : Tables.IndexInKind(Tables.Tech(t.LookId)) < 12 ? 1 : 2;
            if (Better(s.FighterTechs[which], t)) s.FighterTechs[which] = t;
        }
        else if (kind == 7 && t.Kind == 17)
        {
            // A kind 17 tech with nonzero Damage[3] goes to weapon slot 1, and any other goes to
            // slot 0.
            int which = t.Damage[3] != 0 ? 1 : 0;
            if (Better(s.WeaponTechs[which], t)) s.WeaponTechs[which] = t;
        }

        // Kind 7, 8 and 9 structures also take ECM, sensor, shield and second energy upgrades. A
        // kind 15 tech can fill both a weapon slot above and SecondEnergyTech here.
        if (kind is not (7 or 8 or 9)) return;
        switch (t.Kind)
        {
            case 14 when Better(s.EcmTech, t):
                s.EcmTech = t;
                break;
            case 13 when Better(s.SensorTech, t):
                s.SensorTech = t;
                break;
            case 20 or 21 or 22
                when s.ShieldTech is null
                     || TechLevels.ResearchCost(s.ShieldTech, s.Colony.Owner) < TechLevels.ResearchCost(t, s.Colony.Owner):
                s.ShieldTech = t;
                break;
            case 15 when Better(s.SecondEnergyTech, t):
                s.SecondEnergyTech = t;
                break;
        }
    }

    /// <summary>A one-in-ten chance to learn early a tech that builds on the one just learned.</summary>
    private void ScientistBonus(Player p, TechInfo learned)
    {
        // A one-in-ten roll. A chosen tech gets the same learning hooks as a finished one.
        if (Random.Next(10) != 0) return;
        // Candidates are unknown, researchable techs that list the just-learned tech as a direct
        // prerequisite.
        var candidates = Tables.Techs.Where(t => !p.Knows(t.Id) && CanResearch(p, t)
                                                 && t.Prerequisites.Contains(learned.Id)).ToList();
        if (candidates.Count == 0) return;
        TechInfo chosen = candidates[Random.Next(candidates.Count)];
        GiveTech(p, chosen);
        OnTechLearned(p, chosen);
        Notify(new GameNotice(NoticeKind.Breakthrough, p, chosen.Id));
        // A slot researching it is cleared and, under auto research, refilled, as on completion.
        foreach (ResearchSlot slot in p.ResearchSlots)
            if (slot.Tech == chosen.Id)
            {
                slot.Clear();
                if (p.AutoResearch) PickResearch(p, chosen.ResearchField, true);
            }
    }

    /// <summary>
    /// A tech is researchable when it is unknown, all its prerequisites are known, and it is not a
    /// kind 6 tech for species 0.
    /// </summary>
    private static bool CanResearch(Player p, TechInfo tech) =>
        !p.Knows(tech.Id)
        && (tech.Kind != 6 || !p.Species.Is(0))
        && tech.Prerequisites.All(p.Knows);

    /// <summary>
    /// Lists the techs a player can start in one field, leaving out any already held by a research
    /// slot.
    /// </summary>
    private IEnumerable<TechInfo> Open(Player p, int field) =>
        Tables.Techs.Where(t => !p.Knows(t.Id) && t.ResearchField == field
                                && p.ResearchSlots.All(s => s.Tech != t.Id)
                                && CanResearch(p, t));
}
