using System;
using System.Collections.Generic;
using System.Linq;
using PellaDex.Sim.Combat;
using PellaDex.Sim.Numerics;
using PellaDex.Sim.Players;
using PellaDex.Sim.Setup;

namespace PellaDex.Sim;

/// <summary>
/// Tactical combat: fighters, mines and the movement orders for selected ships.
///
/// All random draws go through <see cref="Random"/>.
/// </summary>
public sealed partial class Game
{
    /// <summary>A fighter fires one shot per craft, each from its own offset.</summary>
    private void FighterVolley(Battle battle, Fighter f, TechInfo weapon, BattleObject target)
    {
        // Craft must not exceed the number of entries in _craftOffsets.
        for (int a = 0; a < f.Craft; a++)
        {
            (int a0, int a1) = _craftOffsets[a];
            Launch(battle, NewShot(f.Owner, weapon, pointDefense: false, f.X + a0, f.Y + a1, target,
                1, (short)f.Tech.FighterAccuracy, 50));
        }
    }

    /// <summary>A shot near the fighter rolls once per round against its defence.</summary>
    private int FighterHitTest(Fighter f, Shot shot)
    {
        // A shot 20 or more away misses without drawing a number.
        if (DistanceD(f.PosX, f.PosY, shot.X, shot.Y) >= 20)
        {
            return 0;
        }

        int chance = shot.Tracking
            ? shot.Tech.WeaponFlag - f.Tech.FighterMissileDefense + 100
            : shot.Accuracy + shot.Tech.WeaponAccuracy - f.Tech.FighterDefense + 50;
        bool any = false;
        for (int r = 0; r < shot.Rounds; r++)
        {
            // There is no early exit, so every shot draws exactly Rounds numbers whether it hits
            // or not; breaking on the first hit would shift every later draw from Random.
            // Next(100) gives 0 to 99, so a chance of 100 or more always hits and 0 or less never
            // does. With chance 50 and two rounds, the odds of a hit are 75%.
            any |= Random.Next(100) < chance;
        }

        // More rounds only raise the odds of a single hit. The result is never more than 1.
        return any ? 1 : 0;
    }

    private void ResolveFighterHits(Battle battle, Fighter f)
    {
        if (f.Dead)
        {
            return;
        }

        foreach (Shot shot in f.Incoming)
        {
            // the first live shot may destroy the fighter, a second struck the same step has
            // nothing left to land on
            if (!f.Dead)
            {
                int volley = shot.RoundDamage() * shot.Rounds;
                if (volley > 0)
                {
                    battle.LastHit = battle.Steps;
                    // The bay is charged at most what the craft had left. Overflow damage is
                    // dropped: with 3 hit points and a volley of 10, the bay takes 3, one craft is
                    // lost and the next starts at full.
                    DamageBay(f, Math.Min(volley, f.HitPoints));
                    f.HitPoints -= volley;
                    if (f.HitPoints < 1)
                    {
                        battle.Commanders[shot.Owner]?.Kills += f.MaxHitPoints / HitFlash;
                        AddEffect(battle.ShipEffects, 6, f.PosX, f.PosY, 0, 0);
                        f.Craft--;
                        f.HitPoints = f.MaxHitPoints;
                    }

                    if (f.Craft == 0)
                    {
                        FighterDies(battle, f);
                    }
                }

                shot.Speed = 0;
            }

            ShotDies(battle, shot, explode: false);
        }

        // The list is emptied only after the loop, since a foreach must not change the list it
        // walks.
        f.Incoming.Clear();
    }

    /// <summary>
    /// A fighter based on a living ship charges its loss to that ship's launch bay, up to
    /// the bay's remaining strength.
    /// </summary>
    private static void DamageBay(Fighter f, int amount)
    {
        if (f.Carrier is not BattleShip { Dead: false } || f.Bay is not { } bay)
        {
            return;
        }

        // This is the bay's remaining strength. With 2 bays of 10 hit points and 15 damage, broken
        // is 5, so an 8 point loss raises damage to 20. Max keeps damage from going negative when
        // broken is negative.
        int broken = bay.Count * bay.Tech.HitPoints - bay.Damage;
        if (broken != 0)
        {
            bay.Damage = Math.Max(0, bay.Damage + Math.Min(amount, broken));
        }
    }

    /// <summary>
    /// Marks the fighter dead and drops it from its owner's list.
    /// </summary>
    private static void FighterDies(Battle battle, Fighter f)
    {
        // The guard keeps a second call from marking or removing the fighter again.
        if (f.Dead)
        {
            return;
        }

        f.Dead = true;
        battle.Fighters[f.Owner].Remove(f);
    }

    private void PostStepFighter(Battle battle, Fighter f)
    {
        if (f.Carrier is { } c)
        {
            if (c.Dead)
            {
                f.Carrier = null; // the fighter outlives its base
            }
            else if (c is BattleShip { State: BattleShip.Leaving } && !f.Docked)
            {
                f.State = Fighter.Returning; // the fighter returns
            }
        }

        FighterThink(battle, f);
    }

    /// <summary>A spare fighter of <paramref name="owner"/> from the same carrier.</summary>
    private static Fighter? SpareFighter(
        Battle battle, BattleObject carrier, int owner, int job, BattleObject? target)
    {
        Fighter? best = null;
        int bestScore = 0;
        foreach (Fighter g in battle.Fighters[owner])
        {
            // A fighter already doing exactly this job for this target is not taken again.
            if (g.Carrier != carrier || (g.State == job && g.Link == target))
            {
                continue;
            }

            // This is the percentage of hit points left. Because the comparison is strictly
            // greater than a start of 0, a fighter scoring 0 is never picked.
            int score = g.HitPoints * 100 / g.MaxHitPoints;
            if (score > bestScore)
            {
                (best, bestScore) = (g, g.State == job ? score - 20 : score);
                if (bestScore == 100)
                {
                    break;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// A carrier's craft at rest: a fresh list, the hangar order preserved.
    /// </summary>
    private static List<Fighter> DockedFighters(Battle battle, BattleObject carrier, int owner)
        => battle.Fighters[owner].Where(f => f.Carrier == carrier && f.Docked).ToList();

    /// <summary>
    /// A ship launches up to two fighters at <paramref name="target"/>, one to either side.
    /// </summary>
    private void LaunchFromShip(Battle battle, BattleShip ship, BattleObject target)
    {
        List<Fighter> docked = DockedFighters(battle, ship, ship.Owner);
        // only the first heading falls back to a spare fighter if none is at rest
        Fighter? first = docked.ElementAtOrDefault(0) ?? SpareFighter(battle, ship, ship.Owner, 2, target);
        var second = docked.ElementAtOrDefault(1);

        if (first != null)
        {
            FighterAttack(battle, first, target);
            first.Facing = WrapDegrees(ship.Facing + 45);
        }
        if (second != null)
        {
            FighterAttack(battle, second, target);
            second.Facing = WrapDegrees(ship.Facing - 45);
        }
    }

    /// <summary>
    /// The first docked fighter of <paramref name="owner"/> on <paramref name="carrier"/>,
    /// or a spare one, guards <paramref name="friend"/>.
    /// </summary>
    private void GuardWithFighter(Battle battle, BattleObject carrier, int owner, BattleObject friend)
    {
        Fighter? fighter = DockedFighters(battle, carrier, owner).FirstOrDefault()
            ?? SpareFighter(battle, carrier, owner, 3, friend);
        if (fighter != null)
        {
            FighterEscort(battle, fighter, friend);
        }
    }

    /// <summary>
    /// An orbital launches its first docked fighter, or a spare one, at
    /// <paramref name="target"/>.
    /// </summary>
    private void LaunchFromOrbital(Battle battle, Orbital orbital, BattleObject target)
    {
        Fighter? fighter = DockedFighters(battle, orbital, orbital.Owner).FirstOrDefault()
            ?? SpareFighter(battle, orbital, orbital.Owner, 2, target);
        if (fighter != null)
        {
            FighterAttack(battle, fighter, target);
        }
    }

    /// <summary>
    /// The owner's first craft of <paramref name="carrier"/> not at home is ordered back.
    /// </summary>
    private static void RecallFighter(Battle battle, BattleObject carrier, int owner, bool skipReturning)
    {
        Fighter? fighter = battle.Fighters[owner]
            .FirstOrDefault(f => f.Carrier == carrier && !f.Docked &&
                (!skipReturning || f.State != Fighter.Returning));
        if (fighter != null)
        {
            fighter.State = Fighter.Returning;
        }
    }

    /// <summary>
    /// <paramref name="carrier"/> is gone: its docked craft are removed, those in flight
    /// lose their base.
    /// </summary>
    private static void CarrierGone(Battle battle, BattleObject carrier)
    {
        for (int o = 0; o < Battle.Players; o++)
        {
            // Docked craft are removed first, so the loop below only unlinks craft in flight.
            battle.Fighters[o].RemoveAll(f => f.Carrier == carrier && f.Docked);
            foreach (Fighter f in battle.Fighters[o])
            {
                if (f.Carrier == carrier)
                {
                    f.Carrier = null;
                }
            }
        }
    }

    private static int ByX((int x, int y) a, (int x, int y) b)
        => a.x == b.x ? (a.y == b.y ? 0 : a.y < b.y ? -1 : 1) : a.x < b.x ? -1 : 1;

    private static int ByY((int x, int y) a, (int x, int y) b)
        => a.y == b.y ? (a.x == b.x ? 0 : a.x < b.x ? -1 : 1) : a.y < b.y ? -1 : 1;

    private static int ShipsByX(BattleShip a, BattleShip b) => ByX((a.X, a.Y), (b.X, b.Y));

    private static int ShipsByY(BattleShip a, BattleShip b) => ByY((a.X, a.Y), (b.X, b.Y));

    /// <summary>
    /// The center of the box around the selected ships.
    /// </summary>
    private static (int X, int Y) SelectionCenter(List<BattleShip> ships)
    {
        if (ships.Count == 0)
        {
            return (0, 0);
        }

        // Each ship adds half its radius on each side. Ships at x 100 with radius 20 and x 300
        // with radius 40 span 90 to 320, giving a center x of 205.
        int low = ships.Min(s => s.X - (s.Radius >> 1));
        int bottom = ships.Min(s => s.Y - (s.Radius >> 1));
        int high = ships.Max(s => s.X + (s.Radius >> 1));
        int top = ships.Max(s => s.Y + (s.Radius >> 1));
        return ((high - low) / 2 + low, (top - bottom) / 2 + bottom);
    }

    /// <summary>
    /// The point lies to the left or right of the selection center.
    /// </summary>
    private static bool Lateral(List<BattleShip> ships, (int X, int Y) point)
    {
        (int cx, int cy) = SelectionCenter(ships);
        int heading = Direction(cx, cy, point.X, point.Y).ToInt();
        // A heading of 90 or 270 is lateral. A heading of 45, 180 or 0 is not.
        return (heading > 45 && heading <= 135) || (heading > 225 && heading <= 315);
    }

    /// <summary>
    /// Sorts the slots and the ships by the same coordinate and sends each ship to the slot
    /// of the same index.
    /// </summary>
    private static void Assign(
        BattleShip[] ships, (int X, int Y)[] slots, bool lateral)
    {
        // Ships and slots are sorted by the same key, with ties broken by the other coordinate.
        // The i-th ship along that axis goes to the i-th slot, so lines do not cross on the way.
        // Ships must not outnumber slots.
        Comparison<(int X, int Y)> order = lateral
            ? (a, b) => ByX(a, b)
            : (a, b) => ByY(a, b);
        MsvcSort.Sort(slots.AsSpan(), order);
        MsvcSort.Sort(ships.AsSpan(), lateral
            ? new Comparison<BattleShip>(ShipsByX)
            : ShipsByY);
        for (int i = 0; i < ships.Length; i++)
        {
            SendTo(ships[i], slots[i]);
        }
    }

    /// <summary>
    /// Moves the selection to the point in ranks of five, nearest ship first.
    /// </summary>
    private void GroupMove(List<BattleShip> selection, (int X, int Y) point)
    {
        int count = selection.Count;
        var ships = selection.ToArray();
        MsvcSort.Sort(ships.AsSpan(), (a, b) =>
            {
                double da = Distance(point.X, point.Y, a.X, a.Y);
                double db = Distance(point.X, point.Y, b.X, b.Y);
                return da < db ? -1 : da > db ? 1 : 0;
            });

        (int cx, int cy) = SelectionCenter(selection);
        int h = Direction(cx, cy, point.X, point.Y).ToInt();
        // This is the same test as Lateral, kept inline because h also indexes the tables.
        bool lateral = (h > 45 && h <= 135) || (h > 225 && h <= 315);

        // ranks a hundred apart along the heading, files alternating to either side
        var slots = new (int X, int Y)[count];
        int side = 1;
        for (int n = 0; n < count; n++)
        {
            // The file offset by shot n is 0, -100, 100, -200, 200, then 0 again for the next
            // rank. Side keeps alternating across ranks, so the second rank's files come out
            // mirrored: n = 6 gives 100 and n = 7 gives -100.
            double sideways = (n % 5 + 1) / 2 * side * FormationSpacing;
            int depth = (n / 5 * -FormationSpacing * Tables.Cos[h] - Tables.Sin[h] * sideways - -0.5).ToInt();
            int across = (n / 5 * -FormationSpacing * Tables.Sin[h] + Tables.Cos[h] * sideways - -0.5).ToInt();
            // Slots are clamped to 100 to 3500 on both axes.
            slots[n] = (Math.Min(Math.Max(point.X + depth, 100), 3500),
                Math.Min(Math.Max(point.Y + across, 100), 3500));
            side = -side;
        }

        // ships and slots are paired one rank of five at a time
        for (int g = 0; g < count; g += 5)
        {
            int size = Math.Min(5, count - g);
            // Assign sorts copies, so ships stays in distance order. The five ships nearest the
            // point take the first rank's slots, the next five the second rank's, and so on.
            Assign(ships.AsSpan(g, size).ToArray(), slots.AsSpan(g, size).ToArray(), lateral);
        }
    }

    /// <summary>
    /// Half the length of a line of <paramref name="n"/> ships; the count wraps at a byte.
    /// </summary>
    private static int HalfLine(int n) => (byte)(n + 1) * FormationSpacing / 2;

    /// <summary>
    /// One row, ships a hundred apart, alternating to either side of the point.
    /// </summary>
    private static void LineAcross(List<BattleShip> selection, (int X, int Y) point)
    {
        int half = HalfLine(selection.Count);
        // With 4 ships x stays within 300 to 3400. Once half passes 1800 the bounds cross and the
        // outer Min wins, giving 3650 - half.
        int x = Math.Min(Math.Max(point.X, half + 50), 3650 - half);
        int y = Math.Min(Math.Max(point.Y, 50), 3550);
        var slots = new (int X, int Y)[selection.Count];
        int side = 1;
        for (int i = 0; i < slots.Length; i++)
        {
            // The offsets run 0, -100, 100, -200, 200, so the widest reaches n / 2 * 100, which
            // stays inside half.
            slots[i] = (x + (i + 1) / 2 * side * FormationSpacing, y);
            side = -side;
        }

        Assign(selection.ToArray(), slots, lateral: true);
    }

    /// <summary>
    /// One column, ships a hundred apart, alternating above and below the point.
    /// </summary>
    private static void LineDown(List<BattleShip> selection, (int X, int Y) point)
    {
        int half = HalfLine(selection.Count);
        int x = Math.Min(Math.Max(point.X, 50), 3550);
        int y = Math.Min(Math.Max(point.Y, half + 50), 3600 - half);
        var slots = new (int X, int Y)[selection.Count];
        int side = 1;
        for (int i = 0; i < slots.Length; i++)
        {
            slots[i] = (x, y + (i + 1) / 2 * side * FormationSpacing);
            side = -side;
        }

        Assign(selection.ToArray(), slots, lateral: false);
    }

    /// <summary>
    /// A diagonal line through the point, falling to the left or to the right.
    /// </summary>
    private static void Diagonal(List<BattleShip> selection, (int X, int Y) point, bool left)
    {
        int count = selection.Count;
        int half = HalfLine(count);
        int x = Math.Min(Math.Max(point.X, 50), 3550);
        int y = Math.Min(Math.Max(point.Y, half + 50), 3600 - half);
        var slots = new (int X, int Y)[count];
        int side = 1;
        for (int i = 1; i <= count; i++)
        {
            // Since i starts at 1, the first ship sits on the point itself (step 0). After that
            // the steps go 1, 1, 2, 2 on alternating sides.
            int step = i / 2;
            if (left)
            {
                // Both coordinates move by the same amount, so the line runs along x = y.
                int d = (step * side * FormationSpacing * DiagonalStep - -0.5).ToInt();
                slots[i - 1] = (x + d, y + d);
            }
            else
            {
                // Here ahead is the negative of across, so the line runs along x = -y.
                int ahead = (-step * side * FormationSpacing * DiagonalStep - -0.5).ToInt();
                int across = (step * side * FormationSpacing * DiagonalStep - -0.5).ToInt();
                slots[i - 1] = (x + across, y + ahead);
            }

            side = -side;
        }

        Assign(selection.ToArray(), slots, lateral: Lateral(selection, point));
    }

    private void LayMines(Battle battle, Structure field, int owner)
    {
        // This is truncated. At 50 percent with 2 units, 50 * 150 * 0.01 gives 75 mines. Each unit
        // holds 75 mines, and that matches the HitPoints / 75 share lost in MineExplodes.
        int count = (int)(field.Percent * (field.Count * 75) * 0.01);
        int level = Tables.IndexInKind(field.Tech) + 1;
        for (int m = 0; m < count; m++)
        {
            var mine = new Mine(owner, field, level) { Id = TakeCombatId() };
            // a free point inside the ring
            int x = 3600, y = 3600;
            while (true)
            {
                int r = DistanceD(3600, 3600, x, y).ToInt();
                if (r > 700 && r <= 2000)
                {
                    break;
                }

                x = Random.Next(3600);
                y = Random.Next(3600);
                if (battle.Taken(x, y, HitFlash) != 0)
                {
                    (x, y) = (3600, 3600);
                }
            }

            mine.SetPosition(x, y);
            mine.HomeX = x;
            mine.HomeY = y;
            // Newest mines go first, so Mines[owner][0] is the last one laid.
            battle.Mines[owner].Insert(0, mine);
        }

        field.ResetForBattle();
        field.MinesDeployed = count;
    }

    /// <summary>
    /// Whether <paramref name="viewer"/> sees the mines of <paramref name="owner"/>: always,
    /// unless at war and no ship of the viewer's sweeps at the mines' level.
    /// </summary>
    public bool MinesVisible(Battle battle, int owner, int viewer)
    {
        if (battle.Mines[owner].Count == 0 || owner == viewer || !AtWar(viewer, owner) ||
            battle.Ships[viewer].Count == 0)
        {
            return true;
        }

        // The level is read from the first mine only.
        int level = battle.Mines[owner][0].Level;
        return battle.Ships[viewer].Any(s => MinesweeperLevel(s.Ship) >= level);
    }

    /// <summary>
    /// The level of the design's minesweeper, 0 without one.
    /// </summary>
    [ModApi]
    public int MinesweeperLevel(Design design)
    {
        Component? sweeper = design.Specials.FirstOrDefault(c => c.Tech.Kind == 3);
        return sweeper != null ? Tables.IndexInKind(sweeper.Tech) + 1 : 0;
    }

    private void MineStop(Battle battle, BattleShip ship)
    {
        // Only computer commanders with Counter of 7 or more halt, and only ships that are moving.
        if (battle.Commanders[ship.Owner] is not { Computer: true, Counter: >= 7 } || ship.State == BattleShip.Idle)
        {
            return;
        }

        for (int p = 0; p < Battle.Players; p++)
        {
            if (p == ship.Owner || !AtWar(ship.Owner, p) || !MinesVisible(battle, p, ship.Owner))
            {
                continue;
            }

            if (battle.Mines[p].Any(m =>
                    !m.Dead && (DistanceD(ship.PosX, ship.PosY, m.PosX, m.PosY) - -0.5).ToInt() < 240))
            {
                ship.State = BattleShip.Idle;
            }
        }
    }

    /// <summary>
    /// A mine drops a lost target and picks an enemy ship in sensor range, preferring a
    /// nearer one.
    /// </summary>
    private void ScanMine(Battle battle, Mine mine)
    {
        if (mine.Dead)
        {
            return;
        }

        // A target exactly at SensorRange is kept, but it cannot be newly acquired because the
        // test below is strict.
        if (mine.Target is { } cached &&
            (cached.Dead || DistanceD(mine.PosX, mine.PosY, cached.PosX, cached.PosY) > mine.SensorRange))
        {
            mine.Target = null;
        }

        for (int p = 0; p < Battle.Players; p++)
        {
            if (!AtWar(mine.Owner, p))
            {
                continue;
            }

            foreach (BattleShip s in battle.Ships[p])
            {
                if (s.Dead || DistanceD(mine.PosX, mine.PosY, s.PosX, s.PosY) >= mine.SensorRange)
                {
                    continue;
                }

                if (mine.Target == null)
                {
                    mine.Target = s;
                    continue;
                }

                // A nearer ship replaces the target and ends the scan of this player's ships only.
                // Later players are still checked, so the result need not be the nearest ship
                // overall.
                if (MineScore(mine, s) > MineScore(mine, mine.Target))
                {
                    mine.Target = s;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// A nearer object scores higher. The distance is rounded by adding a half before ToInt.
    /// </summary>
    private static int MineScore(Mine mine, BattleObject o)
        => 10000 - (DistanceD(mine.PosX, mine.PosY, o.PosX, o.PosY) - -0.5).ToInt();

    private void MoveMine(Battle battle, Mine mine)
    {
        if (mine.Target is { Dead: true })
        {
            mine.Target = null;
            ScanMine(battle, mine);
        }

        (int tx, int ty) = mine.Target is { } target ? (target.X, target.Y) : (mine.HomeX, mine.HomeY);
        if (mine.X == tx && mine.Y == ty)
        {
            return;
        }

        mine.Speed = 1.25;
        mine.Facing = DirectionD(mine.PosX, mine.PosY, tx, ty).ToInt();

        // Within one step's travel of 1.25 the mine snaps onto the goal and stops, instead of
        // overshooting.
        if (DistanceD(mine.PosX, mine.PosY, tx, ty) < mine.Speed)
        {
            mine.SetPosition(tx, ty);
            mine.Speed = 0;
            return;
        }

        (double x, double y) = Along(mine, mine.Facing, mine.Speed);
        mine.SetPosition(x, y);
    }

    private int MineHitTest(Battle battle, Mine mine, Shot shot)
    {
        if (DistanceD(mine.PosX, mine.PosY, shot.X, shot.Y) >= 20)
        {
            return 0;
        }

        StrikeFlash(battle, mine, shot);
        return 1;
    }

    private void ResolveMineHits(Battle battle, Mine mine, ref StepEvents events)
    {
        if (mine.Dead)
        {
            return;
        }

        foreach (Shot shot in mine.Incoming)
        {
            if (!mine.Dead)
            {
                // A hit needs no roll. Any shot within 20 lands its full damage.
                mine.HitPoints -= shot.RoundDamage() * shot.Rounds;
                if (mine.HitPoints < 1)
                {
                    MineExplodes(battle, mine, ref events);
                    // The mine explodes before the kill is credited. A missing commander gets no
                    // credit.
                    battle.Commanders[shot.Owner]?.Kills += 3;
                }

                battle.LastHit = battle.Steps;
                shot.Speed = 0;
            }

            ShotDies(battle, shot, explode: false);
        }

        mine.Incoming.Clear();
    }

    private void MineExplodes(Battle battle, Mine mine, ref StepEvents events)
    {
        mine.Target = null;
        mine.Dead = true;
        AddEffect(battle.ShipEffects, 3, mine.X, mine.Y, 0, 0);

        // the field, while it still stands, takes one mine's share of its hit points
        Structure field = mine.Field;
        Colony origin = field.Colony;
        if (origin.Structures.Contains(field) &&
            HitStructure(field, field.Tech.HitPoints / 75, ref events))
        {
            field.MinesDeployed--;
        }

        battle.Mines[mine.Owner].Remove(mine);

        // a resting mine takes over the lost mine's home
        if (mine.Level > 1 && battle.Mines[mine.Owner] is { Count: > 0 } list &&
            list.FirstOrDefault(m => m.Speed == 0) is { } survivor)
        {
            survivor.HomeX = mine.HomeX;
            survivor.HomeY = mine.HomeY;
        }

        // a field without mines left is removed
        if (field.MinesDeployed < 1 && origin.Structures.Contains(field))
        {
            // This repeats while the field is still listed.
            while (origin.Structures.Contains(field))
            {
                RemoveStructureUnit(field);
            }
        }
    }

    /// <summary>
    /// Detonates every enemy mine the ship touches until none is left or the ship dies.
    /// </summary>
    private void MineContact(Battle battle, BattleShip ship, ref StepEvents events)
    {
        while (!ship.Dead)
        {
            Mine? mine = null;
            for (int p = 0; p < Battle.Players && mine == null; p++)
            {
                if (!AtWar(ship.Owner, p))
                {
                    continue;
                }

                mine = battle.Mines[p].FirstOrDefault(m =>
                    DistanceD(ship.PosX, ship.PosY, m.PosX, m.PosY) <= ship.Radius * 0.5);
            }

            if (mine == null)
            {
                return;
            }

            // Each pass removes the detonated mine from its list, so the loop ends once no mine
            // touches the ship or the ship has died. The search relies on dead mines no longer
            // being listed.
            ship.Tracked.Remove(mine);
            MineExplodes(battle, mine, ref events);
            ship.Ship.Structure -= mine.Damage;
            if (ship.Ship.Structure <= 0)
            {
                TacticalShipDies(battle, ship);
            }
        }
    }

    private static void PostStepMine(Mine mine)
    {
        if (mine.Target is { Dead: true })
        {
            mine.Target = null;
        }
    }

    /// <summary>
    /// Marks every mine of the battle dead and empties the lists.
    /// </summary>
    private static void PurgeMines(Battle battle)
    {
        foreach (var list in battle.Mines)
        {
            foreach (Mine m in list)
            {
                // Mines are marked dead before the lists are cleared, so any object still holding
                // one sees it dead.
                m.Dead = true;
            }

            list.Clear();
        }
    }

    /// <summary>
    /// The heading in degrees from a to b.
    /// </summary>
    private static double DirectionD(double ax, double ay, double bx, double by)
        => X87.DirectionDegrees(bx - ax, by - ay);

    /// <summary>In doubles, operand order as written.</summary>
    private static double DistanceD(double ax, double ay, double bx, double by)
    {
        // Reordering this sum could change the last bits of the result and flip tests such as "<
        // 20".
        double dx = bx - ax;
        return Math.Sqrt((by - ay) * (by - ay) + dx * dx);
    }

    private static double DistanceD(BattleObject a, (double X, double Y) b)
        => DistanceD(a.PosX, a.PosY, b.X, b.Y);

    private static int WrapDegrees(int h)
    {
        while (h > 359) h -= 360;
        while (h < 0) h += 360;
        return h;
    }

    /// <summary>
    /// The point <paramref name="distance"/> ahead of <paramref name="o"/> along
    /// <paramref name="heading"/>.
    /// </summary>
    private (double X, double Y) Along(BattleObject o, int heading, double distance)
        => (Tables.Cos[heading] * distance + o.PosX, Tables.Sin[heading] * distance + o.PosY);

    /// <summary>
    /// This rounds up: a radius of 5 gives 3.
    /// </summary>
    private static int Half(BattleShip ship) => (ship.Radius + 1) / 2;

    private static void MarkShip(Battle battle, BattleShip ship)
        => battle.MarkFootprint(ship.X, ship.Y, Half(ship), ship.Id);
}
