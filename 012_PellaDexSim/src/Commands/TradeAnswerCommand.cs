namespace PellaDex.Sim.Commands
{
    /// <summary>
    /// The addressee's answer to a pending offer from <paramref name="Proposer"/>.
    /// The proposer's terms are echoed back in <paramref name="Offered"/> and
    /// <paramref name="Asked"/>; <paramref name="Accept"/> tells whether the deal is taken.
    /// </summary>
    public sealed record TradeAnswerCommand(
        int Player,
        int Proposer,
        TradeTerms Offered,
        TradeTerms Asked,
        bool Accept
    ) : Command(Player);
}
