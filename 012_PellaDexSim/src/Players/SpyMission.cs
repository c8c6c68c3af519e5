/*
 * Models one player's spy operation against another, with kind and level fixed at creation. Cost
 * is a level multiplier times a kind base cost, and Progress is raised internally until it reaches
 * Cost, when Paid holds. Chance and Preview combine matching level and kind factors, and Preview
 * also prices a mission not yet created.
 */
using PellaDex.Sim.Numerics;

namespace PellaDex.Sim.Players;

/// <summary>A spy operation in progress.</summary>
public sealed class SpyMission
{
    public const int StealShips = 0;
    public const int DestroyShips = 1;
    public const int Sabotage = 2;
    public const int LocateColony = 3;
    public const int TurnAdvisors = 4;
    public const int TurnGovernors = 5;
    public const int Assassinate = 6;
    public const int RevealSystems = 7;
    public const int StealTechs = 8;
    /// <summary>
    /// Count of the kind codes above, 0 through 8.
    /// </summary>
    public const int Kinds = 9;

    /// <summary>Number of mission levels (0..2); higher levels cost more and succeed more often.</summary>
    public const int Levels = 3;

    internal SpyMission(int id, Player owner, Player target, int kind, int level)
    {
        Id = id;
        Owner = owner;
        Target = target;
        Kind = kind;
        Level = level;
        // For example Sabotage at level 2 costs 4.0 × 25.0 = 100.
        Cost = LevelCost(level) * KindCost(kind);
    }

    public int Id { get; }
    public Player Owner { get; }
    public Player Target { get; }
    public int Kind { get; }
    public int Level { get; }
    public double Cost { get; }
    public double Progress { get; internal set; }
    public bool Paid => Progress >= Cost;
    /// <summary>
    /// Truncates toward zero, and a zero cost reports 100.
    /// </summary>
    public int Percent => Cost > 0 ? (int)(Progress / Cost * 100) : 100;

    internal double Chance => LevelChance(Level) * KindChance(Kind);

    /// <summary>Gross spend and success percent for a prospective mission, for the dialog.</summary>
    public static (int gross, int percent) Preview(int kind, int level, bool spy)
    {
        double chance = KindChance(kind) * LevelChance(level);
        if (spy)
        {
            // Doubles the chance when spy is set: StealTechs at level 1 gives 0.2 × 1.5 = 0.3, so
            // 0.6 before scaling to percent.
            chance += chance;
        }

        return ((int)(KindCost(kind) * LevelCost(level)), X87.ToInt(chance * 100.0));
    }

    private static double KindCost(int kind) => kind switch { StealShips or LocateColony or TurnAdvisors => 50.0, DestroyShips or Sabotage => 25.0, TurnGovernors or RevealSystems => 20.0, _ => 30.0 };
    private static double KindChance(int kind) => kind switch { TurnAdvisors or TurnGovernors => 0.1, StealShips or LocateColony or Assassinate => 0.15, DestroyShips or Sabotage or StealTechs => 0.2, _ => 0.25 };
    /// <summary>
    /// Any level other than 0 or 1 gets the top multiplier, so out-of-range levels are priced like
    /// level 2.
    /// </summary>
    private static double LevelCost(int level) => level switch { 0 => 1.0, 1 => 2.0, _ => 4.0 };
    private static double LevelChance(int level) => level switch { 0 => 1.0, 1 => 1.5, _ => 2.0 };

    /// <summary>Folds the mission into a determinism hash.</summary>
    public void AddTo(StateHash hash) => hash.Add(Id).Add(Owner.Index).Add(Target.Index).Add(Kind).Add(Level)
        .Add(Cost).Add(Progress);
}
