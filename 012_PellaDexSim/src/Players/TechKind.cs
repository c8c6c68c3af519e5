namespace PellaDex.Sim.Players;

/// <summary>
/// Names for the kind numbers the technology records store (TechInfo.Kind), by the part a kind plays
/// in a design. The numbers are the records' own, so they keep these exact values.
/// </summary>
public static class TechKind
{
    /// <summary>Planetary improvements, the only negative kind that is built.</summary>
    public const int Improvement = TechInfo.ImprovementKind;
    /// <summary>The colonizer module: what a colony ship carries to found a colony.</summary>
    public const int Fuel = TechInfo.ColonizerKind;
    public const int Drive = TechInfo.StarDriveKind;
    public const int Tactical = TechInfo.TacticalDriveKind;
    public const int Sensor = TechInfo.SensorKind;
    public const int Ecm = TechInfo.EcmKind;
    public const int WeaponBeam = TechInfo.EnergyWeaponKind;
    /// <summary>Projectile weapons, the ones the weapon score weights 1.3.</summary>
    public const int WeaponFireControl = TechInfo.ProjectileKind;
    public const int WeaponMissiles = TechInfo.MissileKind;
    public const int Bomb = TechInfo.PlanetBombKind;
    public const int WeaponPointDefense = TechInfo.AreaWeaponKind;
    /// <summary>The three shield kinds, in the order a design tries them.</summary>
    public const int Shield = TechInfo.ShieldKind, PersonalShield = TechInfo.ScreenKind, HeavyShield = TechInfo.FieldKind;
    /// <summary>Fighters: researched in the space field, carried in fighter bays.</summary>
    public const int FighterBay = TechInfo.FighterKind, Weapon = TechInfo.FighterKind;
    public const int Armor = TechInfo.ArmorKind;
}

/// <summary>The kind of tech a colony plan is made of: the planetary improvements.</summary>
public static class TypeKind
{
    public const int Colony = TechInfo.ImprovementKind;
}

/// <summary>Kinds of structure a colony holds.</summary>
public static class StructureKind
{
    public const int Shipyard = TechInfo.ShipyardKind;
}

/// <summary>
/// Kinds of special a design carries. Kind 4 is the one number the records leave free; a special of
/// that kind rams its target.
/// </summary>
public static class SpecialKind
{
    public const int SuicideAttack = 4;
}

/// <summary>TechInfo.WeaponType: 0 fires at ships, 1 at planets only, 2 (pulse) at both.</summary>
public static class WeaponType
{
    public const int Pulse = 2;
}

/// <summary>The five research fields, by index.</summary>
public enum Field
{
    Colonization = 3,
}

/// <summary>The resources of a colony, by index into Colony.Resources.</summary>
public static class ColonyResource
{
    /// <summary>The population that stands by the colony.</summary>
    public const int Loyalty = 4;
}

/// <summary>Planet classes (Planet.Class).</summary>
public static class PlanetClass
{
    public const int Gas = 5;
}

/// <summary>Advisor roles (Advisor.Role), which are also the skill fields they raise.</summary>
public static class AdvisorRole
{
    public const int Science = 1;
    public const int Production = 2;
    /// <summary>A governor, who counts only at the star it governs.</summary>
    public const int Star = Advisor.GovernorRole;
}

/// <summary>Why a spy mission came to nothing, as the owner's notice Count tells it.</summary>
public enum SpyAborted
{
    /// <summary>The agent was stopped by the target's defence.</summary>
    Damaged,
    /// <summary>The agent was not seen at all and brought no information.</summary>
    Unseen,
}
