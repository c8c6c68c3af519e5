using System.Globalization;

using PellaDex.Modding;
using PellaDex.Sim;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;

namespace SimpleCombat;

/// <summary>
/// Takes over combat from the host. Fleets whose owners are at war fight once they come within
/// the engagement distance of each other. Fleets at war with a colony's owner besiege it: they
/// approach under fire from its orbitals, fight its defenders, sweep its minefields and bombard
/// it, and capture it once its population falls to the capture floor. Engagements, sieges and
/// approaches are kept in <see cref="Game.ModState"/> between turns and reported to the host at
/// each round.
/// </summary>
public sealed class SimpleCombatMod : IMod
{
    private const string EngagedKey = "simple-combat.engaged";
    private const string SiegeKey = "simple-combat.sieges";
    private const string ApproachKey = "simple-combat.approach";

    /// <summary>Within this distance of a planet a fleet at rest counts as there.</summary>
    private const int NearPlanet = 30;

    private Settings _settings = Settings.Default;

    public void Load(ModContext context)
    {
        _settings = Settings.Read(Path.Combine(context.Mod.Folder, "simple-combat.toml"));
        context.OnBattle(TakeOver);
        context.OnStep(Round);
        context.OnColonyRating(Rate);
        context.OnAttackOdds(Odds);
    }

    /// <summary>
    /// Takes over a host-declared fight: the owners go to war, and the attacker is recorded as engaging
    /// the target fleet or besieging the target planet.
    /// </summary>
    private bool TakeOver(Game game, Fleet attacker, ISpaceObject target)
    {
        (string? key, int id) =
            target is Fleet fleet ? (EngagedKey, fleet.ObjectId)
            : target is Planet world ? (SiegeKey, world.ObjectId)
            : (null, 0);
        if (key is null)
        {
            // Targets that are neither a fleet nor a planet are refused.
            return false;
        }
        // The Planet cast holds because key is set only for fleets and planets.
        game.DeclareWar(attacker.Owner, target is Fleet under ? under.Owner : ((Planet)target).Owner);
        List<(int, int)> engaged = Pairs(game, key);
        (int, int) pair = (attacker.ObjectId, id);
        // A repeated declaration adds no duplicate pair and triggers no new report.
        if (!engaged.Contains(pair))
        {
            engaged.Add(pair);
            Save(game, key, engaged);
            Report(game);
        }
        return true;
    }

    private void Round(Game game)
    {
        Encounters(game);
        // Encounters are checked every step, but fleet fights and sieges run only every RoundEvery
        // ticks, e.g. at ticks 0, 3 and 6 when it is 3. RoundEvery must not be zero.
        if (game.Tick % _settings.RoundEvery != 0)
        {
            return;
        }
        FleetFights(game);
        Sieges(game);
        Report(game);
    }

    /// <summary>Tells the host which fleets are fighting, fleet against fleet and fleet against planet.</summary>
    private static void Report(Game game)
    {
        // ObjectIds must be unique across all stars, or ToDictionary throws.
        Dictionary<int, Fleet> fleets = game.Universe.Stars.SelectMany(s => s.Fleets).ToDictionary(f => f.ObjectId);
        Dictionary<int, Planet> worlds = game.Universe.Stars.SelectMany(s => s.Planets).ToDictionary(p => p.ObjectId);
        List<ModFight> fights = [];
        foreach ((int a, int b) in Pairs(game, EngagedKey))
        {
            if (fleets.TryGetValue(a, out Fleet? fleet) && fleets.TryGetValue(b, out Fleet? other))
            {
                fights.Add(new ModFight(fleet, other));
            }
        }
        // Each besieged planet is reported once, however many fleets besiege it, with both sides
        // listed against it.
        foreach (int id in Pairs(game, SiegeKey).Select(p => p.Item2).Distinct().Order())
        {
            if (!worlds.TryGetValue(id, out Planet? world) || world.Colony is not { } colony)
            {
                continue;
            }
            (List<Fleet> besiegers, List<Fleet> defenders) = Sides(game, world, colony);
            fights.AddRange(besiegers.Concat(defenders).Select(f => new ModFight(f, world)));
        }
        game.ReportFights(fights);
    }

    /// <summary>
    /// Starts fights between fleets at war that are away from any colony and close enough to each other.
    /// </summary>
    private void Encounters(Game game)
    {
        List<(int, int)> engaged = Pairs(game, EngagedKey);
        // Each pair is held in both orders, so a pair stored as (attacker, target) by TakeOver
        // still blocks the same two fleets being added the other way round.
        HashSet<(int, int)> fighting = engaged.SelectMany(p => new[] { p, (p.Item2, p.Item1) }).ToHashSet();
        bool changed = false;
        foreach (Star star in game.Universe.Stars)
        {
            List<Planet> colonies = star.Planets.Where(p => p.Colony is not null).ToList();
            // Fleets at a colony are left to the siege code. Empty fleets and fleets already in
            // host combat never start a fight here. Ordering by id puts the lower id first in
            // every new pair.
            List<Fleet> fleets = star.Fleets
                .Where(f => f.Ships.Count > 0 && !f.InCombat && !colonies.Any(p => At(f, p)))
                .OrderBy(f => f.ObjectId)
                .ToList();
            for (int i = 0; i < fleets.Count; i++)
            {
                for (int j = i + 1; j < fleets.Count; j++)
                {
                    Fleet a = fleets[i], b = fleets[j];
                    if (!Game.AtWar(a.Owner, b.Owner) || fighting.Contains((a.ObjectId, b.ObjectId)) || !Close(a, b))
                    {
                        continue;
                    }
                    engaged.Add((a.ObjectId, b.ObjectId));
                    fighting.Add((a.ObjectId, b.ObjectId));
                    fighting.Add((b.ObjectId, a.ObjectId));
                    changed = true;
                }
            }
        }
        if (changed)
        {
            Save(game, EngagedKey, engaged);
            Report(game);
        }
    }

    /// <summary>Orbiting the same planet, or within the engagement distance of each other.</summary>
    private bool Close(Fleet a, Fleet b) =>
        (a.OrbitCenter is Planet heldA && b.OrbitCenter == heldA) ||
        (Math.Abs(a.X - b.X) <= _settings.EngageDistance
         && Math.Abs(a.Y - b.Y) <= _settings.EngageDistance
         && (double)(a.X - b.X) * (a.X - b.X) + (double)(a.Y - b.Y) * (a.Y - b.Y)
            <= _settings.EngageDistance * _settings.EngageDistance);

    private void FleetFights(Game game)
    {
        Dictionary<int, Fleet> fleets = game.Universe.Stars.SelectMany(s => s.Fleets).ToDictionary(f => f.ObjectId);
        // A pair is fought only while both fleets exist, have ships, share a star and their owners
        // are at war. Distinct drops repeated pairs.
        List<(int Low, int High)> engaged = Pairs(game, EngagedKey)
            .Where(p => fleets.TryGetValue(p.Item1, out Fleet? a)
                        && fleets.TryGetValue(p.Item2, out Fleet? b)
                        && a.Ships.Count > 0 && b.Ships.Count > 0
                        && a.Star == b.Star
                        && Game.AtWar(a.Owner, b.Owner))
            .Distinct()
            .ToList();
        SortedDictionary<int, List<Fleet>> opponents = [];
        // This gets a fleet's foe list, creating it on first use. The SortedDictionary keeps
        // processing in ObjectId order.
        List<Fleet> FoesOf(int id) => opponents.TryGetValue(id, out List<Fleet>? list) ? list : opponents[id] = [];
        foreach ((int low, int high) in engaged)
        {
            FoesOf(low).Add(fleets[high]);
            FoesOf(high).Add(fleets[low]);
        }
        // Measure every engaged fleet's complement first — at round start — so ships a
        // weapon takes during the round still fire and take their share of the round.
        SortedDictionary<int, (Volley Damage, Player Owner)> inbound = [];
        foreach ((int id, List<Fleet> foes) in opponents)
        {
            Fleet fleet = fleets[id];
            Firepower armed = Firepower.Of(game, [fleet]);
            foreach (Fleet foe in foes)
            {
                Firepower firing = Firepower.Of(game, [foe]);
                // Each fleet splits its fire evenly over its foes, so with 3 foes each takes a
                // third.
                Volley hits = Fight.Fire(armed, firing, firing.SmallCraftDefense(_settings), _settings)
                    .Times(1.0 / foes.Count);
                // The combined volley on a target keeps the owner of the first fleet that hit it,
                // even when fleets of several owners fire on it.
                inbound[foe.ObjectId] = inbound.TryGetValue(foe.ObjectId, out (Volley Damage, Player Owner) sum)
                    ? (sum.Damage + hits, sum.Owner)
                    : (hits, fleet.Owner);
            }
        }
        Dictionary<int, int> shooterExp = [];
        foreach ((int id, (Volley damage, Player owner)) in inbound)
        {
            Fight.OnShips(game, fleets[id].Ships, damage, owner, out int experience);
            foreach (Fleet shooter in opponents[id])
            {
                // The experience a target yields is split evenly among the fleets that fired on
                // it. Integer division drops the remainder, so 10 among 3 shooters gives 3 each.
                shooterExp[shooter.ObjectId] = shooterExp.GetValueOrDefault(shooter.ObjectId) + experience / opponents[id].Count;
            }
        }
        foreach (int id in opponents.Keys)
        {
            Fight.Experience([fleets[id]], shooterExp.GetValueOrDefault(id), _settings);
        }
        // Pairs left out by the filter above, or emptied this round, are not saved, so their
        // engagement ends here.
        Save(game, EngagedKey, engaged.Where(pair => fleets[pair.Item1].Ships.Count > 0 && fleets[pair.Item2].Ships.Count > 0).ToList());
    }

    private void Sieges(Game game)
    {
        Dictionary<int, Planet> worlds = game.Universe.Stars.SelectMany(s => s.Planets).ToDictionary(p => p.ObjectId);
        List<(int, int)> next = [];
        Dictionary<int, int> approach = Pairs(game, ApproachKey).ToDictionary(p => p.Item1, p => p.Item2);
        List<(int, int)> heading = [];
        foreach (int id in Pairs(game, SiegeKey).Select(p => p.Item2).Distinct().Order())
        {
            // Siege entries for a planet that is missing or has no colony are not carried into
            // next, so they end here.
            if (!worlds.TryGetValue(id, out Planet? world) || world.Colony is not { } colony)
            {
                continue;
            }
            (List<Fleet> besiegers, List<Fleet> defenders) = Sides(game, world, colony);
            if (besiegers.Count == 0)
            {
                continue;
            }
            // A besieger new to the siege starts with the whole approach; one already on its way
            // goes on with the rounds it has left, and fires only once none are left.
            List<Fleet> firing = [];
            foreach (Fleet besieger in besiegers)
            {
                int rounds = approach.TryGetValue(besieger.ObjectId, out int roundsLeft) ? roundsLeft : Approach.Rounds(Orbitals(colony), besieger, _settings);
                // This stores the rounds left after this round. For example, a new besieger whose
                // approach takes 2 rounds stores 1, then 0, and first fires in its third siege
                // round. One with 0 rounds fires at once.
                heading.Add((besieger.ObjectId, Math.Max(0, rounds - 1)));
                if (rounds <= 0)
                {
                    firing.Add(besieger);
                }
            }
            Siege(game, colony, besiegers, firing, defenders);
            (besiegers, defenders) = Sides(game, world, colony);
            if (besiegers.Count == 0)
            {
                continue;
            }
            // Sides sorts by ObjectId, so the colony goes to the owner of the besieger with the
            // lowest id.
            if (defenders.Count == 0 && !Orbitals(colony).Any() && colony.CurrentPopulation <= _settings.CaptureAt)
            {
                // No defenders, no orbitals and the population down to the capture floor: the colony is taken.
                game.CaptureColony(colony, besiegers[0].Owner);
            }
            else
            {
                next.AddRange(besiegers.Select(f => (f.ObjectId, id)));
            }
        }
        Save(game, SiegeKey, next);
        // Approach rounds are kept only for fleets still besieging.
        HashSet<int> still = next.Select(k => k.Item1).ToHashSet();
        Save(game, ApproachKey, heading.Where(a => still.Contains(a.Item1)).ToList());
    }

    private void Siege(Game game, Colony colony, List<Fleet> besiegers, List<Fleet> firing, List<Fleet> defenders)
    {
        Firepower attackers = Firepower.Of(game, besiegers);
        Firepower shooting = Firepower.Of(game, firing);
        Firepower fleet = Firepower.Of(game, defenders);
        Firepower world = Firepower.Of(game, Orbitals(colony), _settings);
        // Gunfire targets the defending fleets while any exist, and the orbitals otherwise. The
        // small-craft defence of both counts against it.
        Firepower ground = defenders.Count > 0 ? fleet : world;
        Volley gunfire = Fight.Fire(shooting, ground, fleet.SmallCraftDefense(_settings) + world.SmallCraftDefense(_settings), _settings);
        // Defender fire is measured before this round's gunfire lands, so both sides fire at
        // round-start strength. Besiegers still approaching take fire too.
        Volley firepower = Fight.Fire(fleet, attackers, attackers.SmallCraftDefense(_settings), _settings)
            + Fight.Fire(world, attackers, attackers.SmallCraftDefense(_settings), _settings);
        // Only the minefields the besiegers can sweep take what is left of their gunfire.
        List<Structure> fields = Fields(colony).Where(f => attackers.HighestSweeper >= game.MineFieldLevel(f.Tech)).ToList();
        // Mine damage is measured, and the fields spent, before gunfire reaches the swept fields.
        double mineDamage = Mines(game, colony, attackers);
        // Gunfire falls on the defending ships first, then on the orbitals, then on the swept fields.
        Volley left = Fight.OnShips(game, defenders.SelectMany(f => f.Ships), gunfire, besiegers[0].Owner, out int shipExperience);
        left = Fight.OnStructures(game, Orbitals(colony), left, out int orbitalExperience);
        Fight.OnStructures(game, fields, left);
        // This is checked after this round's gunfire, so a colony stripped bare this round is
        // bombarded in the same round.
        if (!defenders.Any(f => f.Ships.Count > 0) && !Orbitals(colony).Any())
        {
            // With nothing left to defend it, the firing besiegers bombard the colony.
            double bombing = shooting.Bombs
                           + (shooting.Beam + shooting.Missile + shooting.Drones)
                           * _settings.OtherWeaponsOnPeople;
            // Example: 10 bombs plus 20 beam with OtherWeaponsOnPeople at 0.5 give 20, before
            // AttackShare and PopulationPerAttack scale it.
            game.Bombard(colony, bombing * _settings.AttackShare * _settings.PopulationPerAttack);
        }
        // Besiegers take defender and orbital fire, plus the mine damage carried in the second
        // Volley component.
        Fight.OnShips(game, besiegers.SelectMany(f => f.Ships), firepower + new Volley(0, mineDamage, 0, 0), colony.Owner, out int besiegerExperience);
        // Only ships and orbitals give experience; the call on the fields reads none.
        Fight.Experience(besiegers, shipExperience + orbitalExperience, _settings);
        Fight.Experience(defenders, besiegerExperience, _settings);
    }

    /// <summary>
    /// The damage a colony's minefields deal to the besiegers in a round. Fields the besiegers can sweep
    /// strike less and lose strength to the sweep as well as to their own strikes.
    /// </summary>
    /// <param name="spend">False when the call only measures a fight and must leave the fields as they are.</param>
    private double Mines(Game game, Colony colony, Firepower besiegers, bool spend = true)
    {
        double firepower = 0;
        // The loop runs over a copy, so changes DamageStructure makes to Structures cannot break
        // it.
        foreach (Structure field in Fields(colony).ToList())
        {
            // Strength is count times MinesPerUnit scaled by health. For example, Count 4 and
            // MinesPerUnit 10 at half hit points give 20. A field with no max hit points counts as
            // empty, which also avoids dividing by zero.
            double strength = field.MaxHitPoints > 0
                ? field.Count * _settings.MinesPerUnit * Math.Clamp(field.HitPoints / field.MaxHitPoints, 0, 1)
                : 0;
            // Width is at least 1, so a zero or negative InstallationStrength still deals and
            // takes damage.
            int width = Math.Max(1, field.Tech.InstallationStrength);
            double strikes = strength * _settings.MineStrikes;
            double spent = 0;
            if (besiegers.HighestSweeper >= game.MineFieldLevel(field.Tech))
            {
                strikes *= _settings.SweptStrikes;
                spent = strength * _settings.SweepRate + besiegers.SmallCraftDefense(_settings) * _settings.AttackShare / width;
            }
            firepower += strikes * width * _settings.MineDamageShare;
            if (spend)
            {
                // Strikes and sweep losses are counted in mines; multiplying by Tech.HitPoints /
                // MinesPerUnit turns them into hit points. MinesPerUnit must not be zero.
                game.DamageStructure(field, (strikes + spent) * field.Tech.HitPoints / _settings.MinesPerUnit);
            }
        }
        return firepower;
    }

    private double? Odds(Game game, Fleet fleet, ISpaceObject target)
    {
        (List<Fleet> friends, List<Fleet> foes, List<Structure> orbitals, Colony? colony) = target switch
        {
            Fleet fleetTarget => (new List<Fleet> { fleet }, new List<Fleet> { fleetTarget }, new List<Structure>(), (Colony?)null),
            Planet world when world.Colony is { } defended => Planet(game, fleet, world, defended),
            _ => (new List<Fleet>(), new List<Fleet>(), new List<Structure>(), (Colony?)null),
        };
        // Only fleets and colonised planets get odds; any other target gives null.
        if (friends.Count == 0)
        {
            return null;
        }
        Firepower attackFirepower = Firepower.Of(game, friends);
        Firepower defenseFoes = Firepower.Of(game, foes);
        Firepower orbitalFoes = Firepower.Of(game, orbitals, _settings);
        Firepower shooters = foes.Count > 0 ? defenseFoes : orbitalFoes;
        double attackGuns = Fight.Fire(attackFirepower, shooters, defenseFoes.SmallCraftDefense(_settings) + orbitalFoes.SmallCraftDefense(_settings), _settings).Total;
        // Mines is called with spend false, so measuring the odds leaves the fields untouched.
        double defenseGuns = Fight.Fire(defenseFoes, attackFirepower, attackFirepower.SmallCraftDefense(_settings), _settings).Total
                           + Fight.Fire(orbitalFoes, attackFirepower, attackFirepower.SmallCraftDefense(_settings), _settings).Total
                           + (colony is null ? 0 : Mines(game, colony, attackFirepower, false));
        // The orbitals fire on an approaching fleet for every round of its approach before it can answer.
        double groundFire = (colony is null ? 0 : Approach.Rounds(orbitals, fleet, _settings)) * Fight.Fire(orbitalFoes, attackFirepower, attackFirepower.SmallCraftDefense(_settings), _settings).Total;
        // Fire taken during the approach comes off the attackers' structure before the exchange
        // starts.
        double standing = Math.Max(0, friends.SelectMany(f => f.Ships).Sum(s => s.Structure) - groundFire);
        // Minefields add to the attackers' losses but not to what they must destroy.
        double exposed = foes.SelectMany(f => f.Ships).Sum(s => s.Structure) + orbitals.Sum(o => o.HitPoints);
        double defenseRounds = standing <= 0 ? 0 : defenseGuns > 0 ? standing / defenseGuns : double.PositiveInfinity;
        double invasionRounds = attackGuns > 0 ? exposed / attackGuns : double.PositiveInfinity;
        if (colony is not null)
        {
            // A colony also has to be bombarded down to the capture floor.
            double bombing = (attackFirepower.Bombs + (attackFirepower.Beam + attackFirepower.Missile + attackFirepower.Drones) * _settings.OtherWeaponsOnPeople)
                             * _settings.AttackShare * _settings.PopulationPerAttack;
            invasionRounds += bombing > 0
                ? Math.Max(0.0, colony.CurrentPopulation - _settings.CaptureAt) / bombing
                : double.PositiveInfinity;
        }
        // The odds are the attackers' staying time as a share of the whole: lasting 6 rounds
        // against 2 needed to win gives 6 / 8 = 0.75. An unwinnable fight gives 0, even against no
        // return fire. Otherwise, attackers nothing can wear down give 1.
        return double.IsPositiveInfinity(invasionRounds) ? 0
            : double.IsPositiveInfinity(defenseRounds) ? 1
            : defenseRounds / (defenseRounds + invasionRounds);
    }

    /// <summary>The fleet and its fellow besiegers, the colony's defending fleets, the orbitals fighting from it, and the colony itself.</summary>
    private static (List<Fleet> Friends, List<Fleet> Foes, List<Structure> Orbitals, Colony) Planet(Game game, Fleet fleet, Planet planet, Colony colony)
    {
        // The fleet itself comes first, even when it is not yet at the planet, followed by
        // besiegers of its owner or allies.
        List<Fleet> friends = Sides(game, planet, colony).Besiegers
            .Where(f => f != fleet && (f.Owner == fleet.Owner || Allied(f.Owner, fleet.Owner)))
            .Prepend(fleet)
            .ToList();
        // Unlike in Sides, every armed fleet of the owner or its allies at the planet counts here,
        // whether or not it is at war with the attacker.
        List<Fleet> defenders = game.Universe.Stars[colony.Star].Fleets
            .Where(f => f.Ships.Count > 0 && At(f, planet) && (f.Owner == colony.Owner || Allied(f.Owner, colony.Owner)))
            .OrderBy(f => f.ObjectId)
            .ToList();
        return (friends, defenders, Orbitals(colony).ToList(), colony);
    }

    /// <summary>The colony's structures that fight from orbit.</summary>
    private static IEnumerable<Structure> Orbitals(Colony colony) =>
        colony.Structures.Where(s => s.Tech.Kind is TechInfo.MissileBaseKind or TechInfo.BattleStationKind or TechInfo.FighterBaseKind);

    /// <summary>The colony's minefields.</summary>
    private static IEnumerable<Structure> Fields(Colony colony) =>
        colony.Structures.Where(s => s.Tech.Kind == TechInfo.MineFieldKind);

    /// <summary>A colony's attack strength and durability, from its orbitals and minefields.</summary>
    private ColonyRating Rate(Game game, Colony colony)
    {
        Firepower firepower = Firepower.Of(game, Orbitals(colony), _settings);
        // Bombs are left out of attack strength, while durability counts minefields as well as
        // orbitals.
        double killing = (firepower.Beam + firepower.Missile + firepower.Drones + firepower.PointDefense) * _settings.AttackShare;
        double durability = Orbitals(colony).Concat(Fields(colony)).Sum(s => s.HitPoints);
        return new ColonyRating((int)Math.Round(killing), (int)Math.Round(durability));
    }

    /// <summary>
    /// The armed fleets at a colony's planet: those at war with its owner, and those of the owner or its
    /// allies that are at war with at least one of them.
    /// </summary>
    private static (List<Fleet> Besiegers, List<Fleet> Defenders) Sides(Game game, Planet planet, Colony colony)
    {
        List<Fleet> present = game.Universe.Stars[colony.Star].Fleets
            .Where(f => f.Ships.Count > 0 && At(f, planet))
            .OrderBy(f => f.ObjectId)
            .ToList();
        List<Fleet> besiegers = present.Where(f => Game.AtWar(f.Owner, colony.Owner)).ToList();
        // Allies at war with no besieger stand aside and belong to neither side.
        List<Fleet> protectors = present
            .Where(f => (f.Owner == colony.Owner || Allied(f.Owner, colony.Owner))
                     && besiegers.Any(b => Game.AtWar(b.Owner, f.Owner)))
            .ToList();
        return (besiegers, protectors);
    }

    /// <summary>In orbit around the planet, or at rest without orders close to it.</summary>
    private static bool At(Fleet fleet, Planet planet) =>
        fleet.OrbitCenter == planet ||
        (fleet.OrbitCenter is null && fleet.Orders.Count == 0
         && Math.Abs(fleet.X - planet.X) <= NearPlanet
         && Math.Abs(fleet.Y - planet.Y) <= NearPlanet);

    /// <summary>
    /// Players count as allied only when each has granted the other shared information; a one-sided
    /// grant does not count.
    /// </summary>
    private static bool Allied(Player a, Player b) =>
        a.Treaties[b.Index].Has(Treaty.ShareInformation) && b.Treaties[a.Index].Has(Treaty.ShareInformation);

    /// <summary>Stored pairs: "first:second" joined by ';'.</summary>
    private static List<(int, int)> Pairs(Game game, string key)
    {
        if (!game.ModState.TryGetValue(key, out string? saved) || saved.Length == 0)
        {
            return [];
        }
        // Parts without exactly one ':' are skipped, and a non-numeric id makes int.Parse throw.
        // For example, "3:7;3:9" gives (3, 7) and (3, 9).
        return saved.Split(';')
            .Select(part => part.Split(':'))
            .Where(part => part.Length == 2)
            .Select(part => (int.Parse(part[0], CultureInfo.InvariantCulture), int.Parse(part[1], CultureInfo.InvariantCulture)))
            .ToList();
    }

    private static void Save(Game game, string key, List<(int, int)> engaged)
    {
        if (engaged.Count == 0)
        {
            game.ModState.Remove(key);
        }
        else
        {
            game.ModState[key] = string.Join(';', engaged.Select(e =>
                e.Item1.ToString(CultureInfo.InvariantCulture) + ":" + e.Item2.ToString(CultureInfo.InvariantCulture)));
        }
    }
}
