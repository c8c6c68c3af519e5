using PellaDex.Sim.Numerics;
using PellaDex.Sim.Players;

namespace PellaDex.Sim.Combat;

/// <summary>
/// A shot from a powered weapon, or the missile carrying a guided one.
/// </summary>
public sealed class Shot : BattleObject
{
    /// <summary>
    /// Degrees a second.
    /// </summary>
    public const double MissileTurnRate = 5.0;
    /// <summary>
    /// Per second.
    /// </summary>
    public const double Acceleration = 0.50;

    public Shot(int owner, TechInfo tech, bool pointDefense)
    {
        Owner = owner;
        Tech = tech;
        PointDefense = pointDefense;
        TopSpeed = tech.ShotSpeed;
        MissileHitPoints = tech.MissileHitPoints;
    }

    public int Owner { get; }
    public TechInfo Tech { get; }
    /// <summary>True does no damage beyond 350, or beyond 650 above full power.</summary>
    public bool PointDefense { get; }
    public bool Tracking => Tech.Tracks;
    public double TopSpeed { get; }

    public BattleGoal Goal { get; internal set; }
    public BattleObject? Target { get; internal set; }
    /// <summary>How far it has flown.</summary>
    public double Flown { get; internal set; }
    public int MissileHitPoints { get; internal set; }
    public int Accuracy { get; internal set; }
    public int Rounds { get; internal set; }
    /// <summary>Percent of full power in this shot.</summary>
    public int Power { get; internal set; }
    public int SpreadGroup { get; internal set; }
    public bool Missed { get; internal set; }

    /// <summary>
    /// What one round should do, at the range it has flown so far.
    /// </summary>
    public int RoundDamage()
    {
        // Power is a percentage, so 150 scales damage by 1.5 and 100 leaves it unchanged.
        double modifier = Power * 0.01;
        double range = Flown;
        int band;
        // Above full power the range limits grow from 300/500/750/1500 to 500/1000/1500/2000.
        if (Power <= 100)
        {
            // Point defense is cut off before the band test, so it does nothing past 350 though
            // band 1 reaches 500.
            if (PointDefense && range > 350) return 0;
            band = range <= 300 ? 0 : range <= 500 ? 1 : range <= 750 ? 2
                : range <= 1500 ? 3 : -1;
        }
        else
        {
            if (PointDefense && range > 650) return 0;
            band = range <= 500 ? 0 : range <= 1000 ? 1 : range <= 1500 ? 2
                : range <= 2000 ? 3 : -1;
        }
        // Band -1 means past the last limit and gives 0; otherwise the band indexes Tech.Damage,
        // which needs four entries.
        return band < 0 ? 0 : X87.ToInt(Tech.Damage[band] * modifier);
    }
}
