namespace PellaDex.Sim
{
    public sealed partial class Game
    {
    }
}
