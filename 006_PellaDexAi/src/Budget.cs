using PellaDex.Sim;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;

namespace PellaDex.Ai;

/// <summary>
/// Spending checks for the computer: each kind of spending is held to a fixed
/// share of earnings, and every order must fit the income left after the
/// reserve and the ship queues.
/// </summary>
internal sealed class Budget
{
    public const int Defenses = 0;
    public const int Shipyards = 1;
    public const int Training = 2;
    public const int Ships = 3;

    private const int SakkraSpecies = 5;

    /// <summary>
    /// Shares by mode: defences 20%, shipyards 5%, training 1%, ships 74%, and index 4 is zero. The
    /// mode must lie between 0 and 4.
    /// </summary>
    private static readonly double[] _limits = [0.20, 0.05, 0.01, 0.74, 0.00];

    private readonly Game _game;
    private readonly Player _player;

    public Budget(Game game, Player player, double reserve)
    {
        _game = game;
        _player = player;
        Reserve = reserve;
    }

    /// <summary>
    /// The sum of the next improvement's cost over every colony the computer
    /// owns.
    /// </summary>
    public double Reserve { get; }

    public static double ReserveFor(Game game, Player p)
    {
        double total = 0;
        foreach (Colony colony in p.Colonies)
        {
            int id = game.NextImprovementId(colony);
            if (id >= 0)
                total += TechLevels.Cost(game.Tables.Tech(id), p);
        }

        return total;
    }

    /// <summary>
    /// The cost of the first design queued at each shipyard.
    /// </summary>
    public double ShipQueue()
    {
        double total = 0;
        foreach (Colony colony in _player.Colonies)
        {
            Structure? yard = colony.FirstOfKind(TechInfo.ShipyardKind);
            // A null queue makes this test false.
            if (yard is not null && yard.Queue?.Count > 0)
            {
                double cost = yard.Queue[0].Cost;
                // Sakkra pay 80%, so a design costing 50 counts as 40.
                total += _player.Species.Is(SakkraSpecies) ? cost * 0.8 : cost;
            }
        }

        return total;
    }

    /// <summary>
    /// Whether a kind of spending stays under its share of earnings; any other
    /// mode checks funding instead.
    /// </summary>
    public bool Afford(int mode, double extra)
    {
        double earning = Earning();
        double spending = mode switch
        {
            Defenses => _player.StructureUpkeep[2] + extra,
            Shipyards => KindCost(TechInfo.ShipyardKind, _player.StructureUpkeep[0]),
            Training => KindCost(TechInfo.TrainingBaseKind, _player.StructureUpkeep[1]),
            Ships => ShipQueue() + _player.Upkeep + extra,
            _ => _player.Funding * 20,
        };

        // An earning of zero or less always fails. The test is strict: with earning 100, shipyard
        // spending must stay below 5.
        return earning > 0 && spending / earning < _limits[mode];
    }

    private double KindCost(int kind, double buckets)
    {
        int id = _game.BestOfKind(_player, kind);
        // With no tech of the kind, the huge cost makes Afford fail.
        return id >= 0 ? TechLevels.Cost(_game.Tables.Tech(id), _player) + buckets : 9.999999999e8;
    }

    /// <summary>
    /// Whether the best improvement of a kind fits both the defence budget and
    /// the purse.
    /// </summary>
    public bool CanAfford(int kind)
    {
        int id = _game.BestOfKind(_player, kind);
        if (id < 0)
            return false;

        double cost = TechLevels.Cost(_game.Tables.Tech(id), _player);
        // Every kind is checked against the defence share.
        return Afford(Defenses, cost) && Spare(cost);
    }

    public bool Spare(double cost)
    {
        // Example: net income 100, reserve 40 and queued ships 30 leave room for a cost of up to
        // 30.
        return Game.NetIncome(_player) - Reserve - ShipQueue() - cost >= 0;
    }

    private double Earning()
    {
        Player p = _player;
        // Each upkeep entry is a percentage of its spending, so spending 20 at 50 takes off 10.
        return p.Income * 10
             - p.Spending[0] * p.ImprovementUpkeep[1] * 0.01
             - p.Spending[1] * p.ImprovementUpkeep[2] * 0.01
             - p.Spending[2] * p.ImprovementUpkeep[3] * 0.01;
    }

    /// <summary>
    /// The player's net income.
    /// </summary>
    public double Free()
    {
        return Game.NetIncome(_player);
    }
}
