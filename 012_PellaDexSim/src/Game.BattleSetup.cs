/*
 * Builds and runs the setup side of a tactical battle for the partial Game class.
 * StartPlanetBattle either settles an undefended colony at once or assembles a Battle: it adds the
 * planet, pulls nearby fleets into up to four defender and four attacker slots, and adds the
 * attacking fleet last. AddFleet and Place put each fleet's ships onto a grid of 20-unit cells,
 * and AddPlanet marks the planet, its blocks and its orbital structures. Effects and fighters are
 * created into per-battle lists, newest first. Fighters are then driven each step by a small state
 * machine (FighterThink) that MoveFighter and FireFighter run before steering and shooting.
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
    internal void StartPlanetBattle(Fleet attacker, Planet planet, ref StepEvents events)
    {
        // An installed TakeOverBattle hook that returns true settles the encounter itself; the
        // fleet only goes into orbit, facing away from the planet along the planet-to-fleet
        // direction.
        if (TakeOverBattle?.Invoke(this, attacker, planet) == true)
        {
            attacker.EnterOrbit(Random, planet);
            attacker.OrbitAngle = Direction(planet.X, planet.Y, attacker.X, attacker.Y);
            return;
        }

        Colony colony = planet.Colony;
        Player owner = colony.Owner;
        Star star = Universe.Stars[colony.Star];
        // A colony counts as defended if it has any structure of tech kind 7 to 10, or if a fleet
        // at this star qualifies under Ace. Ace is a local function declared below, which C#
        // allows to be called before its declaration.
        if (!colony.Structures.Any(s => s.Tech.Kind is >= 7 and <= 10) &&
            !star.Fleets.Any(Ace))
        {
            // Undefended: only an attack-capable fleet takes the planet;
            // any other fleet still enters orbit.
            if (attacker.Ships.Any(s => s.CanAttackPlanets))
            {
                // Population is read before DestroyColony so the incident records the size of the
                // colony that was lost.
                double population = colony.CurrentPopulation;
                DestroyColony(colony, ref events);
                // Treaties are set in both directions, so each side's view of the other drops to
                // level 0.
                SetTreaty(attacker.Owner, owner, 0, 1, ref events);
                SetTreaty(owner, attacker.Owner, 0, 1, ref events);
                Incident(attacker.Owner, owner, IncidentKind.ColonyTaken, population);
            }
            attacker.EnterOrbit(Random, planet);
            attacker.OrbitAngle = Direction(planet.X, planet.Y, attacker.X, attacker.Y);
            return;
        }

        // Relation of fleet t's owner as seen by side; a fleet of side's own player always rates
        // 4, the same as the highest treaty level, so allies and own fleets are treated alike.
        int Rel(Player side, Fleet t) =>
            t.Owner != side ? side.Treaties[t.Owner.Index].Level() : 4;
        // A fleet on the owner's side, free to fight, at the planet or within 50 of it: one the
        // passes below would draw in to defend it.
        bool Ace(Fleet f) => !f.InCombat && Rel(owner, f) == 4
            && (f.OrbitCenter == planet || f.OrbitCenter == null && Distance(f.X, f.Y, planet.X, planet.Y) <= JoinDistance);
        // NextBattleId is post-incremented, so each battle takes the current value and the next
        // battle gets a new one.
        var battle = new Battle(colony.Star) { Id = NextBattleId++ };
        AddPlanet(battle, planet);
        // The attacker is held before any joining pass, so its InCombat flag keeps the passes
        // below from adding it a second time.
        Hold(attacker);
        // Slot tables index into _points; the counters below pick the next free entry, so each
        // side holds at most four joined fleets.
        int[] defenderSlots = { 9, 0, 2, 8 };
        int[] attackerSlots = { 4, 6, 3, 7 };
        int defenders = 0, attackers = 0;
        // Each side fills its slots in order; defenders face the attacker's point 5, attackers the
        // point they are sent against.
        void JoinDefenders(Fleet f)
        {
            var at = _points[defenderSlots[defenders++]];
            AddFleet(battle, f, at, DirectionToPoint(at, 5));
        }
        void JoinAttackers(Fleet f, int toward)
        {
            var at = _points[attackerSlots[attackers++]];
            AddFleet(battle, f, at, DirectionToPoint(at, toward));
        }
        // Pass 1 gives the planet owner's own orbiting fleets the first defender slots. Each pass
        // loops over a ToList copy of the star's fleet list.
        foreach (Fleet fleet in star.Fleets.ToList())
        {
            if (defenders >= 4)
                break;
            if (fleet.OrbitCenter == planet && !fleet.InCombat && fleet.Owner == owner)
                JoinDefenders(fleet);
        }
        // Pass 2 adds other orbiting fleets: owner-level allies defend, and attacker-level allies
        // attack, facing point 9.
        foreach (Fleet fleet in star.Fleets.ToList())
        {
            if (defenders >= 4)
                break;
            if (fleet.OrbitCenter == planet && !fleet.InCombat && fleet.Owner != owner)
            {
                if (Rel(owner, fleet) == 4)
                    JoinDefenders(fleet);
                else if (Rel(attacker.Owner, fleet) == 4 && attackers < 4)
                    JoinAttackers(fleet, 9);
            }
        }
        // Pass 3 does the same for free-flying fleets within JoinDistance of the planet.
        // Owner-level relation is checked first, so a fleet that rates 4 to both sides defends.
        foreach (Fleet fleet in star.Fleets.ToList())
        {
            if (defenders >= 4 && attackers >= 4)
                break;
            if (!fleet.InCombat && fleet.OrbitCenter == null && Distance(fleet.X, fleet.Y, planet.X, planet.Y) <= JoinDistance)
            {
                if (Rel(owner, fleet) == 4 && defenders < 4)
                    JoinDefenders(fleet);
                else if (Rel(attacker.Owner, fleet) == 4 && attackers < 4)
                    JoinAttackers(fleet, 9);
            }
        }
        // Pass 4 sorts nearby free fleets with a partial relation (1 to 3). Fleets already added
        // in earlier passes are InCombat and are skipped here.
        foreach (Fleet fleet in star.Fleets.ToList())
        {
            if (defenders >= 4 && attackers >= 4)
                break;
            if (!fleet.InCombat && fleet.OrbitCenter == null && Distance(fleet.X, fleet.Y, planet.X, planet.Y) <= JoinDistance)
            {
                int defenderRelation = Rel(owner, fleet);
                int attackerRelation = Rel(attacker.Owner, fleet);
                if (Fixed(Fixes.PlanetBattleSides))
                {
                    // With Fixes.PlanetBattleSides on, a partial relation to the attacker wins
                    // over one to the owner. Example: attackerRelation 2 and defenderRelation 3
                    // gives an attacker slot while attackers is below 4.
                    if (attackerRelation is > 0 and < 4 && attackers < 4)
                        JoinAttackers(fleet, 5);
                    else if (defenderRelation is > 0 and < 4 && defenders < 4)
                        JoinDefenders(fleet);
                }
                else if ((defenderRelation > 0 && defenderRelation < 4) ||
                    (attackerRelation > 0 && defenderRelation < 4))
                {
                    if (attackers < 4)
                        JoinAttackers(fleet, 5);
                    else if (defenders < 4)
                        JoinDefenders(fleet);
                }
            }
        }
        // The attacker uses point 5, the point that defenders face, unless no other fleet joined,
        // in which case it uses point 10. It always faces 45.
        var point = defenders == 0 && attackers == 0 ? _points[10] : _points[5];
        AddFleet(battle, attacker, point, 45);
        // Insert at index 0 keeps Battles ordered newest first.
        Battles.Insert(0, battle);
    }
    /// <summary>
    /// Puts a fleet into combat state: clears retreat and boost and recomputes its stats from the
    /// tech table.
    /// </summary>
    private void Hold(Fleet fleet)
    {
        fleet.InCombat = true;
        fleet.Retreating = false;
        fleet.BoostTicks = 0;
        fleet.UpdateStats(Tables.Tech);
    }
    private void AddFleet(Battle battle, Fleet fleet, (int X, int Y) point, int facing)
    {
        // The battle marker is set only once, from the first fleet added to the battle.
        battle.Marker ??= (fleet.X, fleet.Y);
        Hold(fleet);
        int index = fleet.Owner.Index;
        // One Commander per player index, created on that player's first fleet or planet; later
        // fleets of the same player reuse it.
        battle.Commanders[index] ??= new Commander(index, fleet.Owner.IsAi);

        foreach (Design design in fleet.Ships)
        {
            // Each design gets a BattleShip wrapper that takes a fresh combat id, plus fighters
            // built for its launchers.
            design.EnterBattle();
            var combatant = new BattleShip(design, fleet, index) { Id = TakeCombatId() };
            battle.Ships[index].Insert(0, combatant);
            BuildShipFighters(battle, combatant);
        }
        // Humans counts human-owned fleets and planets, so one player can add more than one to it.
        if (!fleet.Owner.IsAi)
            battle.Humans++;
        Place(battle, index, point, facing);

        if (fleet.OrbitCenter != null && !battle.MarkerOrbits)
        {
            // These two draws discard their results, but they still advance Random, so every later
            // random result depends on them. They run once per battle, for the first orbiting
            // fleet.
            Random.Next(MineFieldCorner);
            Random.Next(100);
            battle.MarkerOrbits = true;
        }
    }
    /// <summary>
    /// Lays out the unplaced ships of player p in grid cells of 20 units around point, one ship
    /// type at a time in _placementOrder. A ship with both coordinates nonzero counts as already
    /// placed.
    /// </summary>
    private void Place(Battle battle, int p, (int X, int Y) point, int facing)
    {
        int originX = point.X / 20;
        int originY = point.Y / 20;
        int column = 0;
        int row = 0;
        int up = originY;
        int down = originY;
        bool first = true;
        foreach (int type in _placementOrder)
        {
            foreach (BattleShip ship in battle.Ships[p])
            {
                if ((ship.X != 0 && ship.Y != 0) || ship.Ship.Type != type)
                    continue;
                // The first ship of a type other than 2 starts a fresh row, so type-2 ships (when
                // they come first in the order) sit in row 0 ahead of the rest.
                if (first && type != 2)
                {
                    first = false;
                    row++;
                    column = 0;
                    up = down = originY;
                }
                // Each row is 5 cells further along x. A row takes columns 0 to 6, so at most
                // seven slots, before the next row starts.
                int offset = row * 5;
                bool placed = false;
                while (!placed)
                {
                    if (column > 6)
                    {
                        row++;
                        offset += 5;
                        column = 0;
                        up = down = originY;
                    }
                    // Even columns step upward from the origin and odd columns step downward, and
                    // x moves back one cell for every two columns. If Free rejects a spot, column
                    // stays the same but the up or down cursor has already moved, so the retry
                    // lands 5 cells further out.
                    int x = originX - column / 2 + offset;
                    int y;
                    if (column % 2 == 0)
                    {
                        y = up;
                        up -= 5;
                    }
                    else
                    {
                        y = down;
                        down += 5;
                    }
                    // The offset from the origin is rotated by facing using the sine and cosine
                    // tables, then rounded by adding 0.5 before X87.ToInt. Example: an offset of
                    // (5, 0) at a facing whose cos is 0 and sin is 1 becomes (0, 5).
                    if (facing >= 0)
                    {
                        double dx = x - originX;
                        double dy = y - originY;
                        int rotatedX = X87.ToInt(dx * Tables.Cos[facing] - dy * Tables.Sin[facing] + 0.5);
                        int rotatedY = X87.ToInt(dy * Tables.Cos[facing] + dx * Tables.Sin[facing] + 0.5);
                        x = rotatedX + originX;
                        y = rotatedY + originY;
                    }
                    if (battle.Free(x, y))
                    {
                        ship.SetPosition(x * 20, y * 20);
                        ship.Facing = facing;
                        ship.UpdateSpriteFrame();
                        // The footprint radius is half of (Radius + 1), with integer division,
                        // marked under the ship's id so later placements avoid it.
                        battle.MarkFootprint(ship.X, ship.Y, (ship.Radius + 1) / 2, ship.Id);
                        placed = true;
                        column++;
                    }
                }
            }
        }
    }
    private void AddPlanet(Battle battle, Planet planet)
    {
        Colony colony = planet.Colony;
        Player owner = colony.Owner;
        int index = owner.Index;
        // The planet joins the battle on the owner's side, and its commander and human count are
        // handled the same way as for fleets.
        planet.InCombat = true;
        if (!owner.IsAi)
            battle.Humans++;
        battle.Commanders[index] ??= new Commander(index, owner.IsAi);
        battle.Planet = planet;
        battle.PlanetObject = new CombatPlanet { Id = TakeCombatId() };
        // Marks a diagonal strip of footprints for the planet body. extent runs from 370 down to
        // 60 in steps of 10, which is 32 marks. The first mark is at (3230, 3040 + round(370 ×
        // 1.36) = 3543), and each later mark is 10 further on the first coordinate.
        int extent = 370, angle = 3230;
        while (extent > 55)
        {
            battle.MarkFootprint(
                angle,
                X87.ToInt((extent * 1.36) + 0.5) + 3040,
                50,
                battle.PlanetObject.Id);
            extent -= 10;
            angle += 10;
        }

        // Bands is -1 when no improvement has Percent above 0, so the loop makes no blocks.
        // Otherwise it makes Bands + 1 blocks; for example, 7 active improvements give (7 - 1) / 5
        // = 1, so 2 blocks.
        battle.Bands = Bands(colony);
        for (int i = 0; i <= battle.Bands; i++)
        {
            var block = new PlanetBlock(i) { Id = TakeCombatId() };
            PlaceBlock(block, planet);
            battle.Blocks.Insert(0, block);
        }

        foreach (var structure in colony.Structures.ToList())
        {
            // Kind 10 structures become minefields and never become orbitals.
            if (structure.Tech.Kind == 10)
            {
                LayMines(battle, structure, index);
                continue;
            }
            // Structures with Percent 0, or whose kind has no entry in _orbitalPoints, are left
            // out of the battle.
            if (structure.Percent == 0 || !_orbitalPoints.TryGetValue(structure.Tech.Kind, out var point))
                continue;
            // The sprite row plus 30 is masked to 0–255 to give the size, which in turn sets the
            // footprint radius.
            int size = (OrbitalSpriteRow(structure) + 30) & 255;
            var orbital = new Orbital(structure, index)
            {
                Id = TakeCombatId(),
                Size = size,
                TrackLimit = structure.SensorTech?.SensorTargets ?? 0
            };
            orbital.SetPosition(point.Item1, point.Item2);
            battle.MarkFootprint(point.Item1, point.Item2, (size + 1) / 2, orbital.Id);
            structure.ResetForBattle();
            battle.Orbitals[index].Insert(0, orbital);
            // Only kind 9 structures launch base fighters, and this happens after the orbital is
            // registered.
            if (structure.Tech.Kind == 9)
                BuildBaseFighters(battle, orbital);
        }
    }
    private void PlaceBlock(PlanetBlock block, Planet planet)
    {
        // Class 4 planets use picture keys in the 20100 series and other classes use 20200; the
        // block index is added to the base. A missing key yields a zero size, so the block sits
        // only at its layout offset.
        int blockKind = (planet.Class == 4 ? 20100 : 20200) + block.Index;
        var size = Tables.CombatPictureSizes.GetValueOrDefault(blockKind);
        var blockPoint = _blockLayout[block.Index];
        block.SetPosition(
            size.Item1 * 0.5 + (blockPoint.Item1 + 3230),
            blockPoint.Item2 * 1.7434467956212383 + size.Item2 * 0.6 + 3090);
    }
    private int OrbitalSpriteRow(Structure s)
    {
        int count = s.Count;
        // Keys grow by 50 per unit of count and are capped. Example: kind 8 with count 1 gives 340
        // × 50 = 17000, and from count 10 on it stays at 17450. Kinds not listed use key 0, and a
        // key missing from the table yields row 0.
        int key = s.Tech.Kind switch
        {
            8 => Math.Min((count + 339) * 50, 17450),
            7 => Math.Min((count + 349) * 50, 17950),
            9 => Math.Min((count + 359) * 50, 18450),
            5 => 19960,
            6 => 19910,
            _ => 0
        };
        return Tables.CombatSpriteRows.GetValueOrDefault(key);
    }
    private static int Bands(Colony? colony) =>
        colony?.Improvements.Count(i => i is { Percent: > 0 }) is > 0 and var n
            ? (n - 1) / 5
            : -1;

    /// <summary>
    /// Lifetimes in steps: kinds below 11 last 35, kinds 11 to 130 last 10, kind 143 lasts 39, and
    /// every other kind lasts 35.
    /// </summary>
    internal static int EffectLife(int kind) => kind switch { < 11 => 35, <= 130 => 10, 143 => 39, _ => 35 };
    private void AddEffect(List<Effect> list, int kind, double x, double y, int heading = 0, double speed = default)
    {
        var effect = new Effect(kind, EffectLife(kind)) { Id = TakeCombatId(), Facing = heading, Speed = speed };
        effect.SetPosition(x, y);
        list.Insert(0, effect);
    }
    /// <summary>
    /// Offsets are rounded to whole units, and the effect starts at its followed object's position
    /// plus that offset; MoveEffects keeps it there.
    /// </summary>
    private void AddFollower(List<Effect> list, int kind, BattleObject follow, double offsetX, double offsetY)
    {
        var effect = new Effect(kind, EffectLife(kind))
        {
            Id = TakeCombatId(),
            Follow = follow,
            OffsetX = X87.ToInt(offsetX + 0.5),
            OffsetY = X87.ToInt(offsetY + 0.5)
        };
        effect.SetPosition(follow.X + effect.OffsetX, follow.Y + effect.OffsetY);
        list.Insert(0, effect);
    }
    private void ShipExplosion(Battle battle, BattleShip ship)
    {
        // Ship types 0–1 explode as kind 6, types 2–3 as kind 3, and larger types as kind 0.
        // Orbitals use the same three kinds by Count below.
        int kind = ship.Ship.Type < 2 ? 6 : ship.Ship.Type < 4 ? 3 : 0;
        AddEffect(battle.ShipEffects, kind, ship.PosX, ship.PosY, ship.Facing, ship.Speed);
    }
    private void OrbitalExplosion(Battle battle, Orbital orbital)
    {
        int kind = orbital.Count < 5 ? 6 : orbital.Count <= 6 ? 3 : 0;
        AddEffect(battle.OrbitalEffects, kind, orbital.PosX, orbital.PosY);
    }
    private static int FlashSide(Shot h)
    {
        // The shot's heading is reversed and shifted by 22.5, wrapped into [0, 360), and then
        // scaled by FlashSector. Example: facing 0 gives -157.5, which wraps to 202.5. The byte
        // cast wraps the result into 0–255.
        double angle = h.Facing - 180d + 22.5;
        while (angle < 0)
            angle += 360;
        while (angle >= 360)
            angle -= 360;
        return (byte)(int)(angle * FlashSector);
    }
    private void ShieldFlash(Battle battle, BattleShip ship, Shot h)
    {
        int side = FlashSide(h);
        int group = ship.Ship.Type < 2 ? 0 : ship.Ship.Type == 2 ? 1 : 2;
        int frame = ship.Ship.Shield?.Tech.ShieldPercent ?? 0;
        // Example: side 2, group 1 and shield percent 7 give 2 + 11 + (1 + 7 % 5 × 3) × 8 = 69.
        // Sides above 4 are drawn in the ship layer and the others in the orbital layer.
        int kind = side + 11 + (group + (frame % 5 * 3)) * 8;
        AddFollower(side > 4 ? battle.ShipEffects : battle.OrbitalEffects, kind, ship, 0, 0);
    }
    private void ShieldFlash(Battle battle, Orbital orbital, Shot h)
    {
        int side = FlashSide(h);
        int frame = orbital.Structure.ShieldTech?.ShieldPercent ?? 0;
        int kind = (byte)(side + 16) + 11 + frame % 5 * 24;
        AddFollower(side > 4 ? battle.ShipEffects : battle.OrbitalEffects, kind, orbital, 0, 0);
    }
    /// <summary>
    /// The flash is pinned at the shot's offset from the struck object, so it moves with that
    /// object.
    /// </summary>
    private void StrikeFlash(Battle battle, BattleObject struck, Shot h) =>
        AddFollower(battle.OrbitalEffects, HitFlash, struck, h.X - struck.X, h.Y - struck.Y);
    private void MoveEffects(Battle battle)
    {
        foreach (var pool in new[] { battle.OrbitalEffects, battle.ShipEffects })
        {
            // Each pool is iterated over a copy so removals do not disturb the loop. A follower
            // tracks a live target and is removed once its target is dead; an effect with no
            // target drifts along its heading only if its speed is nonzero.
            foreach (var effect in pool.ToList())
            {
                if (effect.Follow is { Dead: false } target)
                {
                    effect.SetPosition(target.X + effect.OffsetX, target.Y + effect.OffsetY);
                    continue;
                }
                if (effect.Follow is { Dead: true })
                {
                    pool.Remove(effect);
                    continue;
                }
                if (effect.Speed != 0)
                {
                    var next = Along(effect, effect.Facing, effect.Speed);
                    effect.SetPosition(next.Item1, next.Item2);
                }
            }
        }
    }
    private static void PostStepEffects(Battle battle)
    {
        foreach (var pool in new[] { battle.OrbitalEffects, battle.ShipEffects })
            foreach (var effect in pool.ToList())
            {
                effect.Age++;
                // An effect is removed on the step its Age equals its Life.
                if (effect.Age == effect.Life)
                    pool.Remove(effect);
            }
    }
    private void BuildShipFighters(Battle battle, BattleShip ship)
    {
        // One fighter is created for each operational unit of each launcher component, and each
        // one is linked to its ship and launcher.
        foreach (Component launcher in ship.Ship.Fighters)
            for (int i = 0; i < launcher.Operational; i++)
                AddFighter(battle, new Fighter(
                    ship.Owner,
                    launcher.Tech,
                    ship,
                    launcher,
                    Tables.Tech));
    }
    private void BuildBaseFighters(Battle battle, Orbital orbital)
    {
        Structure structure = orbital.Structure;
        // launches is floored, and the loop runs launches + 1 rounds, adding one fighter per
        // non-null wing tech each round. Example: Count 3 at 50 percent gives 3, so 4 rounds.
        int launches = (int)(structure.Count * 2 * structure.Percent * .01);
        for (int i = 0; i <= launches; i++)
            foreach (TechInfo? wing in structure.FighterTechs)
                if (wing != null)
                {
                    var fighter = new Fighter(orbital.Owner, wing, orbital, null, Tables.Tech);
                    fighter.SetPosition(orbital.X, orbital.Y);
                    AddFighter(battle, fighter);
                }
    }
    private void AddFighter(Battle battle, Fighter fighter)
    {
        fighter.Id = TakeCombatId();
        // Fighters are filed under their owner's index, newest first.
        battle.Fighters[fighter.Owner].Insert(0, fighter);
    }
    private void FighterThink(Battle battle, Fighter f)
    {
        // State machine: a state change followed by continue re-runs the switch in the same call,
        // so one call can go from Returning to Orphan to either retargeting or dying.
        while (true)
        {
            switch (f.State)
            {
                case Fighter.Returning:
                    BattleObject? carrier = f.Carrier;
                    if (carrier is { Dead: false })
                    {
                        // A fighter closer than 20 to a live carrier docks; farther away, it keeps
                        // flying home.
                        if (DistanceD(carrier.PosX, carrier.PosY, f.PosX, f.PosY) < 20)
                            Dock(f);
                        return;
                    }
                    f.State = Fighter.Orphan;
                    f.Carrier = null;
                    continue;
                case Fighter.Attacking:
                case Fighter.Escorting:
                    BattleObject? target = f.Link;
                    if (target != null && !target.Dead)
                        return;
                    f.Link = null;
                    // A fighter whose target is gone tries the nearest enemy; if none is in range,
                    // it clears its waypoint and heads back to its carrier.
                    if (FighterRetarget(battle, f))
                        return;
                    f.WaypointX = f.WaypointY = 0;
                    f.State = Fighter.Returning;
                    continue;
                case Fighter.Orphan:
                    BattleObject? link = f.Link;
                    if ((link != null && !link.Dead) || FighterRetarget(battle, f))
                        return;
                    // An orphan with no live link and no reachable enemy explodes as a kind 6
                    // effect and is removed.
                    AddEffect(battle.ShipEffects, 6, f.PosX, f.PosY);
                    FighterDies(battle, f);
                    return;
                default:
                    return;
            }
        }
    }
    private static void Dock(Fighter f)
    {
        f.Docked = true;
        f.HitPoints = f.MaxHitPoints;
        f.Link = null;
        f.State = Fighter.DockedState;
        f.WaypointX = f.WaypointY = 0;
    }
    /// <summary>
    /// Picks the closest ship, orbital or fighter belonging to any of the 16 player indices at war
    /// with the fighter's owner, within FighterTargetRange of 400. Ties keep the first object
    /// found. The +10 added to both positions cancels out in the distance.
    /// </summary>
    private bool FighterRetarget(Battle battle, Fighter f)
    {
        BattleObject? best = null;
        double bestD = 0;
        const double FighterTargetRange = 20 * 20;
        void Consider(BattleObject o)
        {
            if (o is not (BattleShip or Orbital or Fighter))
                return;
            double d = DistanceD(f.PosX + 10, f.PosY + 10, o.PosX + 10, o.PosY + 10);
            if (d >= FighterTargetRange)
                return;
            if (best == null || d < bestD)
            {
                best = o;
                bestD = d;
            }
        }
        for (int p = 0; p < 16; p++)
        {
            if (!AtWar(f.Owner, p))
                continue;
            battle.Ships[p].ForEach(Consider);
            battle.Orbitals[p].ForEach(Consider);
            battle.Fighters[p].ForEach(Consider);
        }
        f.Link = null;
        if (best == null)
            return false;
        // FighterAttack sets a live link before it calls FighterThink, so that nested call returns
        // at once instead of retargeting again.
        FighterAttack(battle, f, best);
        return true;
    }
    private void FighterAttack(Battle battle, Fighter f, BattleObject target)
    {
        f.WaypointX = f.WaypointY = 0;
        f.Link = target;
        f.Straight = 0;
        // A docked fighter launches from its live carrier's position. A ship carrier also sets
        // Straight to 50, which FighterTurn counts down before the fighter steers freely.
        if (f.Carrier is { Dead: false } carrier && f.Docked)
        {
            f.SetPosition(carrier.X, carrier.Y);
            if (carrier is BattleShip) f.Straight = 50;
        }
        f.State = Fighter.Attacking; f.Docked = false;
        FighterThink(battle, f);
        FighterTurn(f);
    }
    private void FighterEscort(Battle battle, Fighter f, BattleObject friend)
    {
        f.WaypointX = f.WaypointY = 0;
        f.Link = friend;
        if (f.Docked && f.Carrier is { Dead: false } carrier)
            f.SetPosition(carrier.X, carrier.Y);
        f.State = Fighter.Escorting; f.Docked = false; f.Straight = 0;
        FighterThink(battle, f);
        FighterTurn(f);
    }
    private void FighterWaypoint(Fighter f)
    {
        BattleObject? link = f.Link;
        if (link == null)
            return;

        bool empty = f.WaypointX == 0 && f.WaypointY == 0;
        bool reached = f.WaypointX == f.X && f.WaypointY == f.Y;
        // A waypoint is renewed when none is set, when it has been reached, or when the fighter is
        // in one of the states from Attacking to Orphan and the waypoint lies more than
        // FighterReach from the link.
        bool escortTooFar = f.State is >= Fighter.Attacking and <= Fighter.Orphan &&
            Distance(f.WaypointX, f.WaypointY, link.X, link.Y) > FighterReach;
        if (!empty && !reached && !escortTooFar)
            return;

        // Waypoints step around _fighterCircle, centred on the link.
        var point = _fighterCircle[f.WaypointIndex];
        f.WaypointX = link.X + point.Item1;
        f.WaypointY = link.Y + point.Item2;
        f.WaypointIndex += f.WaypointStep;
        bool outside = f.X < 20 || f.X > 3580 || f.Y < 20 || f.Y > 3580;
        // The random chance must not short-circuit; the draw happens even
        // when the fighter is outside the field.
        if (Random.Next(5) == 0 | outside)
        {
            // A reversal jumps the index forward by 8 and flips the direction. The index then
            // wraps by 15 in either direction; for example, 15 + 8 = 23 becomes 8.
            f.WaypointIndex += 8;
            f.WaypointStep = -f.WaypointStep;
        }
        if (f.WaypointIndex > 15) f.WaypointIndex -= 15;
        if (f.WaypointIndex < 0) f.WaypointIndex += 15;
    }
    private (double X, double Y)? FighterGoal(Fighter f)
    {
        // A returning fighter heads for its carrier, or has no goal if it has no carrier. An
        // orphan without a live link has no goal either.
        if (f.State == Fighter.Returning)
            return f.Carrier is { } carrier ? (carrier.X, carrier.Y) : default((double, double)?);
        if (f.State == Fighter.Orphan && f.Link is not { Dead: false })
            return default((double, double)?);
        FighterWaypoint(f);
        return (f.WaypointX, f.WaypointY);
    }
    private void FighterTurn(Fighter f)
    {
        if (FighterGoal(f) is not var (gx, gy)) return;
        // Straight only runs while the carrier is a live ship. While Straight is above
        // OnCarrierHeading the facing is left as it is, at or below it the fighter copies the
        // carrier's heading, and at 0 it aims straight at the goal.
        if (f.Carrier is not BattleShip { Dead: false }) f.Straight = 0;
        if (f.Straight == 0)
            f.Facing = X87.ToInt(DirectionD(f.PosX, f.PosY, gx, gy));
        else if (f.Straight <= OnCarrierHeading)
        {
            f.Facing = f.Carrier!.Facing;
            f.Straight--;
        }
        else
            f.Straight--;
        f.WantedHeading = f.Facing;
    }
    private void MoveFighter(Battle battle, Fighter f)
    {
        FighterThink(battle, f);
        if (f.Docked || f.State == Fighter.DockedState) return;
        FighterTurn(f);
        f.Speed = f.TopSpeed;
        if (FighterGoal(f) is not var (gx, gy)) return;
        // If the goal is within one step, the fighter snaps onto it. When no waypoint is set (the
        // goal was the carrier), its speed drops to 0.
        if (DistanceD(gx, gy, f.PosX, f.PosY) < f.Speed)
        {
            f.SetPosition(gx, gy);
            if (f.WaypointX == 0 && f.WaypointY == 0) f.Speed = 0;
            return;
        }
        var p = Along(f, f.Facing, f.Speed);
        f.SetPosition(p.Item1, p.Item2);
    }
    private void FireFighter(Battle battle, Fighter f)
    {
        FighterThink(battle, f);
        BattleObject? target = null;
        if (f.State == Fighter.Attacking) target = f.Link;
        else if (f.State == Fighter.Escorting && f.Link is { } escorted)
        {
            double best = 0;
            for (int p = 0; p < 16; p++)
            {
                if (!AtWar(f.Owner, p))
                    continue;
                foreach (BattleObject s in battle.Ships[p].Concat<BattleObject>(battle.Fighters[p]))
                {
                    double d = DistanceD(escorted.PosX, escorted.PosY, s.PosX, s.PosY);
                    if (target == null || d < best) { target = s; best = d; }
                }
            }
        }
        if (target == null) return;
        // Each weapon fires when its reload is below 1 and the target is within FighterReach, then
        // reloads from its tech, or 9999 if the slot is empty. Otherwise the reload drops by 2 per
        // call, and only while a weapon is fitted.
        if (f.Reload1 < 1)
        {
            if (DistanceD(f.PosX, f.PosY, target.PosX, target.PosY) < FighterReach)
            {
                FighterVolley(battle, f, f.Weapon1, target);
                f.Reload1 = f.Weapon1?.Reload ?? 9999;
            }
        }
        else if (f.Weapon1 != null) f.Reload1 -= 2;
        if (f.Reload2 < 1)
        {
            if (DistanceD(f.PosX, f.PosY, target.PosX, target.PosY) < FighterReach)
            {
                FighterVolley(battle, f, f.Weapon2, target);
                f.Reload2 = f.Weapon2?.Reload ?? 9999;
            }
        }
        else if (f.Weapon2 != null) f.Reload2 -= 2;
    }
}
