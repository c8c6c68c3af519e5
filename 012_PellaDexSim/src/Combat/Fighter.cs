/*
 * Builds a fighter for a carrier's bay from the bay's tech. Speed and hit points come from that
 * tech, and the two weapon slots are looked up through the techById callback. A new fighter starts
 * docked with State 0, which is DockedState, and with Craft 3 and WaypointStep 1. Carrier, State,
 * Link and the waypoint fields are then changed by code in this assembly.
 */
using PellaDex.Sim.Players;

namespace PellaDex.Sim.Combat;

/// <summary>
/// A fighter launched from a carrier's bay.
/// </summary>
public sealed class Fighter : BattleObject
{
    public const int DockedState = 0;

    public const int Returning = 1;

    public const int Attacking = 2;

    public const int Escorting = 3;

    public const int Orphan = 4;

    /// <summary>The reload value of a weapon slot that holds no weapon.</summary>
    internal const int NoWeapon = 9999;

    public int Craft { get; internal set; } = 3;

    public bool Docked { get; internal set; } = true;

    internal int WaypointStep { get; set; } = 1;

    internal Fighter(int owner, TechInfo tech, BattleObject carrier, Component bay, Func<int, TechInfo> techById)
    {
        Owner = owner;
        Tech = tech;
        Carrier = carrier;
        Bay = bay;
        TopSpeed = tech.FighterSpeed;
        // A weapon id of 0 leaves the slot null, and techById is not called for it.
        Weapon1 = tech.FighterWeapon1 == 0 ? null : techById(tech.FighterWeapon1);
        Weapon2 = tech.FighterWeapon2 == 0 ? null : techById(tech.FighterWeapon2);
        // An empty slot's reload is set to NoWeapon, so it still holds a number that a countdown
        // can compare against.
        Reload1 = Weapon1?.Reload ?? NoWeapon;
        Reload2 = Weapon2?.Reload ?? NoWeapon;
        // This is integer division, so a tech figure of 10 gives 3 hit points and anything below 3
        // gives 0. The fighter starts at full health.
        MaxHitPoints = tech.FighterHitPoints / 3;
        HitPoints = MaxHitPoints;
    }

    public int Owner { get; }

    public TechInfo Tech { get; }

    public BattleObject Carrier { get; internal set; }

    internal Component Bay { get; }

    public double TopSpeed { get; }

    internal TechInfo? Weapon1 { get; }

    internal TechInfo? Weapon2 { get; }

    internal int Reload1 { get; set; }

    internal int Reload2 { get; set; }

    public int HitPoints { get; internal set; }

    public int MaxHitPoints { get; }

    internal int Straight { get; set; }

    public int State { get; internal set; }

    public BattleObject? Link { get; internal set; }

    internal int WantedHeading { get; set; }

    internal int WaypointX { get; set; }

    internal int WaypointY { get; set; }

    internal int WaypointIndex { get; set; }
}
