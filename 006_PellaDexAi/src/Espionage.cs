/*
 * Starts at most one espionage mission per turn for the computer. Run returns at once unless the
 * player has espionage points and no mission running. It then alternates PickTarget, which draws
 * random players until one is a rival, and TryStart, which draws a random mission kind and accepts
 * it only under that kind's treaty ceiling and target condition. The loop ends on the first
 * accepted mission, or when no rival exists.
 */
using PellaDex.Sim;
using PellaDex.Sim.Players;

namespace PellaDex.Ai;

internal static class Espionage
{
    private const int DestroyFleets = 0;
    private const int TransferPopulation = 1;
    private const int Blockade = 2;
    private const int Bombard = 3;
    private const int UnturnGovernor = 4;
    private const int TurnGovernor = 5;
    private const int TurnBackFleets = 6;
    private const int BringRebellion = 8;

    /// <summary>
    /// A rival must have a treaty level below Contact, and the level 200 marks no contact and never
    /// counts as a rival.
    /// </summary>
    private const int NoContact = 200;
    private const int Contact = 4;

    /// <summary>
    /// With espionage points to spend and no mission already running, keep
    /// picking a random other living rival and a random mission kind until a
    /// mission is accepted. A kind is accepted only when the treaty with the
    /// target is loose enough and the mission has something to hit.
    /// </summary>
    public static void Run(Game game, Player p)
    {
        if (!(p.EspionagePoints * 10.0 > 0) || 0 < p.Missions.Count)
            return;

        Player? target;
        do
        {
            target = PickTarget(game, p);
            if (target is null)
                return;

            // The mission level is drawn from 0 to 2 before the kind is chosen.
            int level = game.Random.Next(3);
            if (TryStart(game, p, target, level))
                return;
        } while (true);
    }

    private static Player? PickTarget(Game game, Player p)
    {
        // This check is what lets the draw loop below end; with no rival it would never find one.
        if (!game.Players.Any(q => IsRival(p, q)))
            return null;

        Player target;
        do
        {
            target = game.Players[game.Random.Next(game.Players.Count)];
        } while (!IsRival(p, target));

        return target;
    }

    private static bool IsRival(Player p, Player q)
    {
        int level = p.Treaties[q.Index].Level();
        return q != p && !q.Eliminated && level != NoContact && level < Contact;
    }

    private static bool TryStart(Game game, Player p, Player target, int level)
    {
        int treaty = p.Treaties[target.Index].Level();
        // Next(9) yields 0 to 8; 7 has no mission constant and falls to the default, so Run draws
        // a target and a kind again.
        int type = game.Random.Next(9);

        // Harsher missions need a lower treaty level: destroying fleets only at 0 or below,
        // population transfer, blockade, bombardment and turning back fleets at 1 or below, and
        // governor and rebellion missions at 3 or below.
        bool accepted = type switch
        {
            DestroyFleets => target.Fleets.Count > 0 && treaty <= 0,
            TransferPopulation => target.Fleets.Count > 0 && treaty <= 1,
            Blockade or Bombard => target.Colonies.Count > 0 && treaty <= 1,
            UnturnGovernor => treaty <= 3
                              && target.Advisors.Any(a => !a.IsGovernor && a.TurnedBy != p),
            TurnGovernor => treaty <= 3
                              && target.Advisors.Any(a => a.IsGovernor && a.TurnedBy != p),
            TurnBackFleets => treaty <= 1
                              && target.Advisors.Any(a => !a.IsGovernor && a.TurnedBy != p),
            BringRebellion => treaty <= 3,
            _ => false,
        };

        if (accepted)
            game.AddMission(p, target, type, level);

        return accepted;
    }
}
