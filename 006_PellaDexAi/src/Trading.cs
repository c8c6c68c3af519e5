using PellaDex.Sim;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;

namespace PellaDex.Ai;

/// <summary>
/// The admiral's answers to the trade packages other empires send.
/// </summary>
internal static class Trading
{
    private const int PatienceLoss = 10;

    private const int NoPeace = 1;       // treaty levels below this are war
    private const int Share = 3;
    private const int Defense = 6;       // the highest treaty state
    private const double Hated = -20;
    private const double Ally = -50;

    /// <summary>
    /// Everything asked of us, answered: gifts are accepted; trades by their value to us,
    /// our relations and a roll; demands only from a much stronger empire, and as far as
    /// patience allows.
    /// </summary>
    public static void Answer(Game game, Player p)
    {
        foreach (TradePackage package in p.Packages.ToList())
        {
            Player seller = package.Proposer;

            // Gifts are accepted without the veto check.
            if (package.IsGift)
            {
                game.AnswerPackage(package, true);
                continue;
            }

            if (!package.IsDemand)
            {
                // They want something of ours in exchange — accept only if it comes out
                // plenty better than what we put up, adjusted by our feelings and roll.
                TradeHalf theirs = package.Offered, ours = package.Asked;
                double value = game.ShipsValue(ours, seller)
                    + game.PlanetsValue(ours, p) + Game.TechsValue(ours, seller)
                    + Game.CreditsValue(ours) + game.MapValue(ours, p, seller);
                double cost = game.ShipsValue(theirs, p)
                    + game.PlanetsValue(theirs, seller) + Game.TechsValue(theirs, p)
                    + Game.CreditsValue(theirs) + game.MapValue(theirs, seller, p);
                int state = p.Treaties[seller.Index].Level();
                // The score is the Offered total minus the Asked total, plus 20 at levels 1 to 3
                // and plus 50 at levels 4 to 6. At war, or above level 6 as with an unmet empire,
                // the score is 0 and the trade always fails.
                double relationScore = state < NoPeace || state > Defense
                    ? 0
                    : state <= Share ? cost - value - Hated : cost - value - Ally;
                // Subtracting -1.0 adds one, so the roll runs from 1 to 100. With a score of 30,
                // the trade passes on 29 of 100 rolls.
                bool accepts = game.Random.Next(100) - -1.0 < relationScore
                    && !Veto(game, package);
                game.AnswerPackage(package, accepts);
                continue;
            }

            // A demand: give in only to a much stronger empire, and then as patience
            // allows; every demand wears patience down.
            double patience = p.Patience[seller.Index];
            // Patience falls by 10 for every demand, refused or not, but the roll below uses the
            // value from before the drop.
            p.Patience[seller.Index] = patience - PatienceLoss;
            // The demander's average strength must exceed 1.5 times ours before the roll is made
            // at all.
            bool gives = game.AverageStrength(seller) > game.AverageStrength(p) * 1.5
                && game.Random.Next(100) - -1.0 < patience && !Veto(game, package);
            game.AnswerPackage(package, gives);
        }
    }

    /// <summary>
    /// The veto checks: the strength of the ships asked for against the target's fleets,
    /// and the target's colonies asked for against all of its colonies.
    /// </summary>
    private static bool Veto(Game game, TradePackage package)
    {
        Player them = package.Target;

        double asked = 0;
        foreach (int fleetId in package.Asked.Ships)
        {
            Design? ship = game.FindShip(fleetId);
            // Ships that cannot be found add no strength.
            if (ship is not null) asked = ship.Strength(game.Tables.Tech) + asked;
        }
        double theirs = 0;
        foreach (Fleet fleet in them.Fleets) theirs = fleet.Strength + theirs;
        // Veto when the ships asked total more than a quarter of the target's fleet strength.
        if (asked > theirs * 0.25) return true;

        double given = 0;
        foreach (int planetId in package.Asked.Planets)
        {
            Planet? planet = game.FindPlanet(planetId);
            // Only colonies the target still owns count.
            if (planet?.Colony is { } colony && colony.Owner == them)
                given = game.ColonyStrength(colony) + given;
        }
        double all = 0;
        foreach (Colony colony in them.Colonies) all = game.ColonyStrength(colony) + all;
        // With no colonies, both sums are 0 and the package is vetoed.
        return given >= all * 0.1;
    }
}
