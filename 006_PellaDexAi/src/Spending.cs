using PellaDex.Sim;
using PellaDex.Sim.Numerics;
using PellaDex.Sim.Players;

namespace PellaDex.Ai;

/// <summary>
/// The admiral's money choices — colony funding and the spending shares.
/// </summary>
internal static class Spending
{
    private const int NoPeace = 1;     // treaty levels below this are war
    private const int Unmet = 200;     // treaty level of an empire not met

    private const int Research = 0;
    private const int Forever = 1;
    private const int Shipyards = 2;

    /// <summary>Clear the funding of every colony.</summary>
    public static void ClearFunding(Player p)
    {
        foreach (Colony colony in p.Colonies)
            Game.SetFunding(colony, 0);
    }

    /// <summary>
    /// Fund colony construction while there is money left over — every colony with
    /// something useful to build gets the same share.
    /// </summary>
    public static void Fund(Game game, Player p)
    {
        // Returning here leaves the earlier funding in place.
        if (game.Setup.Difficulty <= 1 || p.Money < 500) return;

        // Only money above 1000 counts, a twentieth of it: 3000 gives 100. Below 1000 the figure
        // is negative, and funding is cleared.
        int money = X87.ToInt((p.Money - 1000) / 20);

        bool war = game.Players.Any(o => o != p && p.Treaties[o.Index].Level() < NoPeace);

        // At war, improvements are not funded, but repairs and busy shipyards still are.
        bool Useful(Colony c)
            => Game.Damaged(c) is not null
                || (c.FirstOfKind(ComponentKind.Shipyard) is { Queue.Count: > 0 })
                || (!war && game.NextImprovementId(c) >= 0);

        int colonies = p.Colonies.Count(Useful);
        if (colonies < 1 || money < 1)
        {
            ClearFunding(p);
            return;
        }

        // This is integer division: 100 over 3 colonies gives 33 each. The share is capped at
        // 2000.
        int funding = money / colonies;
        if (funding > 1999) funding = 2000;
        foreach (Colony colony in p.Colonies)
            Game.SetFunding(colony, Useful(colony) ? funding : 0);
    }

    /// <summary>
    /// The expenditure set-up at the start of a turn: the second share only once another
    /// empire is met, 100% to shipyards, and research while anything is left to research.
    /// </summary>
    public static void SetPercents(Game game, Player p)
    {
        // This is true once any other empire is met, whatever the treaty level.
        bool metAnyone = game.Players.Any(o => o != p && p.Treaties[o.Index].Level() != Unmet);

        Game.SetSpending(p, Forever, metAnyone ? 100 : 0);
        Game.SetSpending(p, Shipyards, 100);
        Game.SetSpending(p, Research, game.AnythingToResearch(p) ? 100 : 0);
    }
}
