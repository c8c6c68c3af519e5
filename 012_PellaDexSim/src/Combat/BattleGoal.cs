namespace PellaDex.Sim.Combat;

/// <summary>
/// A ship's goal: either a fixed point or an object that is followed by reference.
/// </summary>
public sealed class BattleGoal
{
    private BattleGoal(double x, double y, BattleObject? target)
    {
        X = x;
        Y = y;
        Target = target;
    }

    /// <summary>
    /// Ignored by Point while Target is set.
    /// </summary>
    public double X { get; internal set; }

    public double Y { get; internal set; }

    /// <summary>The object followed by reference, null for a goal kept to a point.</summary>
    public BattleObject? Target { get; }

    /// <summary>
    /// The target's position when this goal follows one, otherwise <see cref="X"/>, <see cref="Y"/>.
    /// </summary>
    public (double X, double Y) Point => Target is { } target
        ? (target.PosX, target.PosY)
        : (X, Y);

    public static BattleGoal At(int x, int y) => new(x, y, null);

    public static BattleGoal At(double x, double y) => new(x, y, null);

    /// <summary>
    /// X and Y stay 0 here. Point reads the target instead for as long as it is set.
    /// </summary>
    public static BattleGoal Following(BattleObject target) => new(0, 0, target);
}
