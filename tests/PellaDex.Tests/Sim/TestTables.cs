using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;
using PellaDex.Sim.Setup;

namespace PellaDex.Tests.Sim;

/// <summary>
/// The tables the jobs' tests play on: the stand-in data folder's (stubs/StandInData), loaded through
/// GameTablesLoader as the game loads them; and small invented tables built the same way, whose
/// research is cheap enough for computer players to learn techs within a short test. Nothing here is
/// the original game's.
/// </summary>
internal static class TestTables
{
    private static readonly Lazy<GameTables> _loaded = new(() =>
    {
        string folder = Path.Combine(Path.GetTempPath(), "pelladex-sim-tests-" + Environment.ProcessId);
        PellaDex.StandIn.DataFolder.Write(folder);
        var tables = new PellaDex.Host.GameLauncher(folder).Tables;
        // Everything is read by now, so the folder need not outlive the loading.
        Directory.Delete(folder, true);
        return tables;
    });

    /// <summary>The stand-in data folder's tables, written and loaded once per test run.</summary>
    public static GameTables Loaded => _loaded.Value;

    public static GameTables Make()
    {
        var species = Enumerable.Range(0, 9).Select(i =>
        {
            var physical = new bool[5];
            var cultural = new bool[7];
            if (i % 2 == 0) physical[1 + i / 2 % 4] = true; else cultural[i % 7] = true;
            var atmospheres = new bool[4];
            atmospheres[i % 4] = true;
            var levels = new sbyte[5];
            levels[i % 5] = 1;
            return new Species(i + 1, "Race " + i, i, new[] { 160, 130, 100, 70, 40, 10 }[i % 6], new[] { 20, 40, 60 }[i % 3],
                atmospheres, physical, cultural, new sbyte[5], levels);
        }).ToList();

        var techs = new List<TechInfo>();
        TechInfo T(int classId, int kind, int research, int cost, int size, int hp, int prerequisite = 0)
        {
            var t = new TechInfo(techs.Count + 1, kind, research)
            {
                ClassId = classId, Cost = cost, BuildCost = cost, Size = size, HitPoints = hp,
                Prerequisites = [prerequisite, 0, 0, 0],
            };
            techs.Add(t);
            return t;
        }
        void Add(TechInfo t) => techs[t.Id - 1] = t;
        TechInfo Weapon(int kind, int research, int damage, int type) => T(6005, kind, research, 8, 6, 4) with
            { Damage = [damage, damage, damage * 3 / 4, damage / 2], Reload = 7, WeaponAccuracy = 60, WeaponType = type, ShotSpeed = 14 };
        IReadOnlyList<double> Slot(int slot, double value) => Enumerable.Range(0, 5).Select(i => i == slot ? value : 0).ToList();

        // Known from the start (research cost 0).
        Add(T(6001, 11, 0, 10, 10, 5) with { DriveRating = 2, MaxHullClass = 2 });
        Add(T(6008, 24, 0, 5, 5, 4) with { StructureMultiplier = 1.0, ArmorHullLimit = 5 });
        Add(Weapon(15, 0, 4, 0));
        for (int r = 0; r < 5; r++)
            Add(T(6010, -2, 0, 40, 0, 40) with { PerPopulation = Slot(r, 0.5), Flat = Slot(r, r == 3 ? 2 : 0) });
        Add(T(6009, 5, 0, 60, 0, 50) with { InstallationLevel = 1, InstallationStrength = 10 });
        Add(T(6009, 2, 0, 30, 20, 5));
        Add(T(6002, 12, 0, 6, 5, 3) with { CombatSpeed = 2, DefenseBonus = 1 });
        Add(T(6003, 13, 0, 6, 4, 2) with { SensorAccuracy = 3, SensorRange = 500, SensorTargets = 2 });
        // Every colony starts with a shipyard and a missile base (StartingAssets).
        Add(T(6009, 7, 0, 70, 0, 60) with { InstallationLevel = 1, InstallationStrength = 20 });
        // Researched, over the five fields.
        Add(T(6001, 11, 20, 15, 12, 6, 1) with { DriveRating = 4, MaxHullClass = 3 });
        Add(T(6002, 12, 15, 8, 6, 3, 11) with { CombatSpeed = 3, DefenseBonus = 2 });
        Add(T(6004, 14, 30, 10, 5, 2) with { EcmStrength = 3 });
        Add(Weapon(16, 18, 6, 1));
        Add(Weapon(17, 26, 9, 2));
        Add(T(6006, 21, 30, 12, 8, 3) with { ShieldCapacity = 20, ShieldRegeneration = 2, ShieldPercent = 20 });
        Add(T(6008, 24, 24, 8, 6, 4, 2) with { StructureMultiplier = 1.5, ArmorHullLimit = 5 });
        Add(T(6009, 10, 30, 50, 0, 30) with { InstallationLevel = 3, InstallationStrength = 12 });
        for (int r = 0; r < 5; r++)
            Add(T(6010, -2, 18 + r, 60, 0, 60, 4 + r) with { PerPopulation = Slot(r, 1.0) });
        Add(T(6001, 11, 60, 20, 14, 6, 14) with { DriveRating = 7, MaxHullClass = 5 });

        var hulls = new[] { (40, 30, 20), (70, 50, 35), (110, 80, 55), (160, 120, 80), (220, 170, 120), (300, 240, 170) }
            .Select((h, t) => new HullInfo(t, h.Item1, h.Item2, h.Item3)).ToList();
        var sin = Enumerable.Range(0, 360).Select(a => Math.Sin(a * Math.PI / 180)).ToList();
        var cos = Enumerable.Range(0, 360).Select(a => Math.Cos(a * Math.PI / 180)).ToList();
        return new GameTables(species,
            Enumerable.Range(0, 40).Select(i => "Regent " + i).ToList(),
            new NameTables(Enumerable.Range(0, 120).Select(i => "Star " + i).ToList(),
                ["I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X", "XI", "XII"], "Jump "),
            " Fleet ", techs, hulls,
            Enumerable.Range(0, 40).Select(i => "Design " + i).ToList(),
            hulls.Select(h => "Hull" + h.Type).ToList(),
            sin, cos, new Dictionary<int, int>(),
            "Stolen Fleet", "Traded Fleet", "Abandoned Fleet", "Transport");
    }

    /// <summary>A game for one human of the first species and the given number of players in all.</summary>
    public static GameSetup Setup(uint seed, GameTables tables, int players = 4, int stars = 24) =>
        new(seed, stars, players, 3, [new HumanPlayerSetup("Tester", 1, 1, tables.Species[0])]);
}
