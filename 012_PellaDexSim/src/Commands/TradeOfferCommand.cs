namespace PellaDex.Sim.Commands
{
    /// <summary>
    /// Offers a trade to player <paramref name="Target"/>: <paramref name="Offered"/> is
    /// what the proposer gives, <paramref name="Asked"/> what it asks for in return.
    /// </summary>
    public sealed record TradeOfferCommand(
        int Player,
        int Target,
        TradeTerms Offered,
        TradeTerms Asked
    ) : Command(Player);
}
