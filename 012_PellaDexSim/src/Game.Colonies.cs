using PellaDex.Sim.Combat;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Numerics;
using PellaDex.Sim.Players;
using PellaDex.Sim.Setup;

namespace PellaDex.Sim;

public sealed partial class Game
{
    // ------------------------------------------------------ space object ids

    /// <summary>
    /// A fleet of every design the player has, for as long as the fleet takes them; computer
    /// players leave out designs of type 0 and 2.
    /// </summary>
    private Fleet MoreShips(Player player, Planet planet)
    {
        // The planet must belong to a star; First throws otherwise.
        var fleet = CreateFleet(player, Universe.Stars.First(s => s.Planets.Contains(planet)), planet);
        foreach (var design in player.Designs)
        {
            if (design is null || (player.IsAi && design.Type is 0 or 2))
            {
                continue;
            }
            // The first ship the fleet refuses ends the loop, so later designs are not tried.
            if (!fleet.AddShip(NewShip(design), id => Tables.Tech(id)))
            {
                break;
            }
        }
        return fleet;
    }

    // -------------------------------------------------------------- colonization

    /// <summary>
    /// Colonises, in every star, the first free planet of a settleable class.
    /// </summary>
    private void ColonizeSectors(Player player, ref StepEvents events)
    {
        foreach (var star in Universe.Stars)
        {
            UpdateSight(star, player);
            var target = star.Planets.FirstOrDefault(p => p.Colony is null && p.Class != PlanetClass.Gas);
            if (target is not null)
            {
                Colonize(player, target, 1, ref events);
            }
        }
    }

    /// <summary>
    /// Sets up a planet battle: the other player gets its best orbital defences at its first
    /// colony, and a fleet of the player's designs is ordered onto that planet.
    /// </summary>
    private void PlanetCombat(Player player, ref StepEvents events)
    {
        var other = Players.FirstOrDefault(p => p != player && !p.Eliminated);
        if (other is null || other.Colonies is not { Count: > 0 })
        {
            return;
        }

        Observe(player);
        ResearchAll(other);
        FinishAll(other, ref events);
        var planet = other.Colonies[0].Planet;
        var colony = other.Colonies.First(c => c.Star == other.Colonies[0].Star);

        // Both kinds are added first, and then each is finished instantly.
        foreach (var kind in new[] { 9, 10 })
        {
            var best = BestOfKind(other, kind);
            if (best >= 0)
            {
                AddStructure(colony, Tables.Tech(best));
            }
        }

        foreach (var kind in new[] { 10, 9 })
        {
            var structure = colony.FirstOfKind(kind);
            if (structure is not null)
            {
                BuildStructure(structure, InstantBuild);
            }
        }

        var defenders = MoreShips(player, planet);
        GiveOrder(defenders, Order.To(planet));
        defenders.MoveTo(planet.X, planet.Y);
    }

    /// <summary>A fleet of each side is placed at the other's first colony and the player's is ordered to attack.</summary>
    private void FleetCombat(Player player)
    {
        var other = Players.FirstOrDefault(p => p != player);
        if (other is null || other.Colonies is not { Count: > 0 })
        {
            return;
        }

        Observe(player);
        var planet = other.Colonies[0].Planet;
        var attackers = MoreShips(player, planet);
        var defenders = MoreShips(other, planet);
        GiveOrder(attackers, Order.To(defenders));
        attackers.MoveTo(defenders.X, defenders.Y);
    }

    /// <summary>Founds a colony on an empty planet.</summary>
    internal Colony Colonize(Player player, Planet planet, int generation, ref StepEvents events)
    {
        var star = Universe.Stars.First(s => s.Planets.Contains(planet));
        // The improvement array holds one slot per kind -2 technology, indexed by IndexInKind.
        var colony = new Colony(player, planet, star.Index, Tables.OfKind(-2).Count());
        // Inserting at the front makes Colonies[0] the newest colony, which the combat setups use
        // as their target.
        player.Colonies.Insert(0, colony);
        planet.Colony = colony;
        planet.Owner = player;
        Happen(new ModEvent(ModEventKind.ColonyFounded, player, null, planet));

        foreach (var tech in Tables.OfKind(-2))
        {
            if (player.KnownTechs.Contains(tech.Id))
            {
                colony.Improvements[ImprovementSlot(tech)] = new Improvement(tech);
            }
        }

        if (!player.Advisors.Any(a => a.Role == 5 && a.Star == star.Index))
        {
            player.Advisors.Insert(0, PlayerCreation.NewAdvisor(this, player, 5, star.Index));
        }

        if (generation is 2 or 3)
        {
            // Generation 2 starts with a population of 3 and generation 3 with 5. Generation 3
            // also gets an instantly built kind 7 structure.
            SetColonyResource(colony, 4, generation == 2 ? 3 : 5, ref events);
            if (generation == 3)
            {
                var missileBase = PlayerCreation.BestKnown(player, Tables, 7);
                AddStructure(colony, Tables.Tech(missileBase));
                var structure = colony.FirstOfKind(7);
                if (structure is not null)
                {
                    BuildStructure(structure, InstantBuild);
                }
            }
            CompleteFirstConstructionImprovement(colony);
        }

        // Sight is updated after the planet's owner changes, so the new colony is seen.
        UpdateSight(star, null);
        ResupplyAll();
        FirstContact(star, player, ref events);
        return colony;
    }

    private int ImprovementSlot(TechInfo tech) => Tables.IndexInKind(tech);

    /// <summary>Completes the colony's first improvement that gives a flat amount of resource 3.</summary>
    private void CompleteFirstConstructionImprovement(Colony colony)
    {
        var tech = Tables.OfKind(-2).FirstOrDefault(t => t.Flat[3] != 0);
        if (tech is not null &&
            colony.Improvements[ImprovementSlot(tech)] is { } improvement)
        {
            // The large point amount is meant to finish the improvement in a single call.
            BuildImprovement(colony, improvement, 999_999);
        }
    }

    /// <summary>A new world adjacent to another culture's world opens first contact.</summary>
    private void FirstContact(Star star, Player player, ref StepEvents events)
    {
        foreach (var wormhole in star.Wormholes)
        {
            var partner = wormhole.Partner;
            if (partner is null)
            {
                continue;
            }
            var near = Universe.Stars[partner.Star];
            foreach (var other in Players)
            {
                var neighbour = !other.Eliminated &&
                              (near.Planets.Any(p => p.Owner == other) || near.Fleets.Any(f => f.Owner == other));
                // Only players still at treaty level 200 with each other are moved to level 1.
                // Both directions are set so the pair stays symmetric.
                if (other != player && neighbour && player.Treaties[other.Index].Level() == 200)
                {
                    SetTreaty(player, other, 1, 1, ref events);
                    SetTreaty(other, player, 1, 1, ref events);
                    Met(player, other);
                }
            }
        }
    }

    // ------------------------------------------------------------------ worlds

    internal void AddStructure(Colony colony, TechInfo tech)
    {
        if (!StructureAllowed(colony, tech.Kind))
        {
            return;
        }

        var existing = colony.FirstOfKind(tech.Kind);
        if (existing is not null)
        {
            // StructureAllowed already stops most kinds at five, and this cap keeps any kind at
            // five units or fewer.
            if (existing.Count + 1 < 6)
            {
                existing.Count++;
                existing.UnderWork = true;
            }
        }
        else
        {
            existing = new Structure(tech, colony) { UnderWork = true };
            colony.Structures.Insert(0, existing);
            // A new structure is fitted with every technology the owner already knows, so it
            // starts up to date.
            foreach (var known in Tables.Techs)
            {
                if (colony.Owner.KnownTechs.Contains(known.Id))
                {
                    FitStructure(existing, known);
                }
            }
        }

        // Upkeep is charged at the cost current when the unit is added. RemoveStructureUnit takes
        // back the cost current at removal.
        var price = TechLevels.Cost(existing.Tech, colony.Owner);
        colony.Owner.StructureUpkeep[StructureBucket(existing.Tech.Kind)] += price;
        colony.StructureUpkeep += price;
    }

    /// <summary>
    /// Whether one more unit of a structure kind may be added: the kind's technologies must be
    /// known, and for most kinds the count may not reach five or the best known installation level.
    /// </summary>
    internal bool StructureAllowed(Colony colony, int kind)
    {
        var player = colony.Owner;
        var held = colony.FirstOfKind(kind)?.Count ?? 0;
        var best = BestOfKind(player, kind);
        var lvl = best < 0 ? -1 : Tables.Tech(best).InstallationLevel;
        // When no technology of the kind is known, lvl is -1 and capacity is false. Example: with
        // a best installation level of 4, a colony holding 3 units may add one more, but one
        // holding 4 may not.
        var capacity = held < 5 && held < lvl;
        var race = player.Species;
        return kind switch
        {
            7 => capacity && Knows(player, 7) && Knows(player, 17),
            9 => capacity && Knows(player, 9) && Knows(player, 23),
            8 => capacity && Knows(player, 8) && (Knows(player, 15) || Knows(player, 16) || Knows(player, 19)),
            10 => held < 5 && Knows(player, 10),
            5 => capacity && Knows(player, 5),
            6 => !race.Is(Race.Maloril) && capacity && Knows(player, 6),
            _ => false,
        };
    }

    /// <summary>The best known technology of a structure kind, or -1 where none is known.</summary>
    public int BestOfKind(Player p, int kind) =>
        Tables.OfKind(kind).LastOrDefault(t => p.KnownTechs.Contains(t.Id))?.Id ?? -1;

    /// <summary>True where the player knows at least one technology of the kind.</summary>
    public bool Knows(Player p, int kind) => Tables.OfKind(kind).Any(t => p.KnownTechs.Contains(t.Id));

    /// <summary>
    /// Kinds 5 and 6 each keep their own upkeep bucket; every other kind shares bucket 2.
    /// </summary>
    private static int StructureBucket(int kind) => kind switch
    {
        5 => 0,
        6 => 1,
        _ => 2,
    };

    private static void RemoveStructureUnit(Structure structure)
    {
        var colony = structure.Colony;
        if (structure.Count > 1)
        {
            structure.Count--;
            // After the count drops, hit points are clamped so they never exceed MaxHitPoints.
            structure.HitPoints = Math.Min(structure.HitPoints, structure.MaxHitPoints);
        }
        else
        {
            colony.Structures.Remove(structure);
        }
        var price = TechLevels.Cost(structure.Tech, colony.Owner);
        colony.Owner.StructureUpkeep[StructureBucket(structure.Tech.Kind)] -= price;
        colony.StructureUpkeep -= price;
    }

    /// <summary>
    /// Adds or removes an improvement's per-population and flat yields and its upkeep.
    /// </summary>
    private void ApplyImprovement(Colony colony, Improvement improvement, bool add)
    {
        var tech = improvement.Tech;
        var resource = tech.Resource;
        var sign = add ? 1.0 : -1.0;
        // The yields are clamped at zero, so removing an improvement can never drive a yield
        // negative.
        colony.PerPopulation[resource] = Math.Max(0, colony.PerPopulation[resource] + sign * tech.PerPopulation[resource]);
        colony.Flat[resource] = Math.Max(0, colony.Flat[resource] + sign * tech.Flat[resource]);
        // Maximum population is recomputed only for resource 4, and only while the colony's flat
        // amount of it is non-zero.
        if (resource == 4 && colony.Flat[4] != 0)
        {
            colony.MaxPopulation = Colony.MaximumPopulation(colony.Owner, colony.Planet, colony);
        }
        var price = TechLevels.Cost(tech, colony.Owner);
        if (price > 0)
        {
            colony.Owner.ImprovementUpkeep[resource] += sign * price;
            // Only resources 1 to 3 are also tracked as upkeep on the colony; the player total
            // takes every resource.
            if (resource is >= 1 and <= 3)
            {
                colony.ImprovementUpkeep[resource] += sign * price;
            }
        }
    }

    /// <summary>The setter for a colony resource enforces its bounds and extinction.</summary>
    internal void SetColonyResource(Colony colony, int resource, double value, ref StepEvents events)
    {
        // Resource 2 alone may go negative; every other resource is clamped at zero.
        if (resource != 2 && value < 0)
        {
            value = 0;
        }
        if (resource == 4)
        {
            // Population is capped at the planet's maximum for this owner.
            value = Math.Min(value, Colony.MaximumPopulation(colony.Owner, colony.Planet, colony));
        }
        colony.Resources[resource] = value;
        // Extinction is checked after every resource write, not only population writes.
        if (colony.CurrentPopulation <= 0 && !colony.Destroyed)
        {
            DestroyColony(colony, ref events);
        }
    }

    /// <summary>
    /// A colony that is lost: its funding and completed improvements are taken back, its
    /// structures are removed one unit at a time, and the world is freed.
    /// </summary>
    private void DestroyColony(Colony colony, ref StepEvents events)
    {
        var player = colony.Owner;
        // The flag is set first so that a later resource change cannot destroy the same colony a
        // second time.
        colony.Destroyed = true;
        player.Colonies.Remove(colony);
        // Funding is clamped so that removing this colony's share never leaves the player below
        // zero.
        player.Funding = Math.Max(0, player.Funding - colony.Funding);
        colony.Funding = 0;
        foreach (var improvement in colony.Improvements.OfType<Improvement>())
        {
            if (improvement.Complete)
            {
                ApplyImprovement(colony, improvement, false);
            }
        }
        // Units are removed one at a time so that each unit's upkeep is taken back by
        // RemoveStructureUnit.
        while (colony.Structures.Count > 0)
        {
            RemoveStructureUnit(colony.Structures[0]);
        }
        colony.Planet.Colony = null;
        colony.Planet.Owner = null;
        UpdateSight(Universe.Stars[colony.Star], null);
        // The star's role 5 advisor goes only when no other colony of the player remains at that
        // star. This mirrors Colonize, which adds one advisor per star.
        if (!player.Colonies.Any(c => c.Star == colony.Star))
        {
            player.Advisors.RemoveAll(a => a.Role == 5 && a.Star == colony.Star);
        }
        Notify(new GameNotice(NoticeKind.ColonyLost, player, 0, null, colony.Planet, null));
        Happen(new ModEvent(ModEventKind.ColonyDestroyed, player, null, colony.Planet));
        // Elimination is checked last, after the planet has been freed and the colony has left the
        // player's list.
        CheckEliminationAndVictory(player, false, ref events);
    }

    // -------------------------------------------------------------- player orders

    /// <summary>
    /// Orders are taken only from a colonised world that is not under attack.
    /// </summary>
    private static Colony? Ordered(Planet planet)
    {
        var colony = planet.Colony;
        // A colony whose planet is in combat takes no orders.
        return colony is null || planet.InCombat ? null : colony;
    }

    /// <summary>Orders a number of warships of a known design from a shipyard.</summary>
    public void OrderShips(Player player, Planet planet, int designSlot, int count)
    {
        var colony = Ordered(planet);
        var yard = colony?.FirstOfKind(5);
        if (yard is null || player.Designs[designSlot] is not { } design)
        {
            return;
        }
        // A count of zero or less queues nothing.
        for (var i = 0; i < count; i++)
        {
            QueueShip(yard, NewShip(design));
        }
    }

    /// <summary>Orders an orbital structure: the editor queues exactly the chosen technology.</summary>
    public void OrderOrbital(Planet planet, int tech)
    {
        var colony = Ordered(planet);
        // Technology ids of zero or below are ignored.
        if (colony is not null && tech > 0)
        {
            AddStructure(colony, Tables.Tech(tech));
        }
    }

    /// <summary>The editor's scrap button removes one unit of an existing structure kind.</summary>
    public void Scrap(Planet planet, int kind)
    {
        var colony = Ordered(planet);
        var structure = colony?.FirstOfKind(kind);
        if (structure is not null)
        {
            RemoveStructureUnit(structure);
        }
    }

    /// <summary>
    /// The stop-build command cancels the top queued ship or scraps a half-made unit.
    /// </summary>
    public void StopWork(Planet planet)
    {
        var colony = Ordered(planet);
        if (colony is null)
        {
            return;
        }

        var yard = colony.FirstOfKind(5);
        if (yard is { Queue: { Count: > 0 } })
        {
            // The top of the queue is its last element.
            var top = yard.Queue[^1];
            yard.Queue.RemoveAt(yard.Queue.Count - 1);
            // An emptied queue resets progress, so the next order starts from nothing.
            if (yard.Queue.Count == 0)
            {
                yard.Progress = 0;
                yard.Total = 0;
            }
            // A cancelled refit order returns the old ship to the shipyard fleet.
            if (top.Refit is { } old)
            {
                // Both refit links are cleared before the old ship rejoins a fleet.
                top.Refit = null;
                old.Refit = null;
                ShipyardFleet(colony).AddShip(old, id => Tables.Tech(id));
            }
            return;
        }

        // When the queue is empty, a half-made or damaged unit is scrapped instead.
        var damaged = Fixed(Fixes.ScrapUnderWork)
            ? colony.Structures.FirstOrDefault(s => s.UnderWork && s.Percent < 100)
            : Damaged(colony);
        if (damaged is not null)
        {
            RemoveStructureUnit(damaged);
        }
    }

    /// <summary>Abandoning a settled colony makes the shipyard call for evacuation transports.</summary>
    public StepEvents Abandon(Planet planet)
    {
        var all = StepEvents.None;
        var colony = Ordered(planet);
        if (colony is null)
        {
            return all;
        }
        var player = colony.Owner;

        // The Mrrshan evacuate a colony into a fleet of transports, one per ten population and one more.
        if (player.Species.Is(Race.Mrrshan))
        {
            // One transport per ten population plus one, truncated. Example: 25 population gives
            // 25 × 0.1 + 1 = 3.5, which becomes 3 transports.
            var evacuate = (int)(colony.CurrentPopulation * 0.1 + 1);
            var fleet = CreateFleet(player, Universe.Stars[colony.Star], planet);
            fleet.Name = Tables.AbandonFleetName;
            var design = ColonyDesign(player);
            // Without a transport design, no ships are made, but the colony is still destroyed.
            for (var i = 0; i < evacuate && design is not null; i++)
            {
                var ship = NewShip(design);
                fleet.AddShip(ship, id => Tables.Tech(id));
                Notify(new GameNotice(NoticeKind.ShipFinished, player, 0, null, planet, ship));
                Happen(new ModEvent(ModEventKind.ShipBuilt, player, null, planet, ship));
            }
        }

        // The colony is destroyed after evacuation so the transports are made from its population
        // before it is gone.
        DestroyColony(colony, ref all);
        return all;
    }

    /// <summary>The evacuation transport design, created with the best armour where the player has none.</summary>
    private Design? ColonyDesign(Player owner)
    {
        // The transport design is recognised by type 2 and icon 5.
        Design? Existing() => owner.Designs.FirstOrDefault(d => d is { Type: 2, Icon: 5 });

        var existing = Existing();
        if (existing is not null)
        {
            return existing;
        }
        var hull = new Design(Tables.Hulls[2]) { Owner = owner };
        if (owner.BestArmor > 0)
        {
            hull.Add(Tables.Tech(owner.BestArmor), -1);
        }
        hull.Name = Tables.TransportName;
        hull.Icon = 5;
        DesignBuilder.Build(this, 2, hull, owner);
        PlayerCreation.AddDesign(this, owner, hull);
        return Existing();
    }

    /// <summary>A shipyard accumulates newly built ships into a single fleet.</summary>
    private Fleet ShipyardFleet(Colony colony)
    {
        var player = colony.Owner;
        var star = Universe.Stars[colony.Star];
        // Computer players always get a new fleet. Humans add to a fleet orbiting this planet only
        // while it has fewer than 21 ships.
        var existing = player.IsAi
            ? null
            : star.Fleets.FirstOrDefault(f => f.Owner == player && f.OrbitCenter == colony.Planet && f.Ships.Count < Fleet.MaxShips);
        return existing ?? CreateFleet(player, star, colony.Planet);
    }

    /// <summary>Whether the colony's shipyard has a ship queued.</summary>
    public static bool ShipInBuild(Colony colony) =>
        colony.FirstOfKind(5) is { Queue: [_, ..] };

    /// <summary>Whether a structure of a kind may be ordered at all under the current rules.</summary>
    public bool CanBuildOrbital(Colony colony, int kind) => StructureAllowed(colony, kind);

    /// <summary>The best known technology of a structure kind, or -1 where none is known.</summary>
    public int BestOrbital(Player player, int kind) => BestOfKind(player, kind);

    // ------------------------------------------------------------------ combat

    public bool InCombat => Battles.Count > 0;

    /// <summary>Id handed to the next fleet battle.</summary>
    public int NextBattleId { get; internal set; }

    /// <summary>
    /// Post-increment: this returns the current id and leaves the next one ready.
    /// </summary>
    private int TakeCombatId() => NextCombatObjectId++;

    private StepEvents CombatStep()
    {
        var all = StepEvents.None;
        var battle = Battles[0];
        if (battle.Steps == 0)
        {
            // Commanders are primed only before the first step, because Steps is tested before it
            // is incremented.
            PrimeCommanders(battle);
        }
        battle.Steps++;

        // A battle with a human is fought step by step when that is asked for; otherwise it
        // is resolved in one go.
        if (battle.Humans > 0 && FightStepByStep)
        {
            TacticalStep(battle, ref all);
            return all;
        }

        AutoResolve(battle, ref all);
        EndBattle(battle, ref all);
        return all;
    }

    /// <summary>
    /// The slot of a bearing: eight sectors of 45 degrees, each centred on its slot's direction.
    /// </summary>
    private static int Slot(double degrees) => X87.ToInt(Orbit.Wrap(degrees + 22.5) * FlashSector);

    // ------------------------------------------------------------------ battles

    /// <summary>
    /// Starts a fleet battle at the target's star: attacker and target take their places, and
    /// nearby fleets allied to either side, then those at odds with either, are drawn in.
    /// </summary>
    internal void StartFleetBattle(Fleet attacker, Fleet target)
    {
        // A handler that returns true takes the battle over, and no built-in battle is created.
        if (TakeOverBattle?.Invoke(this, attacker, target) == true)
        {
            return;
        }

        // A fleet of the side's own player counts as relation 4, the same as a treaty level of 4.
        static int Relation(Player side, Fleet other) =>
            other.Owner != side ? side.Treaties[other.Owner.Index].Level() : 4;

        var battle = new Battle(target.Star) { Id = NextBattleId++ };
        var taken = new bool[8];
        var first = Slot(Direction(target.X, target.Y, attacker.X, attacker.Y));
        // The attacker stands at its bearing's slot facing point 8, and the target stands at point
        // 8 facing back. So _points holds at least nine entries, and index 8 is the centre.
        AddFleet(battle, attacker, _points[first], X87.ToInt(Direction(_points[first].Item1, _points[first].Item2, _points[Center].Item1, _points[Center].Item2)));
        taken[first] = true;
        AddFleet(battle, target, _points[Center], X87.ToInt(Direction(_points[Center].Item1, _points[Center].Item2, _points[first].Item1, _points[first].Item2)));

        foreach (var pass in new[] { 1, 2 })
        {
            foreach (var fleet in Universe.Stars[target.Star].Fleets.ToList())
            {
                // Only fleets within 50 units of the target that are not already fighting and not
                // orbiting a planet can be drawn in.
                if (fleet.InCombat || Distance(fleet.X, fleet.Y, target.X, target.Y) > JoinDistance ||
                    fleet.OrbitCenter is Planet)
                {
                    continue;
                }
                var from = Relation(attacker.Owner, fleet);
                var to = Relation(target.Owner, fleet);
                // Pass 1 draws in fleets owned by either side or whose relation to either side is
                // 4. Pass 2 draws in fleets whose relation to either side lies from 1 to 3. Fleets
                // at 0 or below with both sides never join.
                if (pass == 1 ? from != 4 && to != 4
                              : (from <= 0 || from >= 4) && (to <= 0 || to >= 4))
                {
                    continue;
                }
                var slot = Slot(Direction(fleet.X, fleet.Y, target.X, target.Y));
                // A fleet whose slot is taken is moved to a free one.
                if (taken[slot])
                {
                    // This slot search does not complete its foreach when no slot is free: the
                    // break below leaves only the current pass, so the second pass still runs.
                    const int clockwise = 8, displacement = -8;
                    var best = clockwise;
                    var signed = displacement;
                    for (var i = 0; i < 8; i++)
                    {
                        if (!taken[i])
                        {
                            var gap = i - slot;
                            if (gap < 0)
                            {
                                gap = slot - i;
                            }
                            if (gap < -signed)
                            {
                                best = i;
                                signed = -gap;
                            }
                        }
                    }
                    if (best == clockwise)
                    {
                        break;
                    }
                    slot = best;
                }
                else if (!Fixed(Fixes.FleetsJoinBattles))
                {
                    continue;
                }
                taken[slot] = true;
                AddFleet(battle, fleet, _points[slot], X87.ToInt(Direction(_points[slot].Item1, _points[slot].Item2, target.X, target.Y)));
            }
        }

        // The new battle goes to the front, and CombatStep always fights Battles[0], so the newest
        // battle is fought first.
        Battles.Insert(0, battle);
    }
}
