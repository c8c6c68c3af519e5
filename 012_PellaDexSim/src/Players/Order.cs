namespace PellaDex.Sim.Players;
using PellaDex.Sim.Galaxy;

/// <summary>Where a fleet is going: an object tracked live, or a fixed point</summary>
public sealed class Order
{
    public ISpaceObject? Target { get; }
    /// <summary>
    /// A tracked target is read live each time. The stored point is used only when there is no
    /// target.
    /// </summary>
    public (int X, int Y) Position => Target is { } t ? (t.X, t.Y) : (this.x, this.y);
    int x, y;

    /// <summary>
    /// The -1, -1 point is never read while Target is set.
    /// </summary>
    public static Order To(ISpaceObject target) => new(target, -1, -1);
    public static Order ToPoint(int x, int y) => new(null, x, y);
    public Order(ISpaceObject? target, int x, int y) { this.x = x; this.y = y; Target = target; }
}
