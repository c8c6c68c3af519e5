using PellaDex.Sim;
using PellaDex.Sim.Numerics;
using PellaDex.Sim.Players;

namespace PellaDex.Ai;

/// <summary>
/// Treaty diplomacy with the other empires: answer what they propose, cancel what we no
/// longer want, offer what we do.
/// </summary>
internal static class Treaties
{
    private const int Unmet = 200;     // treaty level of an empire not met

    // The state of one treaty slot.
    private const int None = 0;
    private const int Agreed = 1;
    private const int Proposed = 2;
    private const int Asked = 3;

    /// <summary>Lowest relations score to accept each state.</summary>
    private static readonly double[] _thresholds = [double.NaN, -1, 0, 74, 99, 144, 174];

    /// <summary>
    /// One diplomacy round for a living empire: treaties answered, trade packages answered,
    /// treaties cancelled, treaties offered.
    /// </summary>
    public static void Run(Game game, Player p, int period)
    {
        if (p.Eliminated) return;
        Answer(game, p);
        Trading.Answer(game, p);
        Cancel(game, p);
        Offer(game, p, period);
    }

    /// <summary>
    /// The score must be strictly above the threshold, and only states 1 to 6 qualify. A proposal
    /// of state 0 is therefore always refused.
    /// </summary>
    private static bool Accepts(Player p, int other, int state)
        => state is >= 1 and <= 6 && p.RelationScores[other] > _thresholds[state];

    /// <summary>The wanted state with this empire.</summary>
    private static int Wanted(Player p, int other)
    {
        double score = p.RelationScores[other];
        for (int state = 1; state <= 6; state++)
            if (score <= _thresholds[state]) return state - 1;
        return 6;
    }

    /// <summary>
    /// For each empire with a treaty proposal waiting on us: accept it if our relations
    /// score passes the state's threshold, else reject.
    /// </summary>
    private static void Answer(Game game, Player p)
    {
        foreach (Player other in game.Players.ToList())
        {
            if (other == p) continue;
            for (int state = 0; state < 7; state++)
                if (p.Treaties[other.Index].Slot(state) == Asked)
                    game.ReplyTreaty(p, other, state, Accepts(p, other.Index, state) ? 1 : 0);
        }
    }

    /// <summary>
    /// Back down from the states the score no longer supports: pending proposals get
    /// rejected, agreed states get cancelled down to whatever the score still allows.
    /// </summary>
    private static void Cancel(Game game, Player p)
    {
        foreach (Player other in game.Players.ToList())
        {
            if (other == p || p.Treaties[other.Index].Level() == Unmet) continue;
            int wanted = Wanted(p, other.Index);
            // This walks down from 6 to just above the wanted state, so nothing happens when 6 is
            // wanted.
            for (int state = 6; state > wanted; state--)
            {
                int current = p.Treaties[other.Index].Slot(state);
                if (current == Proposed)
                {
                    game.ReplyTreaty(p, other, state, 0);
                }
                else if (current == Agreed)
                {
                    // An agreed state 4 is ended by replying 1 on slot 1, and an agreed state 1 by
                    // replying 1 on slot 0.
                    if (state == 4) game.ReplyTreaty(p, other, 1, 1);
                    else if (state == 1) game.ReplyTreaty(p, other, 0, 1);
                    else game.ReplyTreaty(p, other, state, 0);
                }
            }
        }
    }

    /// <summary>
    /// Propose the lowest wanted state not yet held — to another AI always, to a human only
    /// by a chance that depends on <paramref name="period"/>. A pending proposal stops it,
    /// and states below 4 are proposed only while state 4 is still open.
    /// </summary>
    private static void Offer(Game game, Player p, int period)
    {
        foreach (Player other in game.Players.ToList())
        {
            if (other == p || other.Eliminated || p.Treaties[other.Index].Level() == Unmet) continue;

            int chance = 1000;            // value in tenths of a percent
            if (!other.IsAi)
                chance = X87.ToInt(100.0 / (400 / period * 5.0) * 10);
            // Next(1000) + 1 runs from 1 to 1000, so a chance of 1000 always passes.
            if (game.Random.Next(1000) + 1 > chance) continue;

            Treaty treaty = p.Treaties[other.Index];
            int wanted = Wanted(p, other.Index);
            for (int state = 1; state <= wanted; state++)
            {
                int current = treaty.Slot(state);
                // A pending proposal at any lower state stops offers to this empire for the round.
                if (current == Proposed) break;
                if (current != None) continue;
                // States below 4 are offered only while slot 4 is empty; states 4 and above are
                // offered regardless.
                if (state >= 4 || treaty.Slot(4) == None)
                {
                    game.OfferTreaty(p, other, state);
                    break;
                }
            }
        }
    }
}
