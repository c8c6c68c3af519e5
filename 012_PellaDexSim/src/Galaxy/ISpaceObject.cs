namespace PellaDex.Sim.Galaxy;

/// <summary>
/// An object with a position, and nothing but a position.
/// </summary>
public interface ISpaceObject
{
    /// <summary>
    /// Positions are whole numbers, with no fractional part.
    /// </summary>
    int X { get; }
    int Y { get; }
}
