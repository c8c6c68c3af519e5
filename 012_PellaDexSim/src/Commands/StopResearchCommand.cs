namespace PellaDex.Sim.Commands
{
    /// <summary>
    /// Stops the research queued in the given <paramref name="Field"/>.
    /// </summary>
    public sealed record StopResearchCommand(int Player, int Field) : Command(Player);
}
