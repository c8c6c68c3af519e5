using PellaDex.Sim.Numerics;
using PellaDex.Sim.Players;

namespace PellaDex.Sim.Combat;

/// <summary>
/// A ship in battle. Speeds are recomputed after each component hit, so a damaged engine
/// slows it from that step on.
/// </summary>
public sealed class BattleShip : BattleObject
{
    public const int Idle = 0;

    public const int Turning = 1;

    public const int Moving = 2;

    public const int Attacking = 3;

    public const int Pursuing = 4;

    public const int Leaving = 8;

    public BattleShip(Design ship, Fleet fleet, int owner)
    {
        Ship = ship;
        Fleet = fleet;
        Owner = owner;
        UpdateSpeeds();
        var f = ship.Targeting;
        // Condition acts as a percentage and the division truncates. Condition 50 with a tech
        // range of 301 gives 150, and no targeting component gives 0.
        SensorRange = f is null ? 0 : f.Condition * f.Tech.SensorRange / 100;
        TargetsTracked = f is null ? 0 : f.Condition * f.Tech.SensorTargets / 100;
    }

    public Design Ship { get; }

    public Fleet Fleet { get; }

    public int Owner { get; }

    public int State { get; internal set; }

    public BattleObject? Target { get; internal set; }

    /// <summary>The model's radius by ship type.</summary>
    public int Radius => "#-F<UU"[Ship.Type];

    /// <summary>sprite = ((facing + 5.625) * 32/360) + 1, rounded and folded into 1 to 32.</summary>
    internal void UpdateSpriteFrame()
    {
        var sprite = X87.ToInt((Facing + 5.625) * (32.0 / 360) + 0.5) + 1;
        // Values above 32 wrap back by 32, so facings near 360 reuse the first frames.
        SpriteFrame = sprite > 32 ? sprite - 32 : sprite;
    }

    public int SpriteFrame { get; private set; } = 1;

    internal List<BattleObject> Tracked { get; } = new();

    internal int LaunchCountdown { get; set; } = 8;

    public bool AutoLaunch { get; internal set; } = true;

    public double TopSpeed { get; private set; }

    public double Handling { get; private set; }

    public double TurnRate { get; private set; }

    public int SensorRange { get; }

    public int TargetsTracked { get; private set; }

    public int WantedHeading { get; internal set; }

    public BattleGoal? Goal { get; internal set; }

    /// <summary>A waypoint steered past an obstacle; the Goal is still the right answer for range.</summary>
    public BattleGoal? Detour { get; internal set; }

    internal int Blocked { get; set; }

    /// <summary>Recomputes the speeds and the tracked-target count after a component was hit.</summary>
    internal void AfterComponentHit()
    {
        // SensorRange is fixed at construction, so only speeds and the tracked-target count follow
        // damage.
        UpdateSpeeds();
        var f = Ship.Targeting;
        TargetsTracked = f is null ? 0 : f.Condition * f.Tech.SensorTargets / 100;
    }

    /// <summary>
    /// TopSpeed is the design's combat speed; Handling is its square root times a factor by
    /// quality and type.
    /// </summary>
    internal void UpdateSpeeds()
    {
        TopSpeed = Ship.CombatSpeed();
        // Five quality entries per type across 30 entries, so Type is 0 to 5 and Quality is 0 to
        // 4. With Quality 2, Type 1 and TopSpeed 4, the index is 7 and Handling is 2 * 1.25 = 2.5.
        Handling = Math.Sqrt(TopSpeed) * Handlings[Ship.Quality + Ship.Type * 5];
        // Type / 2 is an integer division, so types 0 and 1 turn 11.25, types 2 and 3 turn 5.625,
        // and types 4 and 5 turn 3.75.
        TurnRate = 11.25 / (Ship.Type / 2 + 1);
    }

    private static readonly double[] Handlings =
    [
        2, 1.75, 1.5, 1.25, 1, 1.75, 1.5, 1.25, 1, 0.75, 1.5, 1.25, 1, 0.75, 0.5,
        1.1, 1, 0.9, 0.8, 0.7, 0.6, 0.55, 0.5, 0.45, 0.4, 0.6, 0.55, 0.5, 0.45, 0.4,
    ];
}
