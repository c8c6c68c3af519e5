/*
 * Runs one scheduled game task, carries out trades between players, plans fleet routes over
 * wormholes and scores colony defences. A trade moves through two calls: OfferPackage puts a copy
 * of the package in the target's pending list, and AnswerPackage later checks that both sides
 * still hold what was promised. If they do, each part is valued and recorded as an incident before
 * it changes hands. PlanRoute checks the whole route with RangeOk before it queues any order. The
 * static tables at the end hold fixed coordinates and id lists used by layout and lookup helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Numerics;
using PellaDex.Sim.Players;
using PellaDex.Sim.Saving;
using PellaDex.Sim.Setup;
using PellaDex.Sim.Time;

namespace PellaDex.Sim;

/// <summary>One PELLADEX game instance.</summary>
public sealed partial class Game {
    private bool RunTask(TaskKind kind, ref StepEvents events) {
        // Kinds with no case here do nothing, and the method returns true whatever the kind, so
        // callers cannot use the result to tell which tasks ran.
        switch (kind) {
            case TaskKind.Autosave:
                events |= StepEvents.Autosave;
                break;
            case TaskKind.Calendar:
                Calendar.Advance();
                break;
            case TaskKind.ComputerPlayer:
                ComputerPlayerTurn();
                break;
            case TaskKind.Empire:
                RunEmpireTask(ref events);
                break;
            case TaskKind.Research:
                RunResearchTask();
                break;
            case TaskKind.Diplomacy:
                RunDiplomacyTask();
                break;
            case TaskKind.Espionage:
                RunEspionageTask(ref events);
                break;
            case TaskKind.Advisors:
                RunAdvisorsTask();
                break;
            case TaskKind.PlayerUpdate:
                RecordHistory(ref events);
                break;
            case TaskKind.StarSystems:
                StepStarSystems(ref events);
                break;
        }

        return true;
    }

    /// <summary>Lets the next living computer player in turn make its move.</summary>
    private void ComputerPlayerTurn() {
        // LastThinker stays -1 when no computer player moves this time.
        LastThinker = -1;
        Boolean AnyComputersAlive() {
            return Players.Any(p => p.IsAi && !p.Eliminated);
        }

        // This early return is what keeps the search loop below from spinning forever when no
        // living computer player exists.
        if (!AnyComputersAlive()) return;

        Player player = null;
        while (player == null) {
            Player candidate = Players[ComputerPlayerCursor];
            if (candidate.IsAi && !candidate.Eliminated) {
                player = candidate;
            }

            // The cursor moves past every candidate it looks at, including the chosen one, so the
            // next call starts just after it. With four players and the cursor at 3, a living
            // computer at index 3 is chosen and the cursor wraps to 0.
            ComputerPlayerCursor = ++ComputerPlayerCursor % Players.Count;
        }

        LastThinker = player.Index;
        // The think budget handed to the computer player is the period of the first scheduled
        // ComputerPlayer task.
        var period = Scheduler.Tasks.First(t => t.Kind == TaskKind.ComputerPlayer).Period;
        ComputerPlayers?.Think(this, player, period);
    }

    public StepEvents OfferPackage(TradePackage package) {
        package.Target.Packages.Insert(0, package.Copy());
        Notify(new GameNotice(NoticeKind.TradeOffered, package.Target, 0, package.Proposer));
        Raise(package.Target, StepEvents.TradeOffered);
        return StepEvents.None;
    }


    public StepEvents AnswerPackage(TradePackage package, Boolean accept) {
        Player proposer = package.Proposer;
        Player responder = package.Target;
        // The proposer is told of the answer whatever the outcome. The responder is raised only on
        // the failed-accept path.
        Raise(proposer, StepEvents.TradeAnswered);
        if (accept) {
            // Ownership is checked again at answer time because planets, ships, techs or money may
            // have changed since the offer was made.
            if (Holds(package.Offered, proposer) && Holds(package.Asked, responder)) {
                TradeHalf offered = package.Offered;
                TradeHalf asked = package.Asked;
                var events = StepEvents.None;

                // Each value is computed before its transfer because the value methods read
                // current state. PlanetsValue counts only colonies the giver still owns,
                // TechsValue only techs the receiver lacks, and MapValue only stars the receiver
                // has not seen. After the transfer these would all read zero.
                Incident(proposer, responder, IncidentKind.ShipsGiven, ShipsValue(offered, responder));
                GiveShips(offered, responder);
                Incident(proposer, responder, IncidentKind.ShipsReceived, ShipsValue(asked, proposer));
                GiveShips(asked, proposer);
                Incident(proposer, responder, IncidentKind.PlanetsGiven, PlanetsValue(offered, proposer));
                GivePlanets(offered, proposer, responder, ref events);
                Incident(proposer, responder, IncidentKind.PlanetsReceived, PlanetsValue(asked, responder));
                GivePlanets(asked, responder, proposer, ref events);
                Incident(proposer, responder, IncidentKind.TechsGiven, TechsValue(offered, responder));
                GiveTechs(offered, responder);
                Incident(proposer, responder, IncidentKind.TechsReceived, TechsValue(asked, proposer));
                GiveTechs(asked, proposer);
                Incident(proposer, responder, IncidentKind.CreditsGiven, CreditsValue(offered));
                GiveCredits(offered, proposer, responder);
                Incident(proposer, responder, IncidentKind.CreditsReceived, CreditsValue(asked));
                GiveCredits(asked, responder, proposer);
                Incident(proposer, responder, IncidentKind.MapGiven, MapValue(offered, proposer, responder));
                GiveMap(offered, proposer, responder);
                Incident(proposer, responder, IncidentKind.MapReceived, MapValue(asked, responder, proposer));
                GiveMap(asked, responder, proposer);
                RemovePending(package);
                Notify(new GameNotice(NoticeKind.TradeAccepted, proposer, 0, responder));
                // This path returns early, so it removes the pending package itself before it
                // returns.
                return events;
            }

            Raise(responder, StepEvents.TradeAnswered);
            Notify(new GameNotice(NoticeKind.TradeFailed, proposer, 0, responder));
            Notify(new GameNotice(NoticeKind.TradeFailed, responder, 0, proposer));
        }
        else {
            Incident(proposer, responder, IncidentKind.TradeRejected, 0.0);
            Notify(new GameNotice(NoticeKind.TradeRejected, proposer, 0, responder));
        }

        RemovePending(package);
        return StepEvents.None;
    }

    private static void RemovePending(TradePackage package) {
        List<TradePackage> packages = package.Target.Packages;
        // The list holds copies, so the entry is found with Matches rather than by reference. Only
        // the first match is removed, and nothing happens if none is found.
        var match = packages.FindIndex( k => k.Matches(package));
        if (match >= 0) packages.RemoveAt(match);
    }

    private Boolean Holds(TradeHalf half, Player owner) {
        // A planet with no colony and a ship with no fleet both fail here, because their owner
        // reads as null. Empty id lists pass, because All is true on an empty sequence.
        return !owner.Eliminated
               && half.Planets.All(id => FindPlanet(id)?.Colony?.Owner == owner)
               && half.Techs.All(owner.Knows)
               && half.Ships.All(id => FindShip(id)?.Fleet?.Owner == owner)
               && half.Credits <= owner.Money;
    }

    internal Planet FindPlanet(Int32 objectId) {
        // Searches the planets of every star in order and returns the first with this id, or null
        // if none has it.
        return Universe.Stars.SelectMany(s => s.Planets).FirstOrDefault(p => p.ObjectId == objectId);
    }

    public Design FindShip(Int32 shipId) {
        foreach (Star star in Universe.Stars) {
            foreach (Fleet fleet in star.Fleets) {
                Design ship = fleet.Ships.FirstOrDefault(s => s.ShipId == shipId);
                if (ship != null)
                    return ship;
            }
        }

        return null;
    }

    internal Double ShipsValue(TradeHalf half, Player receiver) {
        var value = 0.0;

        // A human receiver always gets zero for ships.
        if (!receiver.IsAi) return value;

        foreach (var id in half.Ships) {
            Design ship = FindShip(id);
            if (ship == null) continue;

            Design design = receiver.Designs[ship.Slot];
            if (design != null) {
                // A ship is worth more the weaker it is than the receiver's own design in the same
                // slot, and never less than zero. If that design has strength 100 and the ship 50,
                // the value is (90 - 50) * 0.1 + 1 = 5. A ship of strength 120 gives -2, which is
                // raised to 0.
                value = Math.Max((design.Strength(Tables.Tech) * 0.9 - ship.Strength(Tables.Tech)) * 0.1 + 1.0, 0.0) + value;
            }
        }

        return value;
    }

    internal Double PlanetsValue(TradeHalf half, Player giver) {
        var value = 0.0;
        foreach (var id in half.Planets) {
            Planet planet = FindPlanet(id);
            if (planet == null) continue;

            Colony colony = planet.Colony;
            if (colony != null && colony.Owner == giver) {
                // Planets that no longer belong to the giver add nothing. Two owned planets with
                // scores 3 and 4 give (3 + 4) * 5 = 35.
                value = planet.Score + value;
            }
        }

        return value * 5;
    }

    internal static Double TechsValue(TradeHalf half, Player receiver) {
        var value = 0.0;
        foreach (var id in half.Techs) {
            if (!receiver.Knows(id)) {
                // Each tech the receiver does not yet know is worth a flat 10.
                value += 10.0;
            }
        }

        return value;
    }

    internal static Double CreditsValue(TradeHalf half) {
        // 50,000 credits give a value of 1.0.
        return half.Credits * 2e-05;
    }

    internal Double MapValue(TradeHalf half, Player giver, Player receiver) {
        var value = 0.0;
        if (!half.Map) return value;
        foreach (Star star in Universe.Stars) {
            // each map star value 5.0 strength the receiver have never seen
            if (star.Sight[giver.Index] != 0 && star.Sight[receiver.Index] == 0) {
                value += 5.0;
            }
        }

        return value;
    }

    private void GiveShips(TradeHalf half, Player receiver) {
        if (half.Ships.Count == 0) return;
        Star rally;
        Planet stand;
        // A receiver with no colonies gets its ships at the first planet of star 0. Otherwise they
        // go to its first colony's planet and star.
        if (receiver.Colonies.Count < 1) {
            stand = Universe.Stars[0].Planets.FirstOrDefault();
            rally = Universe.Stars[0];
        }
        else {
            stand = receiver.Colonies[0].Planet;
            rally = Universe.Stars[receiver.Colonies[0].Star];
        }

        // If star 0 has no planet, the method returns before any ship leaves its fleet.
        if (stand == null) return;
        // One traded fleet is created before the loop starts, even if none of the listed ships is
        // found later.
        Fleet rallied = TradedFleet(receiver, rally, stand);
        for (var j = 0; j < half.Ships.Count; j++) {
            Design ship = FindShip(half.Ships[j]);
            if (ship == null) continue;

            Fleet source = ship.Fleet;
            if (source == null) continue;

            source.RemoveShip(ship, Tables.Tech);
            // Unless the ComputerKeepsShips fix is set, a ship given to a computer receiver is
            // taken from its fleet and added to no fleet.
            if (receiver.IsAi && !Fixed(Fixes.ComputerKeepsShips)) continue;
            if (Fixed(Fixes.TradeKeepsAllShips)) {
                // With TradeKeepsAllShips set, a fresh traded fleet is started whenever the
                // current one holds Fleet.MaxShips ships, and later ships go into it.
                if (rallied.Ships.Count >= Fleet.MaxShips) {
                    rallied = TradedFleet(receiver, rally, stand);
                }
            }
            else if (j > 0 && j % Fleet.MaxShips == 0) {
                TradedFleet(receiver, rally, stand);
            }

            rallied.AddShip(ship, Tables.Tech);
        }
    }

    private Fleet TradedFleet(Player receiver, Star star, Planet planet) {
        Fleet fleet = CreateFleet(receiver, star, planet);
        fleet.Name = Tables.TradedFleetName;
        return fleet;
    }

    private void GivePlanets(TradeHalf half, Player giver, Player receiver, ref StepEvents events) {
        foreach (var id in half.Planets) {
            Planet planet = FindPlanet(id);
            if (planet == null) continue;

            Colony colony = planet.Colony;
            // Only planets whose colony still belongs to the giver are handed over. Missing
            // planets are skipped.
            if (colony != null && colony.Owner == giver) {
                HandOverColony(colony, giver, receiver, ref events);
            }
        }
    }

    private void HandOverColony(Colony colony, Player giver, Player receiver, ref StepEvents events) {
        var defenses = new[] { 5, 6, 7, 8, 9, HitFlash };
        (Int32 Count, Double Percent)[] standing = defenses.Select(kind => (colony.Census(kind), colony.DefensePercent(kind))).ToArray();
        Double popReceiving = colony.CurrentPopulation;
        var improvements = Tables.OfKind(-2)
            .Select(info => (Info: info, Percent: colony.ImprovementPercent(info)))
            .Where(i => i.Percent is > 0) // ignore zero percent improvements
            .ToList();
        Planet planet = colony.Planet;
        // The flag is true only while the old colony is destroyed and the new one founded.
        _handingOver = true;
        DestroyColony(colony, ref events);
        Colony taken = Colonize(receiver, planet, 1, ref events);
        _handingOver = false;
        Happen(new ModEvent(ModEventKind.ColonyChangedHands, receiver, giver, planet));
        foreach (var item in improvements) {
            TechInfo info = item.Info;
            var percent = item.Percent.GetValueOrDefault();
            var slot = ImprovementSlot(info);
            // An improvement is created in its slot only if the new colony has none there yet. It
            // is then built up to the giver's saved percent.
            Improvement improvement = taken.Improvements[slot] ??= new Improvement(info);
            BuildImprovement(taken, improvement, percent);
        }

        for (var i = 0; i < defenses.Length; i++) {
            Int32 kind = defenses[i];
            Int32 tech = PlayerCreation.BestKnown(receiver, Tables, kind);
            // The receiver gets as many structures of each kind as the giver had, using its own
            // best known tech for that kind. It gets none when it knows no such tech.
            for (Int32 n = 0; n < standing[i].Count && tech > 0; n++) AddStructure(taken, Tables.Tech(tech));
            Structure structure = taken.FirstOfKind(kind);
            // Only the first structure of each kind is built up to the saved percent.
            if (structure != null) BuildStructure(structure, standing[i].Percent);
        }

        // The population saved before the handover is written back onto the new colony.
        SetColonyResource(taken, 4, popReceiving, ref events);
    }

    private void GiveTechs(TradeHalf half, Player receiver) {
        foreach (var id in half.Techs) {
            LearnTech(receiver, Tables.Tech(id));
        }
    }

    private static void GiveCredits(TradeHalf half, Player giver, Player receiver) {
        // Zero or negative credits move nothing.
        if (half.Credits <= 0) return;
        giver.Money -= half.Credits;
        receiver.Money += half.Credits;
    }

    private void GiveMap(TradeHalf half, Player giver, Player receiver) {
        if (!half.Map) return;
        foreach (Star star in Universe.Stars) {
            // This is the same test MapValue uses, so the incident value is always 5 for each star
            // updated here.
            if (star.Sight[giver.Index] != 0 && star.Sight[receiver.Index] == 0)
                UpdateSight(star, receiver);
        }
    }

    /// <summary>Orders a fleet down a route one wormhole hop at a time.</summary>
    internal Boolean PlanRoute(Fleet fleet, Int32 toStar) {
        // The route lists star indices from the fleet's current star to the target. Each pair of
        // neighbours becomes one wormhole hop.
        List<Int32> route = Universe.Route(fleet.Star, toStar);
        // If the range check fails, no order at all is given, so a fleet is never left with half a
        // route.
        if (!RangeOk(fleet, route)) return false;

        for (var i = 1; i < route.Count; i++) {
            // First throws if the earlier star has no wormhole whose partner lies at the next
            // star.
            Wormhole wormhole = Universe.Stars[route[i - 1]].Wormholes.First(w => w.Partner?.Star == route[i]);
            GiveOrder(fleet, Order.To(wormhole));
        }

        return true;
    }

    /// <summary>Whether a route's hops all sit inside the fleet's remaining jump range.</summary>
    private Boolean RangeOk(Fleet fleet, List<Int32> route) {
        // A route with only its starting star has no hops and passes.
        Int32 remaining = fleet.JumpsLeft;
        for (Int32 hop = 1; hop < route.Count; hop++) {
            Int32 next = route[hop];
            // Reaching a star that supplies the owner restores the full jump range.
            if (Supplies(Universe.Stars[next], fleet.Owner)) {
                remaining = fleet.JumpRange;
                continue;
            }

            remaining -= 1;
            // After an unsupplied hop, at least one jump must remain and some supplying star must
            // lie within that many hops. With JumpsLeft 2 and an unsupplied first hop, one jump
            // remains, so a supplying star must sit within one hop of it.
            if (remaining <= 0 || !Universe.Stars.Any(s => Universe.Hops(next, s.Index) <= remaining && Supplies(s, fleet.Owner))) return false;
        }

        return true;
    }

    public Int32 ColonyStrength(Colony colony) {
        var strength = 0;
        foreach (Structure structure in colony.Structures) {
            // A colony's strength is the sum of its structures' scores, and is 0 for a colony with
            // no structures.
            strength += StructureStrength(structure);
        }

        return strength;
    }

    public Int32 StructureStrength(Structure s) {
        Int32 kind = s.Tech.Kind;
        // Kinds 5 and 6 add nothing to a colony's strength.
        if (kind is 5 or 6) return 0;
        Double percent = s.Percent;
        Double hitPoints = s.MaxHitPoints;
        var health = X87.ToInt(hitPoints);
        if (kind == HitFlash) {
            // HitFlash structures are scored from their installed mines alone. The mine count
            // scaled by percent is truncated before the square root is taken.
            return X87.ToInt(Math.Sqrt(X87.ToInt(percent * (s.Count * MinesPerUnit) * 0.01) * s.Tech.InstallationStrength * (s.Tech.InstallationLevel / StillSteps)));
        }

        TechInfo shieldTech = s.ShieldTech;
        if (shieldTech != null) {
            // Damage to the first subsystem lowers the shield scale, which shrinks both the flat
            // shield capacity and the percent bonus based on hit points.
            Double scale = 1.0 - s.SubsystemDamage[0] / shieldTech.HitPoints * s.Count;
            health += X87.ToInt(shieldTech.ShieldCapacity * s.Count * scale) + X87.ToInt(shieldTech.ShieldPercent * scale * hitPoints * 0.01);
        }

        var shotStrength = 0;
        foreach (TechInfo tech in s.WeaponTechs.OfType<TechInfo>()) {
            // Each weapon's summed damage is counted twice for each unit in the structure.
            shotStrength += tech.Damage.Sum() * s.Count * 2;
        }

        var fighterStrength = 0;
        foreach (TechInfo carrier in s.FighterTechs.OfType<TechInfo>()) {
            foreach (var weapon in new[] { carrier.FighterWeapon1, carrier.FighterWeapon2 }) {
                // A fighter weapon id of 0 marks an empty slot.
                if (weapon == 0) continue;
                fighterStrength += Tables.Tech(weapon).Damage.Sum();
            }
        }

        // Fighter damage counts six times for each unit.
        health = s.Count * fighterStrength * 6 + shotStrength + health;
        // The score grows with the square root of percent times health. At 100 percent and health
        // 400 it is 20, and at 50 percent and health 800 it is also 20.
        return X87.ToInt(Math.Sqrt(percent * health * 0.01));
    }



    /// <summary>The eleven layout slots.</summary>
    private static readonly (Int32 X, Int32 Y)[] _points = {
        (3134, 1800), (3134, 3134), (1800, 3134), (470, 3134),
        (470, 1800), (470, 470), (1800, 470), (3134, 470),
        (1800, 1800), (2566, 2566), (1500, 1500)
    };

    private static readonly Dictionary<Int32, (Int32 X, Int32 Y)> _orbitalPoints = new() {
        [7] = (3100, 3130), [8] = (3308, 2930), [9] = (3258, 3130),
        [6] = (3500, 2950), [5] = (3058, 3470)
    };

    private static readonly Int32[] _placementOrder = { 2, 5, 4, 3, 1, 0 };

    private static readonly (Int32 X, Int32 Y)[] _blockLayout = {
        (166, 152), (220, 91), (124, 187), (178, 144),
        (155, 180), (211, 125), (188, 135), (280, 94),
        (124, 226), (226, 124)
    };

    /// <summary>The sixteen points of a circle around a centre.</summary>
    private static readonly (Int32 X, Int32 Y)[] _fighterCircle = {
        (225, 0), (195, -113), (159, -159), (113, -195),
        (0, -225), (-113, -195), (-159, -159), (-195, -113),
        (-225, 0), (-195, 113), (-159, 159), (-113, 195),
        (0, 225), (113, 195), (159, 159), (195, 113)
    };

    /// <summary>
    /// A fighter's circle points all lie about 225 from the centre; (159, 159) is about 224.9 away.
    /// </summary>
    private static readonly (Int32 X, Int32 Y)[] _craftOffsets = { (-10, 0), (13, -13), (13, 13) };

    private static readonly (Int32 Angle, Int32 Measure, Int32 Asteroid)[] _blockRuins = {
        (141, -45, -55), (136, -55, -65), (139, -75, -140), (135, -50, -100), (136, -40, -62), (138, -40, -50),
        (140, -45, -95), (141, -50, -50), (142, -40, -60), (140, -50, -55)
    };



    private static readonly Int32[] _retreatBias = { -30, -10, 0, 10, 25, 50, 100 };

    private static readonly Double[] _repairByLevel = { -30, -10, 0, 10, 25, 50, 100 };

    private static readonly Int32[] _defenseKinds = { 7, 8, 9, 10 };

    private static readonly Int32[] _favoredResearch = {
        39, 42, 43, 46, 50, 51, 186, 187, 188
    };

    private static readonly Int32[] _colonialRank = {
        2, 0, 3, 1, 4
    };

    private static Design FindPortDesign(Player owner) {
        // Returns the first non-null design carrying a special whose tech kind is 2, or null if no
        // design has one.
        return owner.Designs.FirstOrDefault(d => d != null && d.Specials.Any(c => c.Tech.Kind == 2));
    }

    /// <summary>The direction from a point toward one of the layout slots.</summary>
    internal static Int32 DirectionToPoint((Int32 X, Int32 Y) from, Int32 toPoint) {
        // toPoint must be between 0 and 10, because _points has eleven entries.
        return X87.ToInt(Direction(from.X, from.Y, _points[toPoint].X, _points[toPoint].Y));
    }

    /// <summary>An object id as invariant text.</summary>
    internal static String FormatId(Int32 id) {
        return id.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>A star's planet (<c>p</c> plus its id) or fleet (any other letter plus its id).</summary>
    private static ISpaceObject FindLayoutObject(String id, Star star) {
        // NumberStyles.None accepts digits only, so "p12" finds planet 12 and "f7" finds fleet 7.
        // "p-3", "p 3" and one-letter ids return null.
        return id.Length >= 2 && Int32.TryParse(id.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out Int32 n)
            ? id[0] == 'p'
                ? star.Planets.FirstOrDefault(p => p.ObjectId == n)
                : star.Fleets.FirstOrDefault(f => f.ObjectId == n)
            : null;
    }

    /// <summary>Whether a slot is empty or holds a tech with a lower id.</summary>
    internal static Boolean CanReplace(TechInfo slot, TechInfo t) {
        // An empty slot can always be replaced. Two techs with equal ids cannot replace each
        // other.
        return slot == null || slot.Id < t.Id;
    }
}
