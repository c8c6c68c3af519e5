/*
 * Holds one side's record in a battle: the player it stands for, whether the computer plays it,
 * and the kill, counter, structure and strength figures, which outside this assembly can only be
 * read.
 */
namespace PellaDex.Sim.Combat;

/// <summary>
/// One side's commander in a battle, with its strength figures.
/// </summary>
public sealed class Commander
{
    public Commander(int player, bool computer)
    {
        Player = player;
        Computer = computer;
    }

    public int Player { get; }

    public bool Computer { get; internal set; }

    public bool Done { get; internal set; }

    public int Kills { get; internal set; }

    public int Counter { get; internal set; }

    internal int StartMaxStructure { get; set; }

    internal int StartStructure { get; set; }

    internal int StructureNow { get; set; }

    internal int StartStrength { get; set; }

    internal int Strength { get; set; }
}
