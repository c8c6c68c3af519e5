using System;
using System.Collections.Generic;
using System.Linq;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Numerics;
using PellaDex.Sim.Players;
using PellaDex.Sim.Saving;
using ColonyStructure = PellaDex.Sim.Players.Structure;

namespace PellaDex.Sim;

public sealed partial class Game
{
    /// <summary>Empire-wide yearly income, less the basic structures' upkeep.</summary>
    public static double AnnualIncome(Player p) =>
        p.Income * 10D - p.StructureUpkeep[2] - p.StructureUpkeep[0] - p.StructureUpkeep[1];

    /// <summary>Research, industry or ecology: the percentage scales the colonies' upkeep.</summary>
    public static double SpendingCost(Player p, int field) =>
        p.Spending[field] * 0.01 * p.ImprovementUpkeep[field + 1];

    /// <summary>$20 per unit of funding, charged whole.</summary>
    public static double SubsidyCost(Player p) => p.Funding * 20D;

    /// <summary>Not scaled by the spending percentages: basic buildings, advisors, combat.</summary>
    public static double FixedUpkeep(Player p) =>
        p.StructureUpkeep[2] + p.StructureUpkeep[1] + p.StructureUpkeep[0] + p.Upkeep;

    /// <summary>
    /// Each spending percentage scales the improvement upkeep one slot above it (field i goes with
    /// slot i + 1, as in SpendingCost). Example: Income 50, Spending[0] 40 on ImprovementUpkeep[1]
    /// 100 gives 500 - 40 before the other terms.
    /// </summary>
    public static double NetIncome(Player p) => p.Income * 10D
        - p.Spending[0] * p.ImprovementUpkeep[1] * 0.01
        - p.Spending[1] * p.ImprovementUpkeep[2] * 0.01
        - p.Spending[2] * p.ImprovementUpkeep[3] * 0.01
        - SubsidyCost(p) - FixedUpkeep(p);

    /// <summary>The per-colony figure of the Colony window.</summary>
    public static double ColonyUpkeep(Colony c)
    {
        // Same pairing as SpendingCost: spending field i scales ImprovementUpkeep[i + 1], so sp[1]
        // goes with slot 2 and sp[0] with slot 1.
        double[] sp = c.Owner.Spending;
        double res = sp[1] * 0.01 * c.ImprovementUpkeep[2];
        double ind = sp[0] * 0.01 * c.ImprovementUpkeep[1];
        double eco = sp[2] * 0.01 * c.ImprovementUpkeep[3];
        return res + ind + eco + c.StructureUpkeep;
    }

    /// <summary>Skips the empty slots of <c>FVPLANS</c>, from the colony's plan.</summary>
    public static int StepPlan(Colony colony, int step) => StepPlan(colony.Owner, colony.Plan, step);

    public static int StepPlan(Player player, int slot, int step)
    {
        int next = slot;
        // The double modulo keeps a negative step in range: slot 0 with step -1 gives (-1 % 10 +
        // 10) % 10 = 9. The loop needs at least one filled plan slot, and step 0 from an empty
        // slot never ends.
        do next = ((next + step) % Player.PlanSlots + Player.PlanSlots) % Player.PlanSlots;
        while (player.Plans[next] == null);
        return next;
    }

    /// <summary><c>updateColony</c>: only a filled plan slot of a colony out of combat is taken.</summary>
    public static void SetColonyPlan(Planet planet, int plan)
    {
        // The uint cast rejects negative plans and plans of 10 or more in one comparison.
        if (planet.Colony is not { } colony || planet.InCombat
            || (uint)plan >= Player.PlanSlots || colony.Owner.Plans[plan] is null) return;
        colony.Plan = plan;
    }

    /// <summary>
    /// Every player's history is appended before any HistoryRecorded is raised, so a handler sees
    /// the whole year for all players.
    /// </summary>
    private void RecordHistory(ref StepEvents events)
    {
        foreach (Player p in Players) RecordHistory(p);
        foreach (Player p in Players) Raise(p, StepEvents.HistoryRecorded);
    }

    /// <summary>
    /// <c>recordHistory</c>. The formula and the weights come from the game.
    /// </summary>
    private void RecordHistory(Player p)
    {
        // Each series is truncated to int before it is stored. Research and espionage are kept at
        // ten times their points.
        int wealth = X87.ToInt(p.Money), colonies = p.Colonies.Count,
            fleetStrength = p.Fleets.Sum(f => f.Strength),
            research = X87.ToInt(p.ResearchPoints * 10D),
            construction = p.Colonies.Sum(c => X87.ToInt(c.Resources[3])),
            yardWork = 0;
        // Only colonies with a kind-5 structure add to yardWork, fed with ten times their third
        // resource.
        foreach (Colony c in p.Colonies)
            if (c.FirstOfKind(5) is { } shipyard) yardWork += X87.ToInt(YardWork(shipyard, c.Resources[3] * 10D));
        int espionage = X87.ToInt(p.EspionagePoints * 10D), techsKnown = p.KnownCount,
            population = p.Colonies.Sum(c => X87.ToInt(c.Resources[4]));

        // The game's formula: each term as a C cast, so each one truncates on its own.
        int score = X87.ToInt(wealth / 20000) + colonies + X87.ToInt(population / 5)
            + X87.ToInt(research * 0.01) + X87.ToInt(fleetStrength / 100)
            + X87.ToInt(construction * 0.01) + X87.ToInt(yardWork * 0.01)
            + X87.ToInt(espionage * 0.01) + X87.ToInt(techsKnown * 0.2);

        // The series index is fixed: readers find each figure by slot, with the score always last
        // in slot 9.
        EmpireHistory history = p.History;
        history.Append(EmpireHistory.Money, wealth);
        history.Append(EmpireHistory.Colonies, colonies);
        history.Append(EmpireHistory.FleetStrength, fleetStrength);
        history.Append(EmpireHistory.Population, population);
        history.Append(EmpireHistory.Research, research);
        history.Append(EmpireHistory.Construction, construction);
        history.Append(EmpireHistory.YardWork, yardWork);
        history.Append(EmpireHistory.Espionage, espionage);
        history.Append(EmpireHistory.TechsKnown, techsKnown);
        history.Append(EmpireHistory.Score, score);
    }

    private int TurnAdvisors(Player owner, Player target, bool governors)
    {
        int changed = 0;
        // Next(100) + 1 runs 1..100, so "< 16" is a 15% chance for governors and "< 26" is 25% for
        // the others. Advisors already turned by this owner are skipped, so the count holds new
        // turns only.
        foreach (Advisor advisor in target.Advisors)
            if (advisor.IsGovernor == governors && advisor.TurnedBy != owner)
                if (Random.Next(100) + 1 < (governors ? 16 : 26)) { advisor.TurnedBy = owner; ++changed; }
        return changed;
    }

    private int Assassinate(Player target)
    {
        int killed = 0;
        // The loop walks a snapshot, because advisors are removed from the list during it.
        foreach (Advisor advisor in target.Advisors.ToList())
            if (!advisor.IsGovernor && Random.Next(100) + 1 < 26)
            { target.Advisors.Remove(advisor); ++killed; }
        return killed;
    }

    private int RevealSystems(Player owner, Player target)
    {
        int revealed = 0;
        // A 50% chance for each star the target sees and the owner does not.
        foreach (Star star in Universe.Stars)
            if (star.Sight[owner.Index] == 0 && star.Sight[target.Index] != 0
                && Random.Next(100) + 1 < 51) { UpdateSight(star, owner); ++revealed; }
        return revealed;
    }

    /// <summary>ESPTECHST checks <c>haveTechnology</c>: the target has to know it.</summary>
    private int StealTechs(Player owner, Player target)
    {
        int stolen = 0;
        // Ids 0..899 are tried. Each tech the target knows and the owner lacks has a 15% chance.
        for (int id = 0; id < 900; ++id)
            if (target.Knows(id) && !owner.Knows(id)
                && Random.Next(100) + 1 < 16) { LearnTech(owner, Tables.Tech(id)); ++stolen; }
        return stolen;
    }

    // ------------------------------------------------------------------- Fleet -----

    internal void FleetUpkeep(Fleet fleet, bool all)
    {
        // The level is read once, before any ship trains, so training this turn does not change
        // it.
        int training = TrainingLevel(fleet);
        if (fleet.Owner.Support >= 100D || all)
        {
            double hulls = 0, repair = 0;
            foreach (Design ship in fleet.Ships)
            {
                Train(ship, training);
                // An empty fleet never enters the second loop, so repair / hulls is never taken
                // with zero hulls.
                ++hulls;
                repair += RepairFigure(ship);
            }
            // The repair is boosted only for a fleet with no orders, parked at a colony with a
            // kind-5 structure that is its own or covered by treaty 3. The boost is (count + 4)
            // times, so 2 units make it sixfold.
            if (fleet.Orders.Count == 0 && fleet.OrbitCenter is Planet parked
                && parked.Colony is { } colony && colony.FirstOfKind(5) is { } yard
                && (colony.Owner == fleet.Owner || fleet.Owner.Treaties[colony.Owner.Index].Has(3)))
                repair *= yard.Count + 4D;
            // Every ship gets the fleet's average figure, not its own. With all set, SetupRepair
            // is used instead.
            foreach (Design ship in fleet.Ships)
                RepairShip(ship, all ? SetupRepair : repair / hulls);
        }
        else
        {
            // FLTDISLO: part of the fleet stops feeding, roll by roll.
            double chance = 100D - fleet.Owner.Support;
            // The loop walks a snapshot, because RemoveShip changes the ship list.
            foreach (Design ship in fleet.Ships.ToList())
            {
                Train(ship, training);
                if (Random.Next(100) + 1 > chance) continue;
                ship.Structure -= (ship.Type + 1) * 10;
                if (ship.Structure <= 0) fleet.RemoveShip(ship, Tables.Tech);
            }
        }
        // Stats are refreshed after the repairs and losses of either branch.
        fleet.UpdateStats(Tables.Tech);
    }

    /// <summary>Training follows the infrastructure: a fully staffed structure at an own colony.</summary>
    private static int TrainingLevel(Fleet fleet)
    {
        // A fleet gets no training unless it orbits a planet whose colony it owns.
        if (fleet.OrbitCenter is not Planet { Colony: { } colony } || colony.Owner != fleet.Owner)
            return 0;
        ColonyStructure? yard = colony.FirstOfKind(6);
        // Percent must be exactly 100, so the formula below reduces to count + 2. Example: 3 units
        // give 5 experience.
        if (yard is null || yard.Percent != 100D) return 0;
        return fleet.Ships.Any(s => s.ExperienceLevel < 2)
            ? X87.ToInt((yard.Count + 2D) * yard.Percent * 0.01) : 0;
    }

    /// <summary><c>addXP</c>, only below the top experience level.</summary>
    private static void Train(Design ship, int training)
    {
        if (training != 0 && ship.ExperienceLevel < 2) ship.AddExperience(training);
    }

    /// <summary>
    /// <c>getRepairFigure</c>: the experience and the hull are percentages, the species a
    /// multiplier.
    /// </summary>
    private static double RepairFigure(Design ship)
    {
        // A type-2 hull has a base of 30. A 20% level bonus gives 36, and the species multiplier
        // raises that to 43.2.
        double amount = (_repairByLevel[ship.ExperienceLevel] * 0.01 + 1) * ((ship.Type + 1) * 10D);
        return ship.Owner?.Species.Is(/* efficient repair */ 5) == true ? amount * 1.2 : amount;
    }

    private static void RepairShip(Design ship, double amount)
    {
        // At most half of the amount goes to the hull, capped at the missing structure. The rest
        // goes to component damage. A ship at full structure puts it all into components.
        double spare = amount;
        if (ship.Structure < ship.MaxStructure)
        {
            double hull = Math.Min(amount * 0.5, ship.MaxStructure - ship.Structure);
            spare = amount - hull;
            ship.Structure = Math.Min(ship.MaxStructure, ship.Structure + X87.ToInt(hull));
        }
        foreach (Component component in ship.Components)
        {
            // Stops only when spare is exactly zero.
            if (spare == 0) return;
            // Components at condition 100 or more take none of the spare.
            if (component.Condition >= /* HPCONDITION */ 100) continue;
            int extra = Math.Min(X87.ToInt(spare), component.Damage);
            component.Damage -= extra;
            spare -= extra;
        }
    }

    // ----------------------------------------------------------------- diplomacy -----

    /// <summary><c>disablediplomacy</c> in DIPLOMATIC, <c>alpha=100</c> otherwise.</summary>
    public static bool TreatyOpen(Player me, Player other, int state)
    {
        // States 0 and 1 are open while not held. States 2 and 3 need treaty 1. State 4 needs 1, 2
        // and 3 but not 4 itself. Higher states need 4.
        Treaty treaty = me.Treaties[other.Index];
        return state switch
        {
            0 or 1 => !treaty.Has(state),
            2 or 3 => treaty.Has(1),
            4 => !treaty.Has(4) && treaty.Has(1)
                && treaty.Has(3) && treaty.Has(2),
            _ => treaty.Has(4),
        };
    }

    /// <summary>
    /// <c>treatyClick</c>. The numbers are deliberate: <c>offerTreaty(packet,...,id)</c> keeps
    /// the very id the response protocol expects.
    /// </summary>
    public StepEvents TreatyClick(Player me, Player other, int state)
    {
        int slot = me.Treaties[other.Index].Slot(state);
        switch (state)
        {
            case 0:
                return slot == 0 ? ReplyTreaty(me, other, 0, 1) : StepEvents.None;
            case 1:
                if (slot == 2) return ReplyTreaty(me, other, 1, 0);
                if (slot != 0) return StepEvents.None;
                Treaty t = me.Treaties[other.Index];
                // Without treaty 0, state 1 is answered only when treaty 4 is held, and otherwise
                // nothing happens.
                if (!t.Has(0))
                    return t.Has(4)
                        ? ReplyTreaty(me, other, 1, 1) : StepEvents.None;
                return OfferTreaty(me, other, 1);
            case 4:
                return slot switch
                {
                    0 => OfferTreaty(me, other, 4),
                    2 => ReplyTreaty(me, other, 4, 0),
                    _ => StepEvents.None,
                };
            default:
                return slot switch
                {
                    0 => OfferTreaty(me, other, state),
                    1 or 2 => ReplyTreaty(me, other, state, 0),
                    _ => StepEvents.None,
                };
        }
    }

    // ----------------------------------------------------------------- fleet orders ---

    /// <summary>
    /// GALAXY.CPP:603-636. The mod's checkpoint: a mod stays out of the ways a game is
    /// saved, so a reloaded galaxy still gets combat resolution back.
    /// </summary>
    [ModApi]
    [field: NotSaved]
    public Func<Game, Fleet, ISpaceObject, bool>? TakeOverBattle { get; set; }

    /// <summary>The mod's own judgment of a colony, in place of the governor one.</summary>
    [ModApi]
    [field: NotSaved]
    public Func<Game, Colony, ColonyRating?>? RateColony { get; set; }

    /// <summary>The mod's attack order, to hold off while a probe might still speak.</summary>
    [ModApi]
    [field: NotSaved]
    public Func<Game, Fleet, ISpaceObject, double?>? RateAttack { get; set; }

    // ------------------------------------------------ mod: war and consequences ---

    /// <summary>Whether the two empires' treaty with each other stands at war.</summary>
    [ModApi]
    public static bool AtWar(Player a, Player b)
        => !ReferenceEquals(a, b) && a.Treaties[b.Index].Level() == 0;

    /// <summary>
    /// Enters a state of war, between the offers: what the game makes the players offer and
    /// answer. Not the reciprocal charge of the diplomacy, this is not a treaty of the game.
    /// </summary>
    [ModApi]
    public void DeclareWar(Player a, Player b)
    {
        // A player's treaty with itself is never touched.
        if (ReferenceEquals(a, b)) return;
        StepEvents events = StepEvents.None;
        // Both directions are set before either player is raised, so handlers see the same state
        // from both sides, and both get the same events.
        SetTreaty(a, b, 0, 1, ref events);
        SetTreaty(b, a, 0, 1, ref events);
        Raise(a, events);
        Raise(b, events);
    }

    /// <summary>
    /// Tonight's fights, as the battle lists of the Galaxy window: the orders the next night
    /// turn acts upon. The mod's battle system calls this with its own recurrence.
    /// </summary>
    [ModApi]
    public void ReportFights(IEnumerable<ModFight> fights)
    {
        // Entries look like "fID>pID" or "fID>fID" and are joined by ';'. A target that is neither
        // a Planet nor a Fleet fails the cast.
        string list = string.Join(';', fights.Select(f =>
            "f" + FormatId(f.Fleet.ObjectId) + ">" + (f.Target is Planet p ? "p" + FormatId(p.ObjectId) : "f" + FormatId(((Fleet)f.Target).ObjectId))));
        // An empty list removes the key, so Fights then returns an empty list.
        if (list.Length == 0) ModState.Remove(FightsKey);
        else ModState[FightsKey] = list;
    }

    /// <summary>The fights named right now, the lists of the game's own line.</summary>
    [ModApi]
    public IReadOnlyList<ModFight> Fights(Star star)
    {
        if (!ModState.TryGetValue(FightsKey, out string? list))
            return Array.Empty<ModFight>();
        var fights = new List<ModFight>();
        foreach (string entry in list.Split(';'))
        {
            // Malformed entries, attackers not found at this star or with no ships left, and
            // targets not found are all dropped quietly.
            string[] parts = entry.Split('>');
            if (parts.Length != 2) continue;
            if (FindLayoutObject(parts[0], star) is not Fleet attacker || attacker.Ships.Count == 0) continue;
            if (FindLayoutObject(parts[1], star) is { } target) fights.Add(new ModFight(attacker, target));
        }
        return fights;
    }

    // ------------------------- mod: weapon and battle system ---

    /// <summary>
    /// Step of a field: one row of the <c>frameworktemplate</c> each
    /// (<c>getPlayerMaxWeaponLevel</c>, CBPLAYER.CPP:2401).
    /// </summary>
    [ModApi]
    public int MineFieldLevel(TechInfo field) => Tables.IndexInKind(field) + 1;

    /// <summary><c>getAutoDamage</c>: the weighted average of the weapons, no weapon but missiles.</summary>
    [ModApi]
    public int ShipAttack(Design ship) => ship.AutoDamage(Tables.Tech);

    /// <summary><c>getDefend</c>, the worst three thirds of the defense curve.</summary>
    [ModApi]
    public static int ShipDefense(Design ship) => ship.CombatDefense();

    /// <summary><c>componentHitFactor</c>: the wounds spread over the parts, like the structure.</summary>
    [ModApi]
    public static double ComponentHitChance(Design ship) => Math.Clamp(ship.ComponentHitThreshold() / 1000.0, 0, 1);

    /// <summary><c>doComponentDamage</c>, in 0..1000 of a part: returns what is left over.</summary>
    [ModApi]
    public static int DamageComponents(Design ship, int amount) => ship.SpreadOverComponents(amount);

    /// <summary>
    /// <c>doShipDamage</c>: takes the hull points the battle resolver has computed, the
    /// ship dies when its structure does and leaves its fleet (CBCOMBAT.CPP:223).
    /// </summary>
    [ModApi]
    public bool DamageShip(Design ship, int amount, Player? by = null)
    {
        Fleet? fleet = ship.Fleet;
        // Returns true only when the ship is destroyed. A ship outside a fleet or a non-positive
        // amount changes nothing.
        if (fleet is null || amount <= 0) return false;
        ship.Structure -= amount;
        if (ship.Structure > 0) return false;
        // The owner is read before RemoveShip, for the event and the incident.
        Player owner = fleet.Owner;
        fleet.RemoveShip(ship, Tables.Tech);
        Happen(new ModEvent(ModEventKind.ShipDestroyed, owner, by, Ship: ship));
        // An incident is recorded only when the attacker is known.
        if (by is not null) Incident(by, owner, IncidentKind.ShipDestroyed, 0);
        return true;
    }

    /// <summary>
    /// Attack and defense of a colony against a fleet, the defense attack of
    /// <c>incommingAlien</c>: the summed shots of the guns, missiles included
    /// (CBSHIP.CPP:594).
    /// </summary>
    [ModApi]
    public int DefenseAttack(Colony colony)
        => colony.Structures.Where(s => _defenseKinds.Contains(s.Tech.Kind))
            .Sum(s => s.Count * s.WeaponTechs.OfType<TechInfo>().Sum(w => w.Damage.Max()));

    /// <summary>The hit points the colony's weapon structures will stand, in the game's unit.</summary>
    [ModApi]
    public static double DefenseHitPoints(Colony colony)
        => colony.Structures.Where(s => _defenseKinds.Contains(s.Tech.Kind))
            .Sum(s => s.HitPoints);

    /// <summary>
    /// Takes a battle's damage on the colony's weapon structures: they are removed as they
    /// are destroyed, in the Colony window, with no planet's hit point.
    /// </summary>
    [ModApi]
    public void DamageDefenses(Colony colony, double amount)
    {
        // Ends when the amount is used up or no defense structure is left. Each pass depends on
        // the stack being removed once its hit points reach 0.
        while (amount > 0)
        {
            ColonyStructure? next = colony.Structures
                .FirstOrDefault(s => _defenseKinds.Contains(s.Tech.Kind));
            if (next is null) return;
            amount = DamageStructure(next, amount);
        }
    }

    /// <summary>
    /// Puts a structure to use against the coming battle: the same hit points, the units are
    /// lost only once the figure covers them, and the rest carries on to the next structure's
    /// own figure. Returns what the structure did not absorb.
    /// </summary>
    [ModApi]
    public double DamageStructure(ColonyStructure stack, double amount)
    {
        Colony colony = stack.Colony;
        if (amount <= 0 || !colony.Structures.Contains(stack)) return amount;
        double absorbed = Math.Min(amount, stack.HitPoints);
        stack.HitPoints -= absorbed;
        /* One unit gone, when the figure covers as many hit points as the
           structure lost since the last one. Not one unit per call: the battle
           feeds this several times, shot after shot. */
        double unit = stack.MaxHitPoints / stack.Count;
        while (stack.Count > 0
               && stack.HitPoints <= unit * (stack.Count - 1)
               + 1e-9 && colony.Structures.Contains(stack))
            RemoveStructureUnit(stack);
        // A stack emptied of hit points loses another unit even if the rule above kept it.
        if (stack.HitPoints <= 0 && colony.Structures.Contains(stack)) RemoveStructureUnit(stack);
        return amount - absorbed;
    }

    // ---------------------------------- mod: consequences of a battle won or lost ---

    /// <summary>
    /// The people the battle took, in colonists: the killbombs of
    /// <c>CHANCEKILLPEOPLEBYBOMB</c>, whose count the mod resolves its own way
    /// (CBPLANET.CPP:1661).
    /// </summary>
    [ModApi]
    public void Bombard(Colony colony, double amount)
    {
        StepEvents events = StepEvents.None;
        // Population never goes below zero.
        SetColonyResource(colony, 4, Math.Max(0, colony.CurrentPopulation - amount), ref events);
        Raise(colony.Owner, events);
    }

    /// <summary>
    /// A colony on a planet taken by a fleet: the same transfer as <see cref="MovingColony"/>,
    /// without the ship the colonists are carried by, leaving the two empires at war
    /// (CBPLANET.CPP:1294).
    /// </summary>
    [ModApi]
    public void CaptureColony(Colony colony, Player taker)
    {
        Player giver = colony.Owner;
        if (ReferenceEquals(giver, taker)) return;
        StepEvents events = StepEvents.None;
        // Population is read before the handover and is what the incident reports.
        double lost = colony.CurrentPopulation;
        // The handover comes first, so war is set between the new owner and the old one.
        HandOverColony(colony, giver, taker, ref events);
        SetTreaty(taker, giver, 0, 1, ref events);
        SetTreaty(giver, taker, 0, 1, ref events);
        /* CHG_POP at the planet's own level, past the colony's reserves: what
           the giver lost on the taker's hands is the ledger's to tell. */
        Incident(taker, giver, IncidentKind.ColonyTaken, lost);
        Raise(giver, events);
        Raise(taker, events);
    }

    // ------------------------------------- mod: staging a situation (for tests) ---

    /// <summary>Something to the player, as a governor would speak.</summary>
    [ModApi]
    public void Tell(Player player, string text)
        => Notify(new GameNotice(NoticeKind.ModMessage, player, Text: text));

    /// <summary>Straight money, to stage a situation.</summary>
    [ModApi]
    public static void GiveMoney(Player player, double amount) => player.Money += amount;

    /// <summary>A technology learned, as research would pay it.</summary>
    [ModApi]
    public void TeachTech(Player player, TechInfo tech) => LearnTech(player, tech);

    /// <summary>A fleet put in orbit, to stage an encounter.</summary>
    [ModApi]
    public Fleet SpawnShips(Player player, Planet planet, Design design, int count)
    {
        // First throws when no star holds the planet.
        Star star = Universe.Stars.First(s => s.Planets.Contains(planet));
        Fleet fleet = CreateFleet(player, star, planet);
        // Ships are capped at 21 in the fleet, and any surplus is dropped. A count of 0 or less
        // gives an empty fleet.
        for (int n = 0; n < count && fleet.Ships.Count < Fleet.MaxShips; ++n)
        {
            Design ship = NewShip(design);
            ship.Owner = player;
            fleet.AddShip(ship, Tables.Tech);
        }
        return fleet;
    }

    /// <summary>Population, through the colony's resource rather than the ledger.</summary>
    [ModApi]
    public void SetPopulation(Colony colony, double population)
    {
        StepEvents events = StepEvents.None;
        SetColonyResource(colony, 4, Math.Max(0, population), ref events);
        Raise(colony.Owner, events);
    }

    /// <summary>Peace between two empires that are at war.</summary>
    [ModApi]
    public void MakePeace(Player a, Player b)
    {
        if (ReferenceEquals(a, b)) return;
        StepEvents events = StepEvents.None;
        SetTreaty(a, b, 1, 1, ref events);
        SetTreaty(b, a, 1, 1, ref events);
        Raise(a, events);
        Raise(b, events);
    }

    [ModApi] public static int TreatyLevel(Player from, Player toward) => from.Treaties[toward.Index].Level();

    // ``ModEvent``: every decided consequence, as it happens.
    [ModApi]
    [field: NotSaved]
    public event Action<Game, ModEvent>? Happened;

    private void Happen(ModEvent e)
    {
        // While _handingOver is set, ColonyFounded and ColonyDestroyed are not passed to mods.
        if (_handingOver && e.Kind is ModEventKind.ColonyFounded or ModEventKind.ColonyDestroyed) return;
        Happened?.Invoke(this, e);
    }

    /// <summary>An order added to a fleet's list: clears the ships' pending refit and skips a repeat of the last order.</summary>
    public void GiveOrder(Fleet fleet, Order order)
    {
        // Refits are cleared even when the order below is dropped as a repeat.
        foreach (Design ship in fleet.Ships) ship.Refit = null;
        if (fleet.Orders.Count == 0)
        {
            fleet.Orders.Add(order);
            // Only a first order takes the fleet out of orbit.
            fleet.LeaveOrbit();
            return;
        }
        Order last = fleet.Orders[^1];
        var (lx, ly) = last.Position;
        var (nx, ny) = order.Position;
        // An order to the same point, or to the same target object, as the last one is dropped.
        if (lx == nx && ly == ny) return;
        if (last.Target is { } lt && order.Target is { } nt && ReferenceEquals(lt, nt)) return;
        fleet.Orders.Add(order);
    }

    /// <summary>One of the game's four fleet modes (<c>FLITTYPE_*</c>).</summary>
    public void SetMode(Fleet fleet, FleetMode mode) => fleet.Mode = mode;

    private void MoveFleet(Fleet fleet, ref StepEvents events)
    {
        // getShipSpeed: a boost multiplies the speed tenfold while its ticks last.
        double speed;
        // Retreating is cleared only once the boost has run out.
        if (fleet.BoostTicks >= 1)
        {
            speed = fleet.Speed * 10D;
            --fleet.BoostTicks;
        }
        else
        {
            fleet.Retreating = false;
            speed = fleet.Speed;
        }
        // Leftover speed carries on to the next order, so several legs can be covered in one step.
        while (speed > 0)
        {
            if (fleet.Orders.Count == 0)
            {
                fleet.OrbitStep();
                break;
            }
            Order order = fleet.Orders[0];
            var (targetX, targetY) = order.Position;
            // The direction is truncated to an index into the Cos and Sin tables.
            int direction = X87.ToInt(Direction(fleet.X, fleet.Y, targetX, targetY));
            double distance = Distance(targetX, targetY, fleet.X, fleet.Y);
            /* A fleet can't arrive on his target's center: it stops short of it
               (ADDAMOUNT), with no target left, only the last leg. */
            if (fleet.Orders.Count == 1 && order.Target is { } goal)
            {
                // Only the last order with a target stops short. The distance never goes negative.
                distance -= StopDistance(fleet, goal);
                if (distance < 0) distance = 0;
            }
            double move = distance <= speed ? distance : speed;
            speed -= move;
            // Adding 0.5 before truncating rounds to the nearest cell for non-negative
            // coordinates.
            int x = X87.ToInt(Tables.Cos[direction] * move + fleet.X + 0.5);
            int y = X87.ToInt(Tables.Sin[direction] * move + fleet.Y + 0.5);
            fleet.MoveTo(x, y);
            // Arrival needs the whole leg covered, and a leg cut short by speed does not count.
            if (move == distance) Arrive(fleet, ref events);
        }
    }

    /// <summary>
    /// The distance left at the arrival: a planet's stop distance, and the smaller
    /// stop toward a friendly fleet when not attacking (SPACE.H).
    /// </summary>
    private static double StopDistance(Fleet fleet, ISpaceObject target) => target switch
    {
        Planet or StarCenter => PlanetStopDistance,
        Fleet other
            /* FLITTYPE_ATTACK or AI_ATTACK: the aggressor stops short of the
               intruder, in the middle of combat range. */
            => !(other.Owner == fleet.Owner || fleet.Owner.Treaties[other.Owner.Index].Level() > 1)
               || fleet.Mode == FleetMode.Attack ? 50 : 5,
        _ => 0,
    };
}
