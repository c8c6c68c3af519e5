namespace PellaDex.Data.Tables.Tech;

/// <summary>
/// Fighter stats.
/// </summary>
public sealed record Fighter(
    short Speed,
    short Weapon1,
    short Weapon2,
    short Defense,
    short HitPoints,
    short Accuracy,
    short MissileDefense) : TechDetails;

/// <summary>
/// Planetary installation.
/// </summary>
public sealed record Installation(
    int Level,
    int Strength) : TechDetails;

/// <summary>
/// Planetary development bonus, split into per-population and flat bonuses.
/// </summary>
public sealed record PlanetImprovement(
    IReadOnlyList<double> PerPopulation,
    IReadOnlyList<double> Flat) : TechDetails
{
    /// <summary>
    /// Consecutive values from zero through four, usable as positions into PerPopulation and Flat.
    /// Used that way, each list needs at least five entries for Population to be in range, and
    /// inserting a constant between existing ones shifts every later position.
    /// </summary>
    public const int Credits = 0;
    public const int Research = 1;
    public const int Espionage = 2;
    public const int Construction = 3;
    public const int Population = 4;
}

/// <summary>
/// Shield.
/// </summary>
public sealed record Shield(
    int ShieldType,
    int Capacity,
    int Percentereduction,
    byte IsField,
    int Regeneration) : TechDetails;

/// <summary>
/// Ship-mounted weapon.
/// </summary>
public sealed record ShipWeapon(
    int Effect,
    int Secondary,
    IReadOnlyList<short> DamageByRange,
    byte Accuracy,
    int Reload,
    int AreaRadius,
    int Unknown5C,
    byte Unknown60,
    byte Unknown61,
    byte Tracking,
    byte WeaponType) : TechDetails;

/// <summary>
/// Star drive.
/// </summary>
public sealed record StarDrive(
    int Rating,
    byte MaxHullClass) : TechDetails;
