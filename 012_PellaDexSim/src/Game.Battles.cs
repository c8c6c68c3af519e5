/*
 * Moves tactical-battle ships and runs orbital structures on a 3600 by 3600 field, one step per
 * call. MoveShip dispatches on a ship's state to turning, goal seeking with detours, pursuit or
 * retreat, and re-marks the ship's footprint afterwards. Several movement routines clear that
 * footprint before moving or testing space, so MoveShip's final MarkShip keeps the occupancy grid
 * in step with the ship. Orbitals pick targets (ScanOrbital), then shoot and launch (FireOrbital),
 * then take damage (ResolveOrbitalHits), and PostStepOrbital prunes dead references.
 * ApplyBattleOrder turns a player order into these ship or orbital commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PellaDex.Sim.Combat;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Numerics;
using PellaDex.Sim.Players;
using PellaDex.Sim.Setup;

namespace PellaDex.Sim;

public sealed partial class Game
{
    /// <summary>
    /// Returns true once Facing equals WantedHeading. Example: Facing 30, wanted 10 gives turn 340,
    /// which is over 180, so it becomes 20 with sign -1 and the ship turns left by at most
    /// TurnRate.
    /// </summary>
    internal static bool Turn(BattleShip ship)
    {
        int turn = ship.WantedHeading - ship.Facing;
        if (turn < 0) turn += 360;
        int sign = 1;
        if (turn > 180) { turn = 360 - turn; sign = -1; }
        // Only a full TurnRate step is clamped; a smaller remainder is applied exactly so the ship
        // lands on the heading.
        int limited = turn >= ship.TurnRate ? X87.ToInt(sign * ship.TurnRate) : sign * turn;
        ship.Facing = WrapDegrees(ship.Facing + limited);
        // Multiplying by 4/45 divides the facing into 11.25-degree steps; remainder is the
        // position within the current step.
        double angle = ship.Facing * 0.08888888888888889;
        double remainder = angle - X87.ToInt(angle);
        // The sprite is refreshed while more than one degree of turn was left, or when the facing
        // lies within a quarter step of a step boundary.
        if (turn > 1 || remainder < .25 || remainder > .75) ship.UpdateSpriteFrame();
        return ship.Facing == ship.WantedHeading;
    }

    /// <summary>
    /// Rejects points closer than half the radius plus one to any field edge. The ship's own
    /// footprint is lifted during the test so it cannot block itself, then put back.
    /// </summary>
    private static bool HasRoom(Battle battle, BattleShip ship, (double X, double Y) at)
    {
        double inset = (ship.Radius >> 1) + 1;
        if (at.X < inset || at.X > 3600.0 - inset || at.Y < inset || at.Y > 3600.0 - inset)
            return false;
        int x = X87.ToInt(at.X + 0.5);
        int y = X87.ToInt(at.Y + 0.5);
        battle.ClearFootprint(ship.X, ship.Y, Half(ship));
        int occupied = battle.Taken(x, y, Half(ship));
        MarkShip(battle, ship);
        return occupied == 0;
    }

    /// <summary>
    /// Returns true only when the real goal is reached or given up, which MoveShip treats as the
    /// end of the move; reaching a detour point returns false.
    /// </summary>
    private bool MoveToGoal(Battle battle, BattleShip ship)
    {
        BattleGoal? goal = ship.Detour ?? ship.Goal;
        if (goal is null) { ship.Speed = 0; return false; }
        bool detour = ship.Detour is not null;
        var point = goal.Point;
        ship.WantedHeading = X87.ToInt(DirectionD(ship.PosX, ship.PosY, point.X, point.Y) + 0.5);
        // A pursuing ship keeps moving while within 10 degrees of its heading. The difference is
        // not wrapped, so 355 against 5 counts as 350 and forces a turn.
        if (ship.State == BattleShip.Pursuing)
        {
            double diff = ship.WantedHeading - ship.Facing;
            if (diff > 10 || diff < -10) { Turn(ship); return false; }
        }
        else if (!Turn(ship)) return false;

        ship.Speed = ship.TopSpeed;
        var next = Along(ship, ship.Facing, ship.Speed);
        double distance = DistanceD(ship, point);
        if (!HasRoom(battle, ship, next))
        {
            ship.Speed = 0;
            // Blocked counts consecutive blocked steps and wraps at 256.
            ship.Blocked = (ship.Blocked + 1) & 255;
            // For the first four blocked steps the ship waits; a ship already on a detour replans
            // it instead.
            if (ship.Blocked < 5 || detour)
            {
                if (detour) PlanDetour(battle, ship);
                return false;
            }
            // When the goal point itself is occupied and lies within one radius, the goal is
            // dropped and counted as reached.
            if (!HasRoom(battle, ship, point) && distance < ship.Radius)
            {
                ship.WantedHeading = X87.ToInt(DirectionD(ship.PosX, ship.PosY, point.X, point.Y) + 0.5);
                ship.Speed = 0;
                ship.Goal = null;
                return true;
            }
            PlanDetour(battle, ship);
            return false;
        }

        ship.Blocked = 0;
        // The old footprint is lifted here; MoveShip marks the new position afterwards.
        battle.ClearFootprint(ship.X, ship.Y, Half(ship));
        // Snaps to the point when it is less than one step away rather than overshooting.
        if (distance < ship.Speed)
        {
            ship.SetPosition(point.X, point.Y);
            if (!detour)
            {
                ship.Speed = 0; ship.Goal = null; return true;
            }
            PlanDetour(battle, ship);
            return false;
        }
        ship.SetPosition(next.X, next.Y);
        if (detour) PlanDetour(battle, ship);
        return false;
    }

    /// <summary>
    /// Drops the detour when the direct line to the goal is clear for two steps. Otherwise it tries
    /// a fan within 70 degrees of the goal bearing, then one step along the current facing, then a
    /// fan covering the full half-turn either side.
    /// </summary>
    private void PlanDetour(Battle battle, BattleShip ship)
    {
        if (ship.Goal is null) { ship.Detour = null; return; }
        var point = ship.Goal.Point;
        int heading = X87.ToInt(DirectionD(ship.PosX, ship.PosY, point.X, point.Y));
        double speed = ship.TopSpeed;
        if (HasRoom(battle, ship, Along(ship, heading, speed)) && HasRoom(battle, ship, Along(ship, heading, speed)) && HasRoom(battle, ship, Along(ship, heading, speed + speed)))
        {
            ship.Detour = null; ship.Speed = 0; return;
        }
        if (Fan(battle, ship, heading, 70)) return;
        var forward = Along(ship, ship.Facing, speed);
        if (HasRoom(battle, ship, forward)) { SetDetour(ship, forward); return; }
        Fan(battle, ship, heading, 180);
    }

    /// <summary>
    /// Tries bearings 5, 10, ... span degrees away from h, left before right at each offset; span
    /// 70 gives 14 offsets. A bearing is taken only if one to four steps along it are all free, and
    /// the detour is placed one ship radius out along it.
    /// </summary>
    private bool Fan(Battle battle, BattleShip ship, int h, int span)
    {
        double speed = ship.TopSpeed;
        for (int angle = 1; angle <= span / 5; angle++)
        {
            foreach (int side in new[] { -1, 1 })
            {
                int heading = WrapDegrees(h + 5 * angle * side);
                if (HasRoom(battle, ship, Along(ship, heading, speed)) && HasRoom(battle, ship, Along(ship, heading, speed + speed)) && HasRoom(battle, ship, Along(ship, heading, speed * 3)) && HasRoom(battle, ship, Along(ship, heading, speed * 4)))
                {
                    SetDetour(ship, Along(ship, heading, ship.Radius)); return true;
                }
            }
        }
        return false;
    }
    private static void SetDetour(BattleShip ship, (double X, double Y) at)
    {
        // An existing detour object is updated in place instead of being replaced.
        if (ship.Detour is { } detour) { detour.X = at.X; detour.Y = at.Y; }
        else ship.Detour = BattleGoal.At(at.X, at.Y);
    }

    /// <summary>
    /// True within one and a half radii of any edge, wider than the inset HasRoom keeps clear.
    /// </summary>
    private static bool AtEdge(BattleShip ship)
    {
        double margin = ship.Radius * 1.5;
        return ship.X < margin || ship.X > 3600.0 - margin || ship.Y < margin || ship.Y > 3600.0 - margin;
    }

    internal void MoveShip(Battle battle, BattleShip ship)
    {
        // Mines are handled before any movement this step.
        MineStop(battle, ship);
        switch (ship.State)
        {
            case BattleShip.Turning: if (Turn(ship)) ship.State = BattleShip.Idle; break;
            case BattleShip.Moving: if (MoveToGoal(battle, ship)) ship.State = BattleShip.Idle; break;
            case BattleShip.Attacking:
                // A lost target sends the ship idle and returns without re-marking its footprint.
                var aimed = ship.Target; if (aimed is null) { ship.State = BattleShip.Idle; return; }
                ship.WantedHeading = X87.ToInt(Direction(ship.X, ship.Y, aimed.X, aimed.Y) + 0.5);
                if (ship.Facing != ship.WantedHeading) Turn(ship); break;
            case BattleShip.Pursuing:
                var target = ship.Target; if (target is null) { ship.State = BattleShip.Idle; return; }
                Pursue(battle, ship, target); break;
            case BattleShip.Leaving:
                // A leaving ship near the edge is removed from the battle, so its footprint is not
                // marked again.
                if (AtEdge(ship)) { LeaveField(battle, ship); return; }
                // LeaveCounter is one field on the game shared by every leaving ship; each 100
                // increments it picks a fresh retreat for whichever ship is moving.
                LeaveCounter++;
                if (LeaveCounter > 100) { LeaveCounter = 0; PickRetreat(battle, ship); }
                MoveToGoal(battle, ship); break;
        }
        MarkShip(battle, ship);
    }

    /// <summary>
    /// Heads for the goal point if one is set, otherwise straight at the target.
    /// </summary>
    private void Pursue(Battle battle, BattleShip ship, BattleObject target)
    {
        var point = ship.Goal?.Point ?? (target.PosX, target.PosY);
        // A ship that is already stopped keeps its place out to 300, but a moving one closes to
        // 260, so the two ranges do not make it start and stop every step.
        int stopRange = ship.Speed <= 0 ? 300 : 260;
        // A planet-attacking ship stands off 300 minus its radius from a planet.
        if (target is PlanetBlock && ship.Ship.CanAttackPlanets)
            stopRange = 300 - ship.Radius;
        if (DistanceD(ship, point) <= stopRange)
        {
            ship.WantedHeading = X87.ToInt(Direction(ship.X, ship.Y, target.X, target.Y) + 0.5);
            if (ship.Facing != ship.WantedHeading) Turn(ship);
            ship.Speed = 0;
        }
        else MoveToGoal(battle, ship);
    }

    private void LeaveField(Battle battle, BattleShip ship)
    {
        battle.ClearFootprint(ship.X, ship.Y, Half(ship));
        CarrierGone(battle, ship);
        Leave(battle, ship);
    }

    /// <summary>
    /// Scores twelve 30-degree sectors by threat and sets a goal at the field edge along the
    /// least-threatened bearing. Sector i corresponds to heading 30*i.
    /// </summary>
    internal void PickRetreat(Battle battle, BattleShip ship)
    {
        ship.State = BattleShip.Leaving;
        int[] opinions = new int[12];

        // Adds main to a sector and smaller amounts to the sectors one, two and three away on both
        // sides, wrapping around the twelve.
        void Spread(int center, int main, int first, int second, int third)
        {
            opinions[center] += main;
            opinions[(center + 1) % 12] += first;
            opinions[(center + 11) % 12] += first;
            opinions[(center + 2) % 12] += second;
            opinions[(center + 10) % 12] += second;
            opinions[(center + 3) % 12] += third;
            opinions[(center + 9) % 12] += third;
        }

        void Weigh(int x, int y, int weight)
        {
            // Adding 15 degrees centres each sector on its heading. Example: a bearing of 350
            // wraps to 5 and falls in sector 0.
            int core = X87.ToInt(Orbit.Wrap(Direction(ship.X, ship.Y, x, y) + 15.0) * 0.03333333333333333);
            // Neighbouring sectors get about a half, a third and a quarter of the weight.
            Spread(core, weight, X87.ToInt(weight * .5 + 0.5), X87.ToInt(weight * 0.3333333333333333 + 0.5), X87.ToInt(weight * .25 + 0.5));
        }

        if (battle.Planet is not null)
        {
            // In a battle at a planet, the bearing towards the MineFieldCorner point is also
            // scored, with weights 10, 5, 3, 3.
            Spread(X87.ToInt(Orbit.Wrap(Direction(ship.X, ship.Y, MineFieldCorner, MineFieldCorner) + 15.0) * 0.03333333333333333 + 0.5) % 12, 10, 5, 3, 3);
        }
        for (int player = 0; player < Battle.Players; player++)
        {
            // Only players at war with the owner count as threats.
            if (player == ship.Owner || !AtWar(ship.Owner, player)) continue;
            // Each live enemy ship weighs its Type plus 2.
            foreach (var enemy in battle.Ships[player].Where(e => !e.Dead)) Weigh(enemy.X, enemy.Y, enemy.Ship.Type + 2);
            // Each live enemy orbital of kind 7 to 9 weighs three per structure in it.
            foreach (var orbital in battle.Orbitals[player].Where(o => !o.Dead && o.Structure.Tech.Kind is >= 7 and <= 9))
                Weigh(orbital.X, orbital.Y, orbital.Count * 3);
        }
        int best = 0;
        for (int i = 1; i < 12; i++)
        {
            // The lowest score wins; on a tie the sector whose exit point is nearer wins.
            if (opinions[i] < opinions[best]) best = i;
            else if (opinions[i] == opinions[best]
                && DistanceD(ship, ExitPoint(ship, 30 * i)) < DistanceD(ship, ExitPoint(ship, 30 * best))) best = i;
        }
        var point = ExitPoint(ship, 30 * best);
        ship.Detour = null;
        ship.Goal = BattleGoal.At(X87.ToInt(point.X + 0.5), X87.ToInt(point.Y + 0.5));
    }
    /// <summary>
    /// Intersects the line through the ship at angle a with the field edges. The four values are y
    /// at x 3600, y at x 0 (intercept), x at y 3600 and x at y 0; the sign of cos or sin picks the
    /// edge in the direction of travel. Falls back to the ship's own position.
    /// </summary>
    private (double X, double Y) ExitPoint(BattleShip ship, int a)
    {
        bool In(double v) => v >= 0 && v <= 3600.0;
        double sx = ship.X, sy = ship.Y;
        double cos = Tables.Cos[a], sin = Tables.Sin[a];
        // Bearings 90 and 270 use a very large slope so the division still works.
        double slope = a is 0 or 180 ? 0 : a == 90 ? 1_000_000 : a == 270 ? -1_000_000 : sin / cos;
        double intercept = sy - sx * slope;
        double east = intercept - slope * -3600.0;
        double west = (3600.0 - intercept) / slope;
        double north = intercept * -1 / slope;
        if (In(east) && cos > 0) return (3600.0, east);
        if (In(intercept) && cos < 0) return (0, intercept);
        if (In(west) && sin > 0) return (west, 3600.0);
        if (In(north) && sin < 0) return (north, 0);
        return (sx, sy);
    }

    private static bool OrbitalActs(Orbital orbital) =>
        orbital.Structure.Tech.Kind is >= 7 and <= 9;

    /// <summary>
    /// Truncated distance to the corner at (3600, 3600).
    /// </summary>
    private static int CornerDistance(BattleObject o) => (int)DistanceD(o.PosX, o.PosY, 3600.0, 3600.0);

    internal void ScanOrbital(Battle battle, Orbital orbital)
    {
        // Stops adding once the tracked list holds exactly TrackLimit entries.
        if (!OrbitalActs(orbital) || orbital.Tracked.Count == orbital.TrackLimit || orbital.Dead) return;
        BattleShip? best = null; int bestScore = 0;
        for (int p = 0; p < Battle.Players; p++) if (AtWar(orbital.Owner, p))
            foreach (var ship in battle.Ships[p])
            {
                if (orbital.Tracked.Contains(ship) || ship.Dead) continue;
                // The untracked live enemy ship nearest the (3600, 3600) corner scores highest;
                // one ship at most is added per call, at the front.
                int score = 10000 - CornerDistance(ship);
                if (best is null || score > bestScore) { best = ship; bestScore = score; }
            }
        if (best is not null) orbital.Tracked.Insert(0, best);
    }

    internal void FireOrbital(Battle battle, Orbital orbital)
    {
        if (orbital.Dead || !OrbitalActs(orbital)) return;
        var structure = orbital.Structure;
        // Shots per volley scale with the structure's Percent: 100 gives 4, and anything under 50
        // still gives 1.
        int rounds = Math.Max(1, (int)(structure.Percent * .04));
        TechInfo? pointDefense = structure.SecondEnergyTech;
        if (pointDefense is not null)
        {
            // Slot 2 is the point-defence weapon; it fires only when its reload has run out,
            // otherwise the reload counts down.
            if (structure.Reload[2] <= 0)
            {
                BattleObject? target = null; int best = 0;
                for (int p = 0; p < Battle.Players; p++)
                    if (AtWar(orbital.Owner, p))
                        foreach (var o in battle.Missiles[p].Cast<BattleObject>().Concat(battle.Fighters[p]))
                        {
                            int score = OrbitalPointDefenseScore(orbital, o);
                            // best starts at 0, so only objects scoring above zero can be chosen.
                            if (score != NoPointDefenseTarget && score > best) { target = o; best = score; }
                        }
                if (target is not null)
                {
                    OrbitalShot(battle, orbital, pointDefense, target, rounds, true);
                    structure.TakeVolley(2);
                }
            }
            else structure.Reload[2]--;
        }

        TechInfo? first = structure.WeaponTechs[0], second = structure.WeaponTechs[1];
        bool firstReady = first is not null && structure.Reload[0] <= 0;
        bool secondReady = second is not null && structure.Reload[1] <= 0;
        BattleObject? weaponTarget = null;
        if (firstReady || secondReady)
        {
            var ordered = orbital.Ordered;
            // An ordered target overrides the tracked list when it is within FireRange.
            if (ordered is not null && DistanceD(orbital.PosX, orbital.PosY, ordered.PosX, ordered.PosY) <= FireRange)
                weaponTarget = ordered;
            else
            {
                // Among tracked ships, the one nearest the corner wins, shifted by the bonuses
                // from OrbitalTargetScore.
                int best = -500;
                foreach (var target in orbital.Tracked)
                {
                    var score = OrbitalTargetScore(orbital, target);
                    if (score > best) { best = score; weaponTarget = target; }
                }
            }
        }
        for (int slot = 0; slot < 2; slot++)
        {
            bool ready = slot == 0 ? firstReady : secondReady;
            // A slot that is not ready counts its reload down, including a slot with no weapon
            // fitted. A ready slot with no target keeps its reload.
            if (!ready) structure.Reload[slot]--;
            else if (weaponTarget is not null)
            {
                OrbitalShot(battle, orbital, structure.WeaponTechs[slot]!, weaponTarget, rounds, false);
                structure.TakeVolley(slot);
                // The last two targets are remembered for OrbitalTargetScore.
                orbital.TargetBefore = orbital.LastTarget;
                orbital.LastTarget = weaponTarget;
            }
        }
        if (orbital.AutoLaunch)
        {
            // Auto-launch fires at the ordered target or the newest tracked ship, then waits five
            // steps before launching again.
            if (orbital.LaunchCountdown == 0)
            {
                var target = orbital.Ordered ?? orbital.Tracked.FirstOrDefault();
                if (target is not null) { LaunchFromOrbital(battle, orbital, target); orbital.LaunchCountdown = 5; }
            }
            else orbital.LaunchCountdown--;
        }
    }

    /// <summary>
    /// Enemy missiles and fighters within 320 are ranked. Arms are tested in order: a shot aimed at
    /// this orbital scores 420 minus distance, even if it is also a tracking shot; other tracking
    /// non-pulse shots score 520 minus distance; fighters linked to this orbital 370; anything else
    /// 320. At exactly 320 the last arm gives 0 and is never picked.
    /// </summary>
    private static int OrbitalPointDefenseScore(Orbital orbital, BattleObject o)
    {
        int distance = X87.ToInt(DistanceD(o.PosX, o.PosY, orbital.PosX, orbital.PosY) + 0.5);
        if (distance > 320) return NoPointDefenseTarget;
        return o switch
        {
            Shot shot when ReferenceEquals(shot.Target, orbital) => 420 - distance,
            Shot shot when shot.Tracking && shot.Tech.WeaponType != WeaponType.Pulse => 520 - distance,
            Fighter fighter when ReferenceEquals(fighter.Link, orbital) => 370 - distance,
            _ => 320 - distance
        };
    }

    /// <summary>
    /// The previous and second-previous targets get bonuses 1800 and 1900; other ships get
    /// MineRingOuter.
    /// </summary>
    private static int OrbitalTargetScore(Orbital orbital, BattleObject o)
    {
        int bonus = ReferenceEquals(o, orbital.LastTarget) ? 1800
            : ReferenceEquals(o, orbital.TargetBefore) ? 1900 : MineRingOuter;
        return -CornerDistance(o) + bonus;
    }

    private void OrbitalShot(Battle battle, Orbital orbital, TechInfo tech, BattleObject target, int rounds, bool pointDefense)
        => Launch(battle, NewShot(orbital.Owner, tech, pointDefense, orbital.PosX, orbital.PosY, target, rounds, 100, 150));

    /// <summary>
    /// Applies each incoming shot round by round until the orbital dies; after that, remaining
    /// shots skip their rounds but are still removed.
    /// </summary>
    internal void ResolveOrbitalHits(Battle battle, Orbital orbital, ref StepEvents events)
    {
        if (orbital.Dead) return;
        var structure = orbital.Structure;
        // Kill credit per destruction scales with the number of structures in the orbital.
        int kills = structure.Count * (structure.Tech.Kind is 5 or 6 ? 5 : OnCarrierHeading);
        foreach (var shot in orbital.Incoming)
        {
            for (int hit = 0; hit < shot.Rounds && !orbital.Dead; hit++)
            {
                int damage = shot.RoundDamage();
                // Tracking shots ignore the orbital's shield; other damage is reduced by it.
                int shielded = shot.Tracking ? damage : OrbitalShield(structure, damage);
                if (shielded < damage) ShieldFlash(battle, orbital, shot);
                if (shielded > 0)
                {
                    battle.LastHit = battle.Steps;
                    StrikeFlash(battle, orbital, shot);
                    // HitStructure returning false means the structure was destroyed.
                    if (!HitStructure(structure, shielded, ref events))
                    {
                        if (battle.Commanders[shot.Owner] is { } commander)
                            commander.Kills += kills * HitFlash;
                        // An incident is recorded only when both owners index into the Players
                        // list.
                        if (shot.Owner < Players.Count && orbital.Owner < Players.Count)
                            Incident(Players[shot.Owner], Players[orbital.Owner], IncidentKind.StructureDestroyed, 0);
                        TacticalOrbitalDies(battle, orbital);
                    }
                }
                // The shot is stopped and then removed after all its rounds.
                shot.Speed = 0;
            }
            ShotDies(battle, shot, false);
        }
        // The incoming list is emptied so the same shots are not applied next step.
        orbital.Incoming.Clear();
    }

    private void TacticalOrbitalDies(Battle battle, Orbital orbital)
    {
        // The Dead check keeps a second kill from exploding or removing it twice.
        if (orbital.Dead) return;
        OrbitalExplosion(battle, orbital);
        CarrierGone(battle, orbital);
        orbital.Dead = true;
        battle.Orbitals[orbital.Owner].Remove(orbital);
        // The footprint half-width rounds up, so a size of 5 clears 3.
        battle.ClearFootprint(orbital.X, orbital.Y, (orbital.Size + 1) / 2);
    }

    private static void PostStepOrbital(Orbital orbital)
    {
        // Drops dead tracked ships and a dead ordered target so later steps never aim at them.
        orbital.Tracked.RemoveAll(o => o.Dead);
        if (orbital.Ordered is { Dead: true }) orbital.Ordered = null;
        RegainShield(orbital);
    }

    /// <summary>
    /// The kind is the order kind as an integer: 3 and 4 set an ordered target, 5 launches at an
    /// enemy or guards a friend, 6 recalls, 7 toggles auto-launch; other kinds are ignored.
    /// </summary>
    internal void OrderOrbital(Battle battle, Orbital orbital, int kind, BattleObject? target)
    {
        switch (kind)
        {
            case 3:
            case 4:
                // Without a target the order does nothing.
                if (target is not null) { orbital.OrderState = kind; orbital.Ordered = target; }
                return;
            case 5:
                if (target is null) return;
                if (Owner(target) == orbital.Owner) { GuardWithFighter(battle, orbital, orbital.Owner, target); return; }
                orbital.Ordered = target;
                LaunchFromOrbital(battle, orbital, target);
                return;
            case 6:
                RecallFighter(battle, orbital, orbital.Owner, false);
                return;
            case 7:
                orbital.AutoLaunch = !orbital.AutoLaunch;
                return;
        }
    }

    /// <summary>
    /// Apply a player order to the selected ships or to an orbital.
    /// At most 150 selected ships take the order.
    /// </summary>
    public void ApplyBattleOrder(BattleOrder order)
    {
        var ships = new List<BattleShip>();
        var battle = Battles.FirstOrDefault(b => b.Id == order.BattleId);
        if (battle is null) return;
        if (Battles.Count > 0)
            foreach (int id in order.ShipIds)
            {
                // Ships are inserted at the front, so the list ends up in reverse order of the
                // ids.
                var ship = FindBattleShip(battle, id);
                if (ship is not null && ships.Count < SelectionLimit)
                    ships.Insert(0, ship);
            }
        // A horizontal order with no selected ship is given to the target ship alone, with no
        // point or target.
        if (order.Kind is BattleOrderKind.Horizontal && ships.Count == 0)
        {
            var lineTarget = FindBattleShip(battle, order.TargetId);
            if (lineTarget is not null) OrderShip(battle, lineTarget, order.Kind, null, null);
            return;
        }
        // A target id maps back to a ship or an orbital only.
        BattleObject? target = order.TargetId == -1 ? null
            : (BattleObject?)FindBattleShip(battle, order.TargetId)
              ?? Enumerable.Range(0, Battle.Players).SelectMany(p => battle.Orbitals[p]).FirstOrDefault(o => o.Id == order.TargetId);
        // An orbital order is dropped if its target id was given but not found.
        if (order.OrbitalId != -1)
        {
            var orbital = Enumerable.Range(0, Battle.Players).SelectMany(p => battle.Orbitals[p]).FirstOrDefault(o => o.Id == order.OrbitalId);
            if (orbital is not null && (order.TargetId == -1 || target is not null))
                OrderOrbital(battle, orbital, (int)order.Kind, target);
            return;
        }
        var point = (order.X, order.Y);
        // Formation orders go to the whole group; the remaining listed kinds go to each ship
        // separately.
        switch (order.Kind)
        {
            case BattleOrderKind.Move:
                GroupMove(ships, point);
                return;
            case BattleOrderKind.Horizontal:
                LineAcross(ships, point);
                return;
            case BattleOrderKind.Vertical:
                LineDown(ships, point);
                return;
            case BattleOrderKind.RightDiagonal:
            case BattleOrderKind.LeftDiagonal:
                Diagonal(ships, point, order.Kind == BattleOrderKind.LeftDiagonal);
                return;
            case BattleOrderKind.Face:
            case BattleOrderKind.Target:
            case BattleOrderKind.Attack:
            case BattleOrderKind.FightersAttack:
            case BattleOrderKind.FightersDefend:
            case BattleOrderKind.RecallFighter:
            case BattleOrderKind.ToggleAutoLaunch:
            case BattleOrderKind.Retreat:
                foreach (var ship in ships)
                    OrderShip(battle, ship, order.Kind, point, target);
                return;
        }
    }

    /// <summary>
    /// Returns -1 for object types not listed.
    /// </summary>
    private static int Owner(BattleObject o) => o switch
    {
        BattleShip s => s.Owner,
        Orbital x => x.Owner,
        Fighter f => f.Owner,
        Mine m => m.Owner,
        Shot h => h.Owner,
        _ => -1
    };

    /// <summary>
    /// Searches players in index order and returns the first ship with the id.
    /// </summary>
    private static BattleShip? FindBattleShip(Battle battle, int id)
    {
        for (int p = 0; p < Battle.Players; p++)
        {
            var ship = battle.Ships[p].FirstOrDefault(s => s.Id == id);
            if (ship is not null) return ship;
        }
        return null;
    }
}
