namespace PellaDex.Sim.Commands
{
    /// <summary>
    /// Stops the work under way on the given <paramref name="Planet"/>.
    /// </summary>
    public sealed record StopWorkCommand(int Player, int Planet) : Command(Player);
}
