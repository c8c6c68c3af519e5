using PellaDex.Sim.Numerics;

namespace PellaDex.Sim.Combat;

/// <summary>
/// The common base of everything that moves or can be hit in a battle.
/// </summary>
public abstract class BattleObject
{
    public int Id { get; internal set; }

    public double PosX { get; private set; }

    public double PosY { get; private set; }

    /// <summary>Sets the exact position and the rounded integer position together.</summary>
    internal void SetPosition(double x, double y)
    {
        PosX = x;
        PosY = y;
        // x - -0.5 is x + 0.5, so the integer position is taken from the exact position plus a
        // half. PosX and PosY have private setters, so every move goes through here.
        X = X87.ToInt(x - -0.5);
        Y = X87.ToInt(y - -0.5);
    }

    public int X { get; internal set; }

    public int Y { get; internal set; }

    public double Speed { get; internal set; }

    public int Facing { get; internal set; }

    public bool Dead { get; internal set; }

    internal List<Shot> Incoming { get; } = new();

    internal int DeathSteps { get; set; }

    internal int AimedAt { get; set; }
}
