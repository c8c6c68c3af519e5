namespace PellaDex.Sim.Galaxy;

/// <summary>
/// A wormhole gate — one end of a
/// wormhole, shown in a star's system view. Linked ends lead to the
/// wormhole's partner gate in another system.
/// </summary>
public sealed class Wormhole(int objectId, int animationFrame, int star) : ISpaceObject
{
    public int ObjectId { get; } = objectId;
    public int AnimationFrame { get; } = animationFrame;

    /// <summary>Owning star's index.</summary>
    public int Star { get; } = star;

    /// <summary>
    /// Null until linked. Universe.Search assumes every gate has one.
    /// </summary>
    public Wormhole? Partner { get; internal set; }

    /// <remarks>
    /// Empty until the generator links the wormhole and names it after the
    /// far end's star.
    /// </remarks>
    public string Name { get; internal set; } = "";

    /// <summary>
    /// Set by placement, 175 pixels from the system centre toward the far star.
    /// </summary>
    public int X { get; internal set; }

    public int Y { get; internal set; }

    public bool Known { get; internal set; }
}
