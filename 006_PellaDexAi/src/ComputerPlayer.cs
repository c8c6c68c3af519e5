using PellaDex.Sim;
using PellaDex.Sim.Players;

namespace PellaDex.Ai;

/// <summary>
/// The computer player. Once per turn it runs an ordered pass: advisors,
/// treaties, building, colony ships, warship building, espionage, fleets,
/// then funding and percentages.
/// </summary>
public sealed class ComputerPlayer : IComputerPlayer
{
    public void Think(Game game, Player player, int period)
    {
        // The reserve is fixed from the colonies as they stand at the start of the turn.
        Budget budget = new(game, player, Budget.ReserveFor(game, player));

        Advisors.Run(game, player);
        Treaties.Run(game, player, period);

        // Funding starts from zero every turn; the pass at the end sets it
        // again.
        Spending.ClearFunding(player);

        Building.Run(game, player, budget);
        // Colonizing comes before Send, which stops every colony fleet that is not retreating.
        ColonyShips.Colonize(game, player);
        ColonyShips.Send(game, player);
        ShipBuilding.Run(game, player, budget, game.Setup.Difficulty);
        Espionage.Run(game, player);
        WarFleets.Run(game, player);

        Spending.Fund(game, player);
        Spending.SetPercents(game, player);
    }
}
