namespace PellaDex.Sim.Commands
{
    /// <summary>
    /// Splits the given <paramref name="Ships"/> out of fleet <paramref name="Fleet"/>
    /// into a new fleet.
    /// </summary>
    public sealed record SplitFleetCommand(int Player, int Fleet, int[] Ships) : Command(Player);
}
