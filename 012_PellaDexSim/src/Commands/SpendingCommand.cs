namespace PellaDex.Sim.Commands
{
    /// <summary>
    /// Adjusts a player's spending allocation: <paramref name="Field"/> selects the
    /// spending field and <paramref name="Value"/> is the amount set for it.
    /// </summary>
    public sealed record SpendingCommand(int Player, int Field, double Value) : Command(Player);
}
