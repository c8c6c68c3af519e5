namespace PellaDex.Sim.Players;

/// <summary>The physical and cultural traits by what they do: pass each to Has or Is by its group.</summary>
public static class Scope
{
    public const int Humanoid = Species.Warrior;
    public const int Aggressive = Species.Predator;
    public const int Stealth = Species.Aquatic;
}

public static class SpecialAbility
{
    public const int SpaceFacilities = Species.Nomad;
}

public static class SpeciesTrait
{
    public const int CovertOps = Species.Psychic;
    public const int AlternativeLifeSupport = Species.Anaerobic;
    public const int Stealthy = Species.Spy;
    public const int Mercantile = Species.Merchant;
}

/// <summary>Races named by the cultural trait that sets them apart.</summary>
public static class Race
{
    public const int Maloril = Species.Warrior;
    public const int Mrrshan = Species.Nomad;
}
