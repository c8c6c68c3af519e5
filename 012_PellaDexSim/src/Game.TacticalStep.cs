/*
 * Runs one sub-step of a tactical battle and the commander logic and ship gunnery that this
 * sub-step drives. TacticalStep works in a fixed order: a commander thinks, ships scan for
 * targets, shots and missiles move before ships, mines, fighters and effects, then units fire,
 * hits resolve, and the post-step cleanup runs. SubStep counts from 0 to 19 and then wraps.
 * Scanning waits for multiples of HitFlash and firing for multiples of 5, so firing happens on
 * four of every twenty sub-steps. Commanders prime their starting totals, and each Think call
 * tallies current strength to decide on retreats and attack orders. Firing picks one target per
 * weapon mode, and every shot it builds goes into the owner's Shots list, or into Missiles if it
 * tracks its target.
 */
using PellaDex.Sim.Combat;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Numerics;
using PellaDex.Sim.Players;

namespace PellaDex.Sim;

public sealed partial class Game
{
    internal void TacticalStep(Battle battle, ref StepEvents events)
    {
        // At most one commander thinks per sub-step, and which one depends on SubStep.
        ThinkStep(battle);
        int sub = battle.SubStep;
        // Scanning is throttled: ships, orbitals and mines look for new contacts only when SubStep
        // is a multiple of HitFlash.
        if (sub % HitFlash == 0)
        {
            for (int side = 0; side < Battle.Players; side++)
            {
                // Every pass iterates a copy so that callees may add to or remove from the
                // side lists.
                foreach (BattleShip ship in battle.Ships[side].ToList()) Scan(battle, ship);
                foreach (Orbital orbital in battle.Orbitals[side].ToList()) ScanOrbital(battle, orbital);
                foreach (Mine mine in battle.Mines[side].ToList()) ScanMine(battle, mine);
            }
        }

        // Unguided shots move before missiles, and each side's list is walked in turn.
        foreach (List<Shot>[] families in new[] { battle.Shots, battle.Missiles })
        {
            for (int side = 0; side < Battle.Players; side++)
                foreach (Shot shot in families[side].ToList())
                {
                    // An earlier MoveShot in this pass may already have killed this shot or taken
                    // it off the list, and the copied list would still hold it.
                    if (shot.Dead || !families[side].Contains(shot)) continue;
                    MoveShot(battle, shot, families[side], ref events);
                }
        }
        for (int side = 0; side < Battle.Players; side++)
            foreach (BattleShip ship in battle.Ships[side].ToList()) if (!ship.Dead) MoveShip(battle, ship);
        for (int side = 0; side < Battle.Players; side++)
            foreach (Mine mine in battle.Mines[side].ToList()) if (!mine.Dead) MoveMine(battle, mine);
        for (int side = 0; side < Battle.Players; side++)
            foreach (Fighter fighter in battle.Fighters[side].ToList())
                if (!fighter.Dead && battle.Fighters[side].Contains(fighter)) MoveFighter(battle, fighter);
        MoveEffects(battle);

        // Units fire only on sub-steps 0, 5, 10 and 15 of each 20-step cycle.
        if (sub % 5 == 0)
        {
            for (int side = 0; side < Battle.Players; side++)
            {
                foreach (BattleShip ship in battle.Ships[side].ToList()) FireShip(battle, ship);
                foreach (Orbital orbital in battle.Orbitals[side].ToList()) FireOrbital(battle, orbital);
                foreach (Fighter fighter in battle.Fighters[side].ToList())
                    if (!fighter.Dead && battle.Fighters[side].Contains(fighter)) FireFighter(battle, fighter);
            }
        }

        // Hits resolve only after all movement and firing are done, so they see the final
        // positions of this sub-step.
        for (int side = 0; side < Battle.Players; side++) foreach (BattleShip ship in battle.Ships[side].ToList()) ResolveShipHits(battle, ship, ref events);
        for (int side = 0; side < Battle.Players; side++) foreach (Orbital orbital in battle.Orbitals[side].ToList()) ResolveOrbitalHits(battle, orbital, ref events);
        for (int side = 0; side < Battle.Players; side++) foreach (Shot missile in battle.Missiles[side].ToList()) InterceptMissile(battle, missile);
        for (int side = 0; side < Battle.Players; side++) foreach (Mine mine in battle.Mines[side].ToList()) ResolveMineHits(battle, mine, ref events);
        for (int side = 0; side < Battle.Players; side++) foreach (Fighter fighter in battle.Fighters[side].ToList()) ResolveFighterHits(battle, fighter);
        foreach (PlanetBlock block in battle.Blocks) ResolveBlockHits(battle, block, ref events);

        // Cleanup comes before the counter advances and before the end-of-battle test, so dead
        // ships and orbitals are already aged or removed when the battle is judged.
        TacticalPostStep(battle);
        battle.SubStep++;
        if (battle.SubStep == 20) battle.SubStep = 0;

        if (TacticalBattleOver(battle)) EndBattle(battle, ref events);
    }

    private void TacticalPostStep(Battle battle)
    {
        for (int side = 0; side < Battle.Players; side++)
        {
            foreach (BattleShip ship in battle.Ships[side].ToList()) PostStepShip(battle, ship);
            // Unlike the other loops, this one does not copy the list, so PostStepOrbital must not
            // add to or remove from the orbital list.
            foreach (Orbital orbital in battle.Orbitals[side]) PostStepOrbital(orbital);
            foreach (Shot shot in battle.Shots[side].ToList()) PostStepShot(battle, shot, battle.Shots[side]);
            foreach (Shot missile in battle.Missiles[side].ToList()) PostStepShot(battle, missile, battle.Missiles[side]);
            foreach (Mine mine in battle.Mines[side].ToList()) PostStepMine(mine);
            foreach (Fighter fighter in battle.Fighters[side].ToList())
                if (!fighter.Dead && battle.Fighters[side].Contains(fighter)) PostStepFighter(battle, fighter);
        }
        BlocksFall(battle);
        PostStepEffects(battle);
    }

    private static void PostStepShip(Battle battle, BattleShip ship)
    {
        // A dead ship stays in its side's list through two post-steps and is removed on the third,
        // once DeathSteps reaches 3.
        if (ship.Dead)
        {
            ship.DeathSteps++;
            if (ship.DeathSteps > 2) battle.Ships[ship.Owner].Remove(ship);
            return;
        }
        // Drops tracked contacts that are dead or have moved beyond sensor range, so that Scan can
        // refill the freed slots.
        ship.Tracked.RemoveAll(o =>
            o.Dead || DistanceD(o.PosX, o.PosY, ship.PosX, ship.PosY) > ship.SensorRange);
        if (ship.Target is { Dead: true }) ship.Target = null;
        // When the object a ship was moving toward dies, the ship stops and goes back to Idle,
        // which lets Think give it a new order.
        if (ship.Goal?.Target is { Dead: true })
        {
            ship.Detour = null;
            ship.Goal = null;
            ship.Speed = 0;
            ship.State = BattleShip.Idle;
        }
        ship.Ship.ShieldRegain();
    }

    private bool TacticalBattleOver(Battle battle)
    {
        // A quiet battle ends here: experience is handed out and every remaining ship's fleet is
        // released. Otherwise the battle ends only when one side is left.
        if (Quiet(battle))
        {
            GiveExperience(battle);
            foreach (BattleShip ship in Enumerable.Range(0, Battle.Players).SelectMany(q => battle.Ships[q]).ToList())
                Release(ship.Fleet);
            return true;
        }
        return OneSideLeft(battle);
    }

    private static bool Quiet(Battle battle)
    {
        var ships = Enumerable.Range(0, Battle.Players).SelectMany(q => battle.Ships[q]).ToList();
        // Within QuietSteps of the last hit, the battle counts as quiet only if no ship's TopSpeed
        // exceeds CanMove, StillSteps have passed since the last shot, and every fighter is
        // docked.
        if (battle.Steps <= battle.LastHit + QuietSteps)
        {
            foreach (BattleShip ship in ships)
                if (ship.TopSpeed > CanMove || battle.Steps < battle.LastShot + StillSteps) return false;
            return !battle.Fighters.Any(list => list.Any(f => f.State != Fighter.DockedState));
        }
        // Once QuietSteps have passed since the last hit, the battle is quiet as soon as every
        // ship's Speed is zero or below.
        return ships.All(s => s.Speed <= 0);
    }

    private void PrimeCommanders(Battle battle)
    {
        for (int p = 0; p < Battle.Players; p++)
        {
            Commander? commander = battle.Commanders[p];
            if (commander is null) continue;
            foreach (BattleShip ship in battle.Ships[p])
            {
                // These figures are added to whatever the commander already holds, and the start
                // values they build become the baseline that RetreatThreshold compares against.
                commander.StartMaxStructure += ship.Ship.MaxStructure;
                commander.StartStructure += ship.Ship.Structure;
                commander.StartStrength += ship.Ship.Strength(Tables.Tech);
            }
            commander.StructureNow = commander.StartStructure;
            commander.Strength = commander.StartStrength;
            commander.Kills = 0;
        }
    }

    private void Tally(Battle battle, Commander c)
    {
        // Recomputes the current structure and strength from the ships still in the side's list.
        c.StructureNow = 0;
        c.Strength = 0;
        foreach (BattleShip ship in battle.Ships[c.Player])
        {
            c.StructureNow += ship.Ship.Structure;
            c.Strength += ship.Ship.Strength(Tables.Tech);
        }
    }

    private int RetreatThreshold(Battle battle, Commander c)
    {
        int player = c.Player;
        int enemyStart = 0;
        int enemyNow = 0;
        for (int other = 0; other < Battle.Players; other++)
        {
            if (other == player || !AtWar(player, other)) continue;
            Commander? foe = battle.Commanders[other];
            if (foe is null) continue;
            enemyStart += foe.StartStrength;
            enemyNow += foe.Strength;
        }
        // Both ratios are per mille of starting strength. Example: the enemy falls from 200 to
        // 100, giving 500, and our side from 100 to 80, giving 800. Then 800*100/500 = 160, plus
        // 40, gives 200, or 300 for species 0. A ratio of zero is raised to 1 so that the division
        // is safe.
        int enemyRatio = enemyStart < 1 ? 1 : enemyNow * 1000 / enemyStart;
        if (enemyRatio == 0) enemyRatio = 1;
        int ourRatio = c.StartStrength < 1 ? 1 : c.Strength * 1000 / c.StartStrength;
        return ourRatio * 100 / enemyRatio + (Players[player].Species.Is(0) ? 140 : 40);
    }

    private bool RollsRetreat(BattleShip ship, int threshold)
    {
        int level = Math.Clamp(ship.Ship.ExperienceLevel, 0, _retreatBias.Length - 1);
        int chance = threshold + _retreatBias[level];
        // A higher threshold means less retreat, and any chance above 99 never retreats. Example:
        // a threshold of 60 with a bias of 0 retreats when Next(100) returns 61 to 99, which is 39
        // of the 100 outcomes.
        return chance <= 99 && chance < Random.Next(100);
    }

    private bool Disengage(Battle battle, Commander c)
    {
        int player = c.Player;
        // Only AI players disengage on their own.
        if (!Players[player].IsAi) return false;
        // The side leaves when no player it is at war with has ships or orbitals left. It stays if
        // it owns the planet, or if the planet belongs to an enemy and one of its ships can attack
        // planets.
        bool leaving = !Enumerable.Range(0, Battle.Players).Any(q =>
            q != player && AtWar(player, q) && (battle.Ships[q].Count > 0 || battle.Orbitals[q].Count > 0));
        int planetOwner = PlanetOwner(battle);
        if (planetOwner == player) leaving = false;
        if (leaving && planetOwner >= 0 && AtWar(player, planetOwner) &&
            battle.Ships[player].Any(s => s.Ship.CanAttackPlanets)) leaving = false;

        if (leaving)
            foreach (BattleShip ship in battle.Ships[player].ToList())
                if (!ship.Fleet.Intercepting) PickRetreat(battle, ship);
        // Once Done is set, Think does nothing more for this commander.
        c.Done = leaving;
        return leaving;
    }

    private void Think(Battle battle, Commander c)
    {
        if (!c.Computer) return;
        // Counter is incremented on every call, and the first seven calls do nothing. From then
        // on, each call goes on to plan.
        if (c.Counter++ < 7) return;
        int player = c.Player;
        // For a human player whose commander is computer-run, this marks the battle as
        // auto-engaged.
        if (!Players[player].IsAi) battle.AutoEngaged = c.Computer;
        if (battle.Ships[player].Count == 0 || c.Done) return;
        if (Disengage(battle, c)) return;
        Tally(battle, c);
        int threshold = RetreatThreshold(battle, c);
        int planetOwner = PlanetOwner(battle);
        foreach (BattleShip ship in battle.Ships[player].ToList())
        {
            // Counter has already been incremented here, so the retreat roll happens only on every
            // other planning call. It is skipped when this player owns the planet or the ship is
            // already leaving.
            if (c.Counter % 2 == 1 && planetOwner != player && ship.State != BattleShip.Leaving &&
                Players[player].IsAi && RollsRetreat(ship, threshold)) PickRetreat(battle, ship);
            if (ship.State != BattleShip.Idle) continue;
            BattleObject? target = PickTarget(battle, player, ship);
            if (target is not null)
            {
                // A ship with a suicide-attack special gets a Suicide order instead of an Attack
                // order.
                bool piercing = ship.Ship.Specials.Any(s => s.Tech.Kind == SpecialKind.SuicideAttack);
                OrderShip(battle, ship, piercing ? BattleOrderKind.Suicide : BattleOrderKind.Attack, null, target);
            }
        }
    }

    private void ForceThink(Battle battle, Commander c)
    {
        // Setting Counter to 7 gets past the warm-up check in Think, so it plans at once.
        c.Counter = 7;
        Think(battle, c);
    }

    private void ThinkStep(Battle battle)
    {
        // Commander slot i thinks on sub-step i, for i below ThinkingSubSteps. Each commander
        // therefore thinks at most once per 20-step cycle.
        if (battle.SubStep < ThinkingSubSteps)
        {
            Commander? c = battle.Commanders[battle.SubStep];
            if (c is not null) Think(battle, c);
        }
    }

    internal void Scan(Battle battle, BattleShip ship)
    {
        // A ship with every tracking slot filled does not scan.
        if (ship.Dead || ship.Tracked.Count == ship.TargetsTracked) return;
        BattleObject? best = null;
        int bestScore = 0;
        void Score(BattleObject o)
        {
            if (o.Dead) return;
            int score = BattleMath.DistanceScore(o.PosX, o.PosY, ship.PosX, ship.PosY);
            // The highest DistanceScore within SensorRange wins among untracked enemies. A score
            // of zero or below is never picked.
            if (score <= ship.SensorRange && score > bestScore && !ship.Tracked.Contains(o)) { best = o; bestScore = score; }
        }
        for (int p = 0; p < Battle.Players; p++) if (p != ship.Owner && AtWar(ship.Owner, p)) battle.Ships[p].ForEach(Score);
        for (int p = 0; p < Battle.Players; p++) if (p != ship.Owner && AtWar(ship.Owner, p)) battle.Orbitals[p].ForEach(Score);
        if (best is not null)
        {
            BattleObject found = best;
            // The true distance is checked again before tracking, and new contacts go to the front
            // of the Tracked list.
            if (DistanceD(found.PosX, found.PosY, ship.PosX, ship.PosY) <= ship.SensorRange)
                ship.Tracked.Insert(0, found);
        }
    }

    /// <summary>0 = front, 1 = left, 2 = right, for deciding which weapon groups can fire now.</summary>
    private static int Arc(BattleShip ship, BattleObject o)
    {
        // The bearing is brought to a non-negative value by adding 360. Anything within 30° either
        // side of the facing counts as front.
        double bearing = Direction(ship.X, ship.Y, o.X, o.Y) - ship.Facing;
        while (bearing < 0) bearing -= -360;
        if (bearing <= 30 || bearing >= 330) return 0;
        return bearing <= 180 ? 1 : 2;
    }

    private static int WeaponRange(TechInfo tech) =>
        tech.Damage[3] > 0 ? 1500 : tech.Damage[2] > 0 ? 750 : tech.Damage[1] > 0 ? 500 : tech.Damage[0] > 0 ? 300 : 0;

    /// <summary>
    /// How badly a point defence wants to shoot an object — higher fires first.
    /// </summary>
    private static int PointDefenseScore(BattleShip ship, BattleObject o)
    {
        int range = X87.ToInt(DistanceD(o.PosX, o.PosY, ship.PosX, ship.PosY) + 0.5);
        if (range > 370) return 0;
        // Example: an object 100 away scores 770, or 870 if it is a shot aimed at this ship. Each
        // unit of AimedAt already on it subtracts MinesPerUnit, so objects that are already
        // targeted are picked less often.
        int score = 870 - range;
        switch (o)
        {
            case Shot { Missed: true }: return 0;
            case Shot shot:
                if (ReferenceEquals(shot.Target, ship)) score = 970 - range;
                break;
            case Mine: if (range < ship.Radius * 2) score = 970 - range; break;
            case Fighter fighter: if (ReferenceEquals(fighter.Link, ship)) score = 920 - range; break;
        }
        return score - o.AimedAt * MinesPerUnit;
    }

    internal void FireShip(Battle battle, BattleShip ship)
    {
        if (ship.Dead) return;
        var hasWeapons = new bool[4];
        // Each mode from 0 to 3 is flagged when at least one ready weapon uses it. Mode 3 is point
        // defence, and modes 0 to 2 match the arcs that Arc returns.
        foreach (Component w in ship.Ship.Weapons)
            if (w.Mode is >= 0 and < 4 && w.Ready) hasWeapons[w.Mode] = true;

        // Ships bombard the planet whenever it still has blocks and is not their own.
        BattleObject? planetTarget = null;
        if (battle.PlanetObject is not null && battle.Blocks.Count > 0 &&
            ship.Ship.Weapons.Any(w => w.Tech.WeaponType != 0 && w.Ready))
        {
            // Only the first live block is a candidate, and a ship never bombards a planet its own
            // player owns.
            PlanetBlock? block = battle.Blocks.FirstOrDefault(b => !b.Dead);
            if (block is not null && DistanceD(block.PosX, block.PosY, ship.PosX, ship.PosY) < FireRange &&
                PlanetOwner(battle) != ship.Owner) planetTarget = block;
        }

        var targets = new BattleObject?[4];
        if (hasWeapons[3])
        {
            // best starts at 1, so a hazard must score at least 2 to become the point-defence
            // target.
            int best = 1;
            for (int p = 0; p < Battle.Players; p++)
            {
                if (p == ship.Owner || !AtWar(ship.Owner, p)) continue;
                IEnumerable<BattleObject> hazards = new[]{
                    battle.Fighters[p].Cast<BattleObject>(), battle.Missiles[p]
                }.SelectMany(x => x);
                if (MinesVisible(battle, p, ship.Owner)) hazards = hazards.Concat(battle.Mines[p]);
                foreach (BattleObject o in hazards)
                {
                    if (o.Dead) continue;
                    int score = PointDefenseScore(ship, o);
                    if (score > best) { best = score; targets[3] = o; }
                }
            }
        }
        // The ship's current target keeps its arc's slot if that arc has weapons, the slot is
        // still free and the target is within FireRange. Planet blocks are handled separately.
        BattleObject? heldTarget = ship.Target;
        if (heldTarget is not null && heldTarget is not PlanetBlock)
        {
            int arc = Arc(ship, heldTarget);
            if (hasWeapons[arc] && targets[arc] is null && DistanceD(heldTarget.PosX, heldTarget.PosY, ship.PosX, ship.PosY) <= FireRange)
                targets[arc] = heldTarget;
        }
        for (int mode = 0; mode < 4; mode++)
        {
            // Slots still empty are filled from the tracked contacts with the nearest one in the
            // right arc. Mode 3 ignores arcs and uses PointDefenseRange.
            if (!hasWeapons[mode] || targets[mode] is not null) continue;
            double maxRange = mode == 3 ? PointDefenseRange : FireRange;
            foreach (BattleObject o in ship.Tracked)
            {
                int weaponsArc = mode == 3 ? 3 : Arc(ship, o);
                if (weaponsArc != mode || o.Dead || DistanceD(o.PosX, o.PosY, ship.PosX, ship.PosY) > maxRange) continue;
                BattleObject? held = targets[mode];
                if (held is null || NearerThan(ship, o, held)) targets[mode] = o;
            }
        }

        foreach (Component weapon in ship.Ship.Weapons)
        {
            // WeaponType 1 never fires at ships, and WeaponType 0 never fires at planets. A weapon
            // of any other type may do both in one pass.
            if (weapon.Tech.WeaponType != 1 && weapon.Ready && weapon.Mode is >= 0 and < 4)
            {
                BattleObject? target = targets[weapon.Mode];
                if (target is not null && DistanceD(target.PosX, target.PosY, ship.PosX, ship.PosY) <= WeaponRange(weapon.Tech))
                    FireWeapon(battle, ship, weapon, target);
            }
            if (weapon.Tech.WeaponType != 0 && weapon.Ready && planetTarget is not null &&
                DistanceD(planetTarget.PosX, planetTarget.PosY, ship.PosX, ship.PosY) <= WeaponRange(weapon.Tech))
                FireWeapon(battle, ship, weapon, planetTarget);
            // Reload counts down once per firing pass for every weapon, whether or not it fired.
            if (weapon.ReloadLeft != 0) weapon.ReloadLeft--;
        }
        if (ship.AutoLaunch && ship.State != BattleShip.Leaving)
        {
            // After a launch, auto-launch waits for five more firing passes before it tries again.
            if (ship.LaunchCountdown == 0)
            {
                BattleObject? candidate = ship.Tracked.FirstOrDefault(o => DistanceD(ship.PosX, ship.PosY, o.PosX, o.PosY) < AutoLaunchRange);
                if (candidate is not null) { LaunchFromShip(battle, ship, candidate); ship.LaunchCountdown = 5; }
            }
            else ship.LaunchCountdown--;
        }
    }

    private static bool NearerThan(BattleShip ship, BattleObject o, BattleObject held)
    {
        // Distances are rounded to whole units first. The larger value is the nearer object, so
        // equal rounded distances keep the current one.
        int candidate = 10_000 - X87.ToInt(DistanceD(o.PosX, o.PosY, ship.PosX, ship.PosY) + 0.5);
        int current = 10_000 - X87.ToInt(DistanceD(held.PosX, held.PosY, ship.PosX, ship.PosY) + 0.5);
        return candidate > current;
    }

    private void FireWeapon(Battle battle, BattleShip ship, Component weapon, BattleObject target)
    {
        // Point defence takes volleys of 3. Other weapons scale with hull radius, so a radius of
        // 42 gives 3 and a radius below 14 gives 0.
        int rateOfFire = weapon.Mode == 3 ? 3 : ship.Radius / 14;
        int rounds = weapon.TakeVolley(rateOfFire);
        if (rounds == 0) return;
        int attack = ship.Ship.CombatAttack();
        Shot shot;
        // Against planets, the volley becomes one round: accuracy and power are multiplied by the
        // round count. A negative attack value is not multiplied.
        if (target is PlanetBlock or CombatPlanet)
            shot = NewShot(ship.Owner, weapon.Tech, false, ship.PosX, ship.PosY, target, 1,
                attack * (attack < 0 ? 1 : rounds), weapon.Condition * rounds);
        else
            shot = NewShot(ship.Owner, weapon.Tech, weapon.Mode == 3, ship.PosX, ship.PosY, target, rounds, attack, weapon.Condition);
        Launch(battle, shot);
    }

    private static void Launch(Battle battle, Shot shot)
    {
        // New shots go to the front of their list. LastShot feeds the stillness check in Quiet.
        var family = shot.Tracking ? battle.Missiles : battle.Shots;
        family[shot.Owner].Insert(0, shot);
        battle.LiveShots++;
        battle.LastShot = battle.Steps;
    }

    private Shot NewShot(int owner, TechInfo tech, bool pointDefense, double x, double y,
        BattleObject target, int rounds, int accuracy, int power)
    {
        var shot = new Shot(owner, tech, pointDefense) { Id = TakeCombatId(), Target = target, Rounds = rounds, Accuracy = accuracy, Power = power };
        shot.SetPosition(x, y);
        if (shot.Tracking)
        {
            // Tracking shots start slowly and follow their target. Other shots start at top speed
            // and aim ahead of the target.
            shot.Speed = 0.5;
            shot.Goal = BattleGoal.Following(target);
            shot.Facing = X87.ToInt(DirectionD(shot.PosX, shot.PosY, target.PosX, target.PosY));
        }
        else { shot.Speed = shot.TopSpeed; LeadAim(shot, target); }

        // Shots within 45° of each other share a spark burst for the whole battle.
        double spread = Orbit.Wrap(shot.Facing + 101.25);
        // The wrapped heading is folded into a half circle and divided into 22.5° bins to give the
        // group number.
        shot.SpreadGroup = X87.ToInt((spread >= 180 ? spread - 180 : spread) * (1.0 / 22.5));
        // AimedAt counts shots aimed at this object. PointDefenseScore lowers its priority by that
        // count.
        target.AimedAt++;
        return shot;
    }
}
