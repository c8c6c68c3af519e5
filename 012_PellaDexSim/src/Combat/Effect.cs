namespace PellaDex.Sim.Combat;

/// <summary>
/// A visual effect in battle, optionally following an object with a fixed offset.
/// </summary>
public sealed class Effect : BattleObject
{
    /// <summary>
    /// Kind and Life are fixed at creation; Age is the only counter that changes.
    /// </summary>
    public Effect(int kind, int life)
    {
        Kind = kind;
        Life = life;
    }

    public int Kind { get; }

    public int Age { get; internal set; }

    public int Life { get; }

    public BattleObject? Follow { get; internal set; }

    public int OffsetX { get; internal set; }

    public int OffsetY { get; internal set; }
}
