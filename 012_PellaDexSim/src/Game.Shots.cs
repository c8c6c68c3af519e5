/*
 * Simulates shots in tactical battles and carries the strategic commands and colony construction
 * built on the same game state. Each step, MoveShot steers a shot and flies it or asks HitTest
 * whether it reached its target. HitTest returns 0 for no contact, -1 for contact with every round
 * missed, or a hit count. Hits are queued on the target's Incoming list, which ResolveShipHits or
 * InterceptMissile later drain into damage, ending the queued shots. Colony construction spends
 * one point budget on ships, then structures, then improvements, each stage getting what the
 * previous one left. Step is the public entry point: it runs either a combat step or one scheduler
 * tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PellaDex.Sim.Combat;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Numerics;
using PellaDex.Sim.Players;
using PellaDex.Sim.Time;

namespace PellaDex.Sim;
public sealed partial class Game
{
    /// <summary>
    /// Tests whether this step's flight segment comes within radius of a point. The point is
    /// projected onto the segment and the fraction clamped to 0..1. Example: start (0,0), end
    /// (10,0), point (5,3) gives fraction 0.5, closest point (5,0), distance 3. A zero-length
    /// segment measures from the start point.
    /// </summary>
    private bool PassesWithin(Shot shot, double x, double y, double radius)
    {
        (double startX, double startY) = (shot.PosX, shot.PosY);
        (double endX, double endY) = Along(shot, shot.Facing, shot.Speed);
        double deltaX = endX - startX, deltaY = endY - startY;
        double lengthSquared = deltaX * deltaX + deltaY * deltaY;
        double fraction = lengthSquared == 0 ? 0 : Math.Clamp(((x - startX) * deltaX + (y - startY) * deltaY) / lengthSquared, 0, 1);
        return DistanceD(startX + fraction * deltaX, startY + fraction * deltaY, x, y) < radius;
    }

    /// <summary>
    /// Leads the target by finding the step count at which a shot aimed at the target's predicted
    /// position ends closest to it. It then aims at the target's position after that many steps.
    /// </summary>
    private void LeadAim(Shot shot, BattleObject target)
    {
        double targetSpeed = target.Speed;
        int facing = target.Facing;
        // A stationary target needs no lead, so the shot aims straight at it.
        if (targetSpeed == 0)
        {
            shot.Goal = BattleGoal.At(target.PosX, target.PosY);
            shot.Facing = DirectionD(shot.PosX, shot.PosY, target.PosX, target.PosY).ToInt();
            return;
        }
        // The large starting value guarantees the first prediction is recorded as the best so far.
        double leastMiss = 999999999;
        int ticks = 1;
        while (true)
        {
            (double atX, double atY) = Along(target, facing, targetSpeed * ticks);
            int heading = DirectionD(shot.PosX, shot.PosY, atX, atY).ToInt();
            (double shotX, double shotY) = Along(shot, heading, ticks * shot.Speed);
            double miss = DistanceD(shotX, shotY, atX, atY);
            // The counter is advanced before the comparison and masked into 0..255. When the loop
            // breaks, it is two past the best step: misses 30, 12, 20 at steps 1, 2, 3 break with
            // ticks = 4, and the best step was 2.
            ticks = (ticks + 1) & 255;
            if (miss > leastMiss)
            {
                break;
            }
            leastMiss = miss;
        }
        (double aimX, double aimY) = Along(target, facing, (Fixed(Fixes.ShotsLeadTrue) ? Math.Max(1, ticks - 2) : ticks) * targetSpeed);
        shot.Goal = BattleGoal.At(aimX, aimY);
        shot.Facing = DirectionD(shot.PosX, shot.PosY, aimX, aimY).ToInt();
    }

    /// <summary>
    /// Advances one shot for one step. Its result depends on the HitTest outcome: keep flying, mark
    /// the shot missed, or queue hits on the target.
    /// </summary>
    private void MoveShot(Battle battle, Shot shot, List<Shot> list, ref StepEvents events)
    {
        (double goalX, double goalY) = shot.Goal?.Point ?? (shot.PosX, shot.PosY);
        if (shot.Tracking)
        {
            // Tracking shots gain 0.5 speed per step up to TopSpeed.
            double speed = shot.Speed + 0.5;
            shot.Speed = shot.TopSpeed <= speed ? shot.TopSpeed : speed;
            int desired = DirectionD(shot.PosX, shot.PosY, goalX, goalY).ToInt();
            if (desired != shot.Facing)
            {
                // The turn takes the shorter way, at most 5 degrees per step. Facing 350 with
                // desired 10 gives difference 20 and direction +1, so the new facing is 355.
                // Facing 10 with desired 350 gives 340, folded to 20 with direction -1, so the new
                // facing is 5.
                int difference = desired - shot.Facing, direction = 1;
                if (difference < 0)
                {
                    difference += 360;
                }
                if (difference > 180)
                {
                    difference = 360 - difference;
                    direction = -1;
                }
                int turn = 5 <= difference ? (direction * 5.0).ToInt() : direction * difference;
                shot.Facing = WrapDegrees(shot.Facing + turn);
            }
        }
        BattleObject? target = shot.Target;
        // Shots with no target, or that already missed, fly on until the goal is within one step.
        // They then stop, leave the live list and die with an explosion.
        if (target is null || shot.Missed)
        {
            if (DistanceD(shot.X, shot.Y, goalX, goalY) <= shot.Speed)
            {
                shot.Speed = 0;
                RemoveShot(battle, list, shot);
                ShotDies(battle, shot, true);
            }
            else
            {
                Fly(shot);
            }
            return;
        }
        // 0 means the target has not been reached, so the shot keeps flying.
        int hits = HitTest(battle, target, shot, ref events);
        if (hits == 0)
        {
            Fly(shot);
            return;
        }
        // Any contact, hit or full miss, releases one of the target's AimedAt claims.
        target.AimedAt--;
        if (hits < 0)
        {
            shot.Missed = true;
            // A missed tracking shot is sent off in a random direction, offset by Random.Next(100)
            // - 50 degrees from its facing, for MissDistance. A missed non-tracking shot keeps its
            // goal and finishes through the no-target path on later steps.
            if (shot.Tracking)
            {
                int facing = WrapDegrees(Random.Next(100) - 50 + shot.Facing);
                (double x, double y) = Along(shot, facing, MissDistance);
                shot.Goal = BattleGoal.At(x, y);
            }
            return;
        }
        // When every round hits, the shot itself is queued at the front of the target's Incoming
        // list.
        if (shot.Rounds <= hits)
        {
            RemoveShot(battle, list, shot);
            target.Incoming.Insert(0, shot);
        }
        else
        {
            // Partial hits split the shot: a new shot built from the hit count is queued on the
            // target. The original keeps the remaining rounds, for example 5 rounds with 3 hits
            // leaves 2. It is marked missed, so it flies on without hitting again.
            Shot remainder = NewShot(shot.Owner, shot.Tech, false, shot.X, shot.Y, target, hits, 0, shot.Power);
            target.Incoming.Insert(0, remainder);
            shot.Rounds -= hits;
            shot.Missed = true;
            if (shot.Tracking)
            {
                (double x, double y) = Along(shot, shot.Facing, MissDistance);
                shot.Goal = BattleGoal.At(x, y);
            }
        }
    }

    /// <summary>
    /// Moves the shot one step along its facing and adds the step to its Flown distance.
    /// </summary>
    private void Fly(Shot shot)
    {
        (double x, double y) = Along(shot, shot.Facing, shot.Speed);
        shot.Flown += shot.Speed;
        shot.SetPosition(x, y);
    }
    private static void RemoveShot(Battle battle, List<Shot> list, Shot shot)
    {
        // LiveShots is decremented only when the shot was actually in the list, so removing it
        // twice does not miscount.
        if (list.Remove(shot))
        {
            battle.LiveShots--;
        }
    }

    /// <summary>
    /// Contact depends on target kind. Ships and orbitals use half their Radius or Size, planet
    /// blocks use 15, and shots use 10. Unknown kinds never make contact.
    /// </summary>
    private int HitTest(Battle battle, BattleObject target, Shot shot, ref StepEvents events)
    {
        switch (target)
        {
            case BattleShip ship:
            {
                if (ship.Radius >> 1 <= DistanceD(ship.PosX, ship.PosY, shot.X, shot.Y))
                {
                    return 0;
                }
                // Contact alone triggers the treaty break, even when every round then misses.
                WarOnFire(battle, ship.Owner, shot.Owner, ref events);
                // Tracking shots roll against weapon flag minus the ship's ECM rating plus 100.
                // Direct fire rolls against shot accuracy plus weapon accuracy, minus hull
                // defense, plus 50.
                return Rolls(shot, shot.Tracking ? shot.Tech.WeaponFlag - ship.Ship.EcmRating() + 100 : shot.Accuracy + shot.Tech.WeaponAccuracy - ship.Ship.HullDefense() + 50);
            }
            case PlanetBlock block:
            {
                // With ShotsHitPlanets set, a shot whose step passes within 15 of the block also
                // counts as contact, so a fast shot cannot skip over it.
                if (DistanceD(block.PosX, block.PosY, shot.X, shot.Y) >= 15 && (!Fixed(Fixes.ShotsHitPlanets) || !PassesWithin(shot, block.PosX, block.PosY, 15)))
                {
                    return 0;
                }
                WarOnFire(battle, PlanetOwner(battle), shot.Owner, ref events);
                // Planet blocks take every round with no roll.
                return shot.Rounds;
            }
            case Orbital orbital:
            {
                if (orbital.Size >> 1 <= DistanceD(orbital.PosX, orbital.PosY, shot.X, shot.Y))
                {
                    return 0;
                }
                WarOnFire(battle, orbital.Owner, shot.Owner, ref events);
                // Same formulas as ships, with no ECM or hull defense subtracted.
                return Rolls(shot, shot.Tracking ? shot.Tech.WeaponFlag + 100 : shot.Accuracy + shot.Tech.WeaponAccuracy + 50);
            }
            case Fighter fighter:
                return FighterHitTest(fighter, shot);
            case Mine mine:
                return MineHitTest(battle, mine, shot);
            case Shot incoming:
            {
                if (DistanceD(incoming.PosX, incoming.PosY, shot.X, shot.Y) >= 10)
                {
                    return 0;
                }
                int hits = 0;
                // Shot-against-shot rolls have no minimum chance, unlike Rolls.
                int chance = shot.Tracking ? 100 : shot.Accuracy + shot.Tech.WeaponAccuracy + 50;
                for (int round = 0; round < shot.Rounds; round++)
                {
                    if (Random.Next(100) < chance)
                    {
                        hits++;
                    }
                }
                return hits == 0 ? -1 : hits;
            }
            default:
                return 0;
        }
    }
    /// <summary>
    /// Rolls once per round and counts the hits. A chance below 6 is raised to 5, so a computed -20
    /// still rolls at 5.
    /// </summary>
    private int Rolls(Shot shot, int chance)
    {
        if (chance < 6)
        {
            chance = 5;
        }
        int hits = 0;
        for (int round = 0; round < shot.Rounds; round++)
        {
            if (Random.Next(100) < chance)
            {
                hits++;
            }
        }
        // -1 lets callers tell contact with all misses apart from no contact, which is 0.
        return hits == 0 ? -1 : hits;
    }

    /// <summary>
    /// Breaks the treaty between two players when one fires on the other. It is skipped for
    /// self-fire, out-of-range indices, or a treaty level already at 0.
    /// </summary>
    private void WarOnFire(Battle battle, int target, int shooter, ref StepEvents events)
    {
        if (target == shooter || target < 0 || target >= Players.Count || shooter >= Players.Count || Players[target].Treaties[shooter].Level() == 0)
        {
            return;
        }
        // Both directions are set, since each player holds its own treaty record with the other.
        SetTreaty(Players[target], Players[shooter], 0, 1, ref events);
        SetTreaty(Players[shooter], Players[target], 0, 1, ref events);
        Commander? commander = battle.Commanders[target];
        if (commander is not null)
        {
            // The target's commander, if any, disengages and is made to re-plan at once.
            Disengage(battle, commander);
            ForceThink(battle, commander);
        }
    }
    /// <summary>
    /// Applies every queued shot to the ship round by round. It then ends those shots, clears the
    /// queue and checks mine contact.
    /// </summary>
    internal void ResolveShipHits(Battle battle, BattleShip ship, ref StepEvents events)
    {
        if (ship.Dead)
        {
            return;
        }
        foreach (Shot shot in ship.Incoming)
        {
            // Rounds stop once the ship is dead, but the rest of the queue is still drained and
            // each shot is ended.
            for (int round = 0; round < shot.Rounds && !ship.Dead; round++)
            {
                int damage = shot.RoundDamage();
                if (!shot.Tracking)
                {
                    // Only direct-fire shots pass through shields. A flash shows whenever the
                    // shields absorbed part of the damage.
                    int absorbed = ship.Ship.ShieldAbsorb(damage);
                    if (absorbed < damage)
                    {
                        ShieldFlash(battle, ship, shot);
                    }
                    damage = absorbed;
                }
                if (damage != 0)
                {
                    battle.LastHit = battle.Steps;
                    int threshold = ship.Ship.ComponentHitThreshold();
                    // On a component hit, HitComponent returns the damage left over for the
                    // structure.
                    if (Random.Next(1000) <= threshold)
                    {
                        damage = ship.Ship.HitComponent(Random, damage);
                        ship.AfterComponentHit();
                    }
                    if (damage != 0)
                    {
                        ship.Ship.Structure -= damage;
                        if (ship.Ship.Structure <= 0)
                        {
                            Commander? attacker = battle.Commanders[shot.Owner];
                            if (attacker is not null)
                            {
                                // The attacker's commander is credited with the victim's
                                // MaxStructure divided by HitFlash.
                                attacker.Kills += ship.Ship.MaxStructure / HitFlash;
                            }
                            ShipKilled(ship, shot.Owner);
                            TacticalShipDies(battle, ship);
                        }
                    }
                    StrikeFlash(battle, ship, shot);
                }
            }
            shot.Speed = 0;
            // Queued shots are ended at speed 0 without an explosion effect.
            ShotDies(battle, shot, false);
        }
        ship.Incoming.Clear();
        MineContact(battle, ship, ref events);
    }

    private void ShipKilled(BattleShip victim, int shooter)
    {
        Player owner = Players[victim.Owner];
        // Losing the last ship of a fleet raises the owner's Caution by 0.2.
        if (victim.Fleet.Ships.Count == 1)
        {
            owner.Caution -= -0.2;
        }
        // Incidents are recorded only when the shooter is a valid player index.
        if (shooter < Players.Count)
        {
            Incident(Players[shooter], owner, IncidentKind.ShipDestroyed, 0);
        }
    }

    private void TacticalShipDies(Battle battle, BattleShip ship)
    {
        // The Dead guard makes a second call harmless. The removal steps below run exactly once
        // per ship.
        if (ship.Dead)
        {
            return;
        }
        ShipExplosion(battle, ship);
        CarrierGone(battle, ship);
        battle.ClearFootprint(ship.X, ship.Y, Half(ship));
        ship.Dead = true;
        ship.Fleet.RemoveShip(ship.Ship, Tables.Tech);
        Happen(new ModEvent(ModEventKind.ShipDestroyed, Players[ship.Owner], null, null, ship.Ship));
        ship.Ship.InBattle = false;
        battle.Ships[ship.Owner].Remove(ship);
    }

    /// <summary>
    /// Marks the shot dead once. Only tracking shots asked to explode leave a visual effect.
    /// </summary>
    private void ShotDies(Battle battle, Shot shot, bool explode)
    {
        if (shot.Dead)
        {
            return;
        }
        shot.Dead = true;
        if (shot.Tracking & explode)
        {
            AddEffect(battle.OrbitalEffects, 9, shot.PosX, shot.PosY, shot.Facing, shot.Speed);
        }
    }
    /// <summary>
    /// Runs after a step to retarget shots whose target died and to drop shots that can no longer
    /// deal damage.
    /// </summary>
    private void PostStepShot(Battle battle, Shot shot, List<Shot> list)
    {
        BattleObject? target = shot.Target;
        if (target is not null && target.Dead)
        {
            // A shot aimed at a dead planet block flies to the block's position. Other shots fly
            // MissDistance onward, tracking ones with a random offset.
            if (target is PlanetBlock)
            {
                shot.Goal = BattleGoal.At(target.X, target.Y);
            }
            else
            {
                int facing = shot.Facing;
                if (shot.Tracking)
                {
                    facing = WrapDegrees(facing + Random.Next(100) - 50);
                }
                (double x, double y) = Along(shot, facing, MissDistance);
                shot.Goal = BattleGoal.At(x, y);
            }
            // Clearing the target and setting Missed sends the shot down MoveShot's no-target
            // path.
            shot.Target = null;
            shot.Missed = true;
        }
        if (shot.RoundDamage() < 1)
        {
            if (!shot.Missed)
            {
                // A shot that never resolved still holds an AimedAt claim, so it is released here.
                // Missed shots already released theirs.
                if (target is not null)
                {
                    target.AimedAt--;
                }
            }
            RemoveShot(battle, list, shot);
            ShotDies(battle, shot, true);
        }
    }
    /// <summary>
    /// Applies queued interceptor rounds to a missile group. Each loss of current hit points
    /// destroys one missile and resets hit points from the tech, discarding overflow. Example: 10
    /// hit points and damage 4 per round: after two rounds 2 remain, the third destroys one missile
    /// and resets to 10.
    /// </summary>
    private void InterceptMissile(Battle battle, Shot missile)
    {
        foreach (Shot shot in missile.Incoming)
        {
            for (int round = 0; round < shot.Rounds && !missile.Dead; round++)
            {
                missile.MissileHitPoints -= shot.RoundDamage();
                if (missile.MissileHitPoints < 1)
                {
                    missile.Rounds--;
                    AddEffect(battle.ShipEffects, 9, missile.PosX, missile.PosY, missile.Facing, missile.Speed);
                    missile.MissileHitPoints = missile.Tech.MissileHitPoints;
                    // The group dies once every missile is destroyed, and it is removed from its
                    // owner's missile list.
                    if (missile.Rounds == 0)
                    {
                        RemoveShot(battle, battle.Missiles[missile.Owner], missile);
                        ShotDies(battle, missile, true);
                    }
                }
                shot.Speed = 0;
            }
            ShotDies(battle, shot, false);
        }
        missile.Incoming.Clear();
    }

    public void FleetOrder(Fleet fleet, FleetOrderKind kind, Order? order, bool replace)
    {
        // Clearing runs first for every kind, including a toggle or an order that is then ignored.
        if (replace)
        {
            ClearOrders(fleet);
        }
        switch (kind)
        {
            case FleetOrderKind.ToggleIntercept:
                fleet.Intercepting = !fleet.Intercepting;
                return;
            // Orders that need a target do nothing when none is given.
            case FleetOrderKind.Move when order is not null:
                GiveOrder(fleet, order);
                return;
            case FleetOrderKind.Colonize when order is not null:
            case FleetOrderKind.Attack when order is not null:
                GiveOrder(fleet, order);
                fleet.Mode = kind == FleetOrderKind.Colonize ? FleetMode.Colonize : FleetMode.Attack;
                return;
        }
    }
    /// <summary>
    /// Orders a fleet along the wormhole route to a star. It returns false, without splitting or
    /// ordering, when RangeOk rejects the route.
    /// </summary>
    public bool FleetRoute(Fleet fleet, int toStar, FleetOrderKind kind, bool replace, IReadOnlyCollection<int>? splitOff = null)
    {
        List<int> route = Universe.Route(fleet.Star, toStar);
        if (!RangeOk(fleet, route))
        {
            return false;
        }
        // Listed ships are split off first. The orders below go to the fleet passed in.
        if (splitOff is not null && splitOff.Count > 0)
        {
            SplitFleet(fleet, splitOff);
        }
        // Each hop uses the wormhole at the previous star whose partner is at the next star. First
        // throws if none exists. Only the first hop may replace existing orders, later hops
        // append, and routes are cut at 100 hops.
        for (int hop = 1; hop < route.Count && hop <= 100; hop++)
        {
            Wormhole entry = Universe.Stars[route[hop - 1]].Wormholes.First(w => w.Partner?.Star == route[hop]);
            FleetOrder(fleet, kind, Order.To(entry), replace && hop == 1);
        }
        return true;
    }
    /// <summary>
    /// Moves the listed ships into a new fleet at the same star. It returns null if the fleet is
    /// not its owner's or holds none of the listed ships.
    /// </summary>
    public Fleet? SplitFleet(Fleet fleet, IReadOnlyCollection<int> shipIds)
    {
        Player owner = fleet.Owner;
        if (!owner.Fleets.Contains(fleet) || !fleet.Ships.Any(s => shipIds.Contains(s.ShipId)))
        {
            return null;
        }
        Star star = Universe.Stars[fleet.Star];
        // Names combine the star name, a table text and the owner's incremented fleet counter.
        var split = new Fleet(ObjectIds.Take(), star.Name + Tables.FleetNameText + ++owner.FleetCounter, owner, star.Index)
        {
            Mode = fleet.Mode,
            Intercepting = fleet.Intercepting
        };
        split.TakePlaceOf(fleet);
        split.UpdateStats(Tables.Tech);
        star.Fleets.Insert(0, split);
        if (Supplies(star, owner))
        {
            Resupply(split);
        }
        UpdateSight(star);
        owner.Fleets.Insert(0, split);
        // The loop iterates a copy because RemoveShip changes fleet.Ships.
        foreach (Design ship in fleet.Ships.ToList())
        {
            if (shipIds.Contains(ship.ShipId))
            {
                fleet.RemoveShip(ship, Tables.Tech);
                split.AddShip(ship, Tables.Tech);
            }
        }
        return split;
    }
    public StepEvents ColonizeNow(Player player, Planet planet, Fleet fleet)
    {
        var events = StepEvents.None;
        // With ColonizeNeedsShip set, the fleet must orbit the planet, belong to the player and
        // carry a colony ship. Otherwise no check is made.
        if (Fixed(Fixes.ColonizeNeedsShip))
        {
            if (!ReferenceEquals(fleet.OrbitCenter, planet) || !ReferenceEquals(fleet.Owner, player) || !HasColonyShip(fleet))
            {
                return events;
            }
        }
        if (planet.Colony is null)
        {
            // Generation is -1 when no colony ship was used.
            int generation = UseColonyShip(fleet) ?? -1;
            Colonize(player, planet, generation, ref events);
        }
        return events;
    }
    internal void ConstructColony(Colony colony, bool all, ref StepEvents events)
    {
        // Building everything uses a budget large enough to finish all work.
        if (all)
        {
            BuildStructures(colony, 999999999, ref events);
            BuildShips(colony, 999999999);
            BuildImprovements(colony, 999999999);
            return;
        }
        // Points flow from ships to structures to improvements, each stage taking what the last
        // one left.
        double points = colony.ConstructionPoints;
        if (points > 0)
        {
            points = BuildShips(colony, points);
            colony.ConstructionPoints = points;
        }
        // Structures still run at zero points, because at low support they take damage rather than
        // spend points.
        if (points >= 0 && !colony.Destroyed)
        {
            points = BuildStructures(colony, points, ref events);
            colony.ConstructionPoints = points;
        }
        if (points > 0 && !colony.Destroyed)
        {
            colony.ConstructionPoints = BuildImprovements(colony, points);
        }
    }

    /// <summary>
    /// With support at 100 or more, repairs structures in order until points run out. Below that
    /// nothing is built. Each structure instead risks 10 damage with chance 100 minus support, and
    /// the points come back unchanged.
    /// </summary>
    private double BuildStructures(Colony colony, double points, ref StepEvents events)
    {
        double support = colony.Owner.Support;
        if (support >= 100)
        {
            // A copy is iterated because hits can remove structures.
            foreach (Structure structure in colony.Structures.ToList())
            {
                if (points <= 0)
                {
                    break;
                }
                points = BuildStructure(structure, points);
            }
            return points;
        }
        double chance = 100 - support;
        foreach (Structure structure in colony.Structures.ToList())
        {
            if (colony.Destroyed)
            {
                break;
            }
            if (Random.Next(100) + 1 <= chance)
            {
                HitStructure(structure, 10, ref events);
            }
        }
        return points;
    }

    /// <summary>
    /// Repairs one structure and returns the unspent points. Cost scales with unit count. Example:
    /// max 100, hit points 60, cost 50, points 40 gives built 80, enough for the 40 needed, and a
    /// refund of 40 - 50/100*40 = 20. Exactly enough returns 0.
    /// </summary>
    internal double BuildStructure(Structure s, double points)
    {
        s.HitPoints = Math.Clamp(s.HitPoints, 0, s.MaxHitPoints);
        double target = s.MaxHitPoints;
        if (s.HitPoints == target)
        {
            return points;
        }
        double needed = target - s.HitPoints;
        double cost = TechLevels.BuildCost(s.Tech, s.Colony.Owner) * s.Count;
        double built = target / cost * points;
        if (built < needed)
        {
            s.HitPoints = built + s.HitPoints;
            return 0;
        }
        points = built > needed ? Math.Max(0, points - cost / target * needed) : 0;
        s.HitPoints = target;
        s.UnderWork = false;
        return points;
    }
    /// <summary>
    /// Damages a structure and returns whether any units remain. When all are lost, colony loyalty
    /// is rescaled by the drop in Standing. Example: standing 10 to 8 with population 50 gives
    /// loyalty 40.
    /// </summary>
    private bool HitStructure(Structure s, double amount, ref StepEvents events)
    {
        Colony colony = s.Colony;
        int before = Standing(colony);
        s.HitPoints = Math.Clamp(s.HitPoints, 0, s.MaxHitPoints);
        switch (s.Tech.Kind)
        {
            case 7:
            case 8:
                // Kinds 7 and 8 may also damage one of three subsystems, chosen by the value of
                // Random.Next(100) % HitFlash.
                switch (Random.Next(100) % HitFlash)
                {
                    case 1:
                        s.SubsystemDamage[0] += amount;
                        break;
                    case 5:
                        s.SubsystemDamage[1] += amount;
                        break;
                    case 7:
                        s.SubsystemDamage[2] += amount;
                        break;
                }
                break;
        }
        s.HitPoints = Math.Max(0, s.HitPoints - amount);
        int count;
        if (s.HitPoints > 0)
        {
            // Partly damaged structures keep a unit count proportional to remaining hit points.
            count = s.HitPoints == s.MaxHitPoints ? s.Count : (s.Count * (s.HitPoints / s.MaxHitPoints) + 1.0).ToInt();
        }
        else
        {
            // A destroyed structure has its units removed until it leaves the colony's list.
            while (colony.Structures.Contains(s))
            {
                RemoveStructureUnit(s);
            }
            count = 0;
        }
        if (count > 0)
        {
            return true;
        }
        int after = Standing(colony);
        if (before > 0)
        {
            SetColonyResource(colony, ColonyResource.Loyalty, (double)after / before * colony.CurrentPopulation, ref events);
        }
        return false;
    }
    /// <summary>
    /// Sums unit counts of the first structure of each listed kind plus improvements with any
    /// progress.
    /// </summary>
    private static int Standing(Colony colony)
    {
        int total = 0;
        foreach (int kind in new[] { 5, 6, 7, 9, 8 })
        {
            total += colony.FirstOfKind(kind)?.Count ?? 0;
        }
        return total + colony.Improvements.Count(i => i is not null && i.Percent > 0);
    }
    /// <summary>
    /// Spends points on planned improvements in turn until points run out or the plan is complete.
    /// </summary>
    private double BuildImprovements(Colony colony, double points)
    {
        Improvement? improvement = NextImprovement(colony);
        while (points > 0 && improvement is not null)
        {
            points = BuildImprovement(colony, improvement, points);
            if (points > 0)
            {
                improvement = NextImprovement(colony);
            }
        }
        return points;
    }

    /// <summary>
    /// Returns the first improvement in the colony plan's tech order that is below 100 percent. A
    /// missing plan counts as empty.
    /// </summary>
    public Improvement? NextImprovement(Colony colony)
    {
        foreach (int techNo in colony.Owner.Plans[colony.Plan] ?? [])
        {
            Improvement? improvement = colony.Improvements[ImprovementSlot(Tables.Tech(techNo))];
            if (improvement is { Percent: < 100 })
            {
                return improvement;
            }
        }
        return null;
    }

    /// <summary>
    /// Removes damage from an improvement's built amount and returns what is left over. Example:
    /// built 30 of 30 with damage 50 returns 20 and leaves 0. A fully built improvement that loses
    /// any amount has its effect removed.
    /// </summary>
    private double DamageImprovement(Colony colony, Improvement improvement, double damage)
    {
        double built = Math.Clamp(improvement.Built, 0, improvement.Total);
        if (built < damage)
        {
            damage -= built;
            improvement.Built = 0;
        }
        else
        {
            improvement.Built = built - damage;
            damage = 0;
        }
        if (built == improvement.Total && improvement.Built != improvement.Total)
        {
            ApplyImprovement(colony, improvement, false);
        }
        return damage;
    }
    /// <summary>
    /// Works like BuildStructure without unit-count scaling or a floor on the refund. Finishing
    /// applies the improvement's effect.
    /// </summary>
    private double BuildImprovement(Colony colony, Improvement improvement, double points)
    {
        improvement.Built = Math.Clamp(improvement.Built, 0, improvement.Total);
        if (improvement.Built == improvement.Total)
        {
            return points;
        }
        double needed = improvement.Total - improvement.Built;
        double cost = TechLevels.BuildCost(improvement.Tech, colony.Owner);
        double built = improvement.Total / cost * points;
        if (built < needed)
        {
            improvement.Built = built + improvement.Built;
            return 0;
        }
        points = built > needed ? points - cost / improvement.Total * needed : 0;
        improvement.Built = improvement.Total;
        ApplyImprovement(colony, improvement, true);
        return points;
    }
    public List<Battle> Battles { get; } = [];
    [ModApi]
    public Universe Universe { get; internal set; } = new([]);
    public int NextCombatObjectId { get; internal set; } = 1;
    public int LeaveCounter { get; internal set; } = 1;
    public bool FightStepByStep { get; set; } = true;
    [ModApi]
    public List<Player> Players { get; } = [];
    public ObjectIds ObjectIds { get; } = new();
    public ObjectIds SecondaryIds { get; } = new();
    public Calendar Calendar { get; } = new();
    public int LastThinker { get; private set; } = -1;
    [ModApi]
    public List<string> Mods { get; } = [];
    [ModApi]
    public Dictionary<string, string> ModState { get; } = [];
    private readonly List<GameNotice> _notices = [];
    private readonly StepEvents[] _events = new StepEvents[16];
    /// <summary>
    /// The scheduler is chosen by difficulty and treated as networked when more than one human
    /// plays.
    /// </summary>
    internal Game(Setup.GameSetup setup, Setup.GameTables tables, GameRandom random)
    {
        Scheduler = Time.Scheduler.ForNewGame(setup.Difficulty, networked: setup.Humans.Count > 1);
        Setup = setup;
        Tables = tables;
        Random = random;
    }
    /// <summary>The setup the game was started with.</summary>
    [ModApi]
    public Setup.GameSetup Setup { get; }
    [ModApi]
    public Setup.GameTables Tables { get; }
    public GameRandom Random { get; }
    public int NextMissionId { get; internal set; }
    [field: Saving.NotSaved]
    [ModApi]
    public event Action<Game>? Stepped;
    [ModApi]
    public Fixes Fixes { get; set; }
    [ModApi]
    public bool Fixed(Fixes fix)
    {
        // True when any bit of the given flags is set, so a combined value passes if one of its
        // fixes is on.
        return (Fixes & fix) != 0;
    }
    public IComputerPlayer? ComputerPlayers { get; internal init; }
    [ModApi]
    public long Tick { get; internal set; }
    public Time.Scheduler Scheduler { get; }
    public int ComputerPlayerCursor { get; private set; }
    /// <summary>
    /// Runs one step, notifies subscribers, and when recording appends the game hash after every
    /// step.
    /// </summary>
    public StepEvents Step()
    {
        StepEvents events = StepOnce();
        Stepped?.Invoke(this);
        if (Recording is { } recording)
        {
            recording.Hashes.Add(Hash());
        }
        return events;
    }

    private StepEvents StepOnce()
    {
        // During combat only combat steps run, and Tick does not advance.
        if (InCombat)
        {
            return CombatStep();
        }
        var events = StepEvents.None;
        Tick++;
        Scheduler.Tick(kind => RunTask(kind, ref events));
        return events;
    }
}
