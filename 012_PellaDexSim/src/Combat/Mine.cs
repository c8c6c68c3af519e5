/*
 * Describes a homing mine laid from a minefield structure. Its damage and its starting hit points
 * both equal the field tech's installation strength, and its sensor range is the installation
 * level. Its size and top speed are the same for every mine. Its home point and target are set
 * after it is built.
 */
using PellaDex.Sim.Players;

namespace PellaDex.Sim.Combat;

/// <summary>
/// A homing mine laid from a minefield installation; kept apart from shots.
/// </summary>
public sealed class Mine : BattleObject
{
    public const int Size = 20;

    public const double TopSpeed = 1.25;

    internal Mine(int owner, Structure field, int level)
    {
        Owner = owner;
        Field = field;
        Damage = field.Tech.InstallationStrength;
        HitPoints = field.Tech.InstallationStrength;
        Level = level;
        SensorRange = field.Tech.InstallationLevel;
    }

    public int Owner { get; }

    internal Structure Field { get; }

    public int Damage { get; }

    public int HitPoints { get; internal set; }

    public int Level { get; }

    public double SensorRange { get; }

    public int HomeX { get; internal set; }

    public int HomeY { get; internal set; }

    internal BattleObject? Target { get; set; }
}
