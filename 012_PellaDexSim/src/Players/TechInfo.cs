/*
 * Immutable catalog record for one technology or device: its identity, kind and research cost,
 * plus optional init-only stats for drives, weapons, shields, sensors, fighters and installations.
 * A few computed properties derive values from those stats: LookId falls back to Id, Resource
 * picks a resource index, Tracks tests the weapon flag, and ResearchField and DesignSlot map
 * ClassId to small indexes.
 */
namespace PellaDex.Sim.Players;

/// <summary>Static technology/device catalog data.</summary>
public sealed record TechInfo(int Id, int Kind, int ResearchCost)
{
    /// <summary>
    /// Constants compared with Kind; the values are not contiguous and ImprovementKind is negative.
    /// </summary>
    public const int ColonizerKind = 2;
    public const int MinesweeperKind = 3;
    public const int ShipyardKind = 5;
    public const int MissileBaseKind = 7;
    public const int StarDriveKind = 11;
    public const int TacticalDriveKind = 12;
    public const int SensorKind = 13;
    public const int EcmKind = 14;
    public const int EnergyWeaponKind = 15;
    public const int ProjectileKind = 16;
    public const int MissileKind = 17;
    public const int PlanetBombKind = 18;
    public const int AreaWeaponKind = 19;
    public const int ScreenKind = 20;
    public const int ShieldKind = 21;
    public const int FieldKind = 22;
    public const int FighterKind = 23;
    public const int ArmorKind = 24;
    public const int ImprovementKind = -2;
    public const int TrainingBaseKind = 6;
    public const int BattleStationKind = 8;
    public const int FighterBaseKind = 9;
    public const int MineFieldKind = 10;
    /// <summary>
    /// ClassId constants; 6010 yields ResearchField 3 and DesignSlot 7, while 6009 yields field 4
    /// and slot 8.
    /// </summary>
    public const int ImprovementClass = 6010;
    public const int SpecialClass = 6009;

    public int Look { get; init; }
    /// <summary>
    /// A Look of zero falls back to Id, so Id 40 with Look 0 gives 40.
    /// </summary>
    public int LookId => Look != 0 ? Look : Id;
    public int ClassId { get; init; }
    public int Picture { get; init; }
    public int ResearchGroup { get; init; }
    public int Cost { get; init; }
    public int BuildCost { get; init; }
    /// <summary>
    /// Resource reads indexes 0 to 4 of both lists, so each needs at least five entries; the
    /// defaults are all zero.
    /// </summary>
    public IReadOnlyList<double> PerPopulation { get; init; } = [0, 0, 0, 0, 0];
    public IReadOnlyList<double> Flat { get; init; } = [0, 0, 0, 0, 0];
    public int Resource
    {
        get
        {
            // Flat amounts are checked before per-population ones. For example, Flat [0,0,3,0,0]
            // with PerPopulation [1,0,0,0,0] returns 2. If both lists are all zero, the result is
            // 0, the same as a real index 0.
            for (var i = 0; i < 5; i++)
            {
                if (Flat[i] != 0)
                {
                    return i;
                }
            }

            for (var i = 0; i < 5; i++)
            {
                if (PerPopulation[i] != 0)
                {
                    return i;
                }
            }

            return 0;
        }
    }
    public int HitPoints { get; init; }
    public int Size { get; init; }
    public int DriveRating { get; init; }
    public int MaxHullClass { get; init; }
    public int CombatSpeed { get; init; }
    public int DefenseBonus { get; init; }
    public IReadOnlyList<int> Damage { get; init; } = [0, 0, 0, 0];
    public int Reload { get; init; }
    public int WeaponAccuracy { get; init; }
    public int MissileHitPoints { get; init; }
    public int WeaponEffect { get; init; }
    public int ShotSpeed { get; init; }
    /// <summary>
    /// True for any WeaponFlag other than 0xFF, including the default 0.
    /// </summary>
    public bool Tracks => WeaponFlag != 0xFF;
    public int WeaponFlag { get; init; }
    public int WeaponType { get; init; }
    public int ShieldCapacity { get; init; }
    public int ShieldRegeneration { get; init; }
    public int SensorAccuracy { get; init; }
    public int SensorRange { get; init; }
    public int SensorTargets { get; init; }
    public int EcmStrength { get; init; }
    public int ShieldPercent { get; init; }
    public int ArmorHullLimit { get; init; }
    public double StructureMultiplier { get; init; }
    public int FighterWeapon1 { get; init; }
    public int FighterWeapon2 { get; init; }
    public int FighterDefense { get; init; }
    public int FighterHitPoints { get; init; }
    public int FighterSpeed { get; init; }
    public int FighterAccuracy { get; init; }
    public int FighterMissileDefense { get; init; }
    public int InstallationLevel { get; init; }
    public int InstallationStrength { get; init; }
    /// <summary>
    /// Four prerequisite ids, all zero by default.
    /// </summary>
    public IReadOnlyList<int> Prerequisites { get; init; } = [0, 0, 0, 0];

    /// <summary>
    /// ClassIds 6001 to 6004 share field 2; any unlisted id, 6005 included, gives 0.
    /// </summary>
    public int ResearchField => ClassId switch
    {
        6001 or 6002 or 6003 or 6004 => 2,
        6006 or 6008 => 1,
        6007 or 6009 => 4,
        6010 => 3,
        _ => 0
    };

    /// <summary>
    /// Each listed ClassId gets its own slot except 6007 and 6010, which share 7; unknown ids give
    /// 0, the same slot as 6001.
    /// </summary>
    public int DesignSlot => ClassId switch
    {
        6001 => 0,
        6002 => 1,
        6003 => 2,
        6004 => 3,
        6008 => 4,
        6006 => 5,
        6005 => 6,
        6007 or 6010 => 7,
        6009 => 8,
        _ => 0
    };
}
