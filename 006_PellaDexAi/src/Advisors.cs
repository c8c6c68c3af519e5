using PellaDex.Sim;
using PellaDex.Sim.Players;
using PellaDex.Sim.Setup;

namespace PellaDex.Ai;

/// <summary>
/// Advisor assignment: the computer replaces any governor whose ratings sum
/// below zero with a newly created adviser. Then each of the four posts goes
/// to the governor rated highest for it, unless the current holder rates at
/// least as well.
/// </summary>
internal static class Advisors
{
    public static void Run(Game game, Player p)
    {
        ReplaceTurnedGovernors(game, p);

        // Removing from p.Advisors while enumerating it would throw, so each replacement breaks
        // out and the scan restarts until a full pass replaces no one.
        for (int field = 0; field < 4; field++)
            Assign(game, p, field);
    }

    private static void ReplaceTurnedGovernors(Game game, Player p)
    {
        bool replaced = true;
        while (replaced)
        {
            replaced = false;
            foreach (Advisor adviser in p.Advisors)
            {
                if (!adviser.IsGovernor)
                    continue;

                double total = 0;
                for (int field = 0; field < 4; field++)
                    total += adviser.Value(field);

                if (total < 0)
                {
                    p.Advisors.Remove(adviser);
                    p.Advisors.Insert(0, PlayerCreation.NewAdvisor(game, p, 5, adviser.Star));
                    replaced = true;
                    break;
                }
            }
        }
    }

    private static void Assign(Game game, Player p, int field)
    {
        Advisor? best = null;
        double bestValue = -9999.9;
        foreach (Advisor adviser in p.Advisors)
        {
            // With <=, ties go to the adviser later in the list.
            if (adviser.IsGovernor && bestValue <= adviser.Value(field))
            {
                bestValue = adviser.Value(field);
                best = adviser;
            }
        }

        if (best is null)
            return;

        Advisor? current = p.Advisors.FirstOrDefault(a => a.Role == field && a.Star == -1);
        // A tie keeps the current holder in post.
        if (current is not null && best.Value(field) <= current.Value(field))
            return;

        game.AppointGovernor(p, best.Id, field);
    }
}
