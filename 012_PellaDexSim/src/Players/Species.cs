namespace PellaDex.Sim.Players;

/// <summary>One race: a name, a preferred temperature, the atmospheres and traits it gets, and the research levels it starts at</summary>
public sealed record Species(
    int RaceId, string Name, int Picture,
    int PreferredTemperature, int TemperatureTolerance,
    IReadOnlyList<bool> Atmospheres,
    IReadOnlyList<bool> PhysicalTraits, IReadOnlyList<bool> CulturalTraits,
    IReadOnlyList<sbyte> RateModifiers, IReadOnlyList<sbyte> ResearchLevels)
{
    /// <summary>Physical traits</summary>
    public const int Anaerobic = 0, Subterranean = 1,
        Psychic = 2, Predator = 3, Aquatic = 4;
    /// <summary>Cultural traits</summary>
    public const int Warrior = 0, Scientist = 1,
        Politician = 2, Spy = 3, Builder = 4,
        Nomad = 5, Merchant = 6;
    /// <summary>The AkHo build their specials and improvements cheaper.</summary>
    public const int AkHo = Builder;

    /// <summary>Traits by their effect on a race's start and attitudes.</summary>
    public static class Flag
    {
        public const int WarLike = Warrior, ImprovedBio = Scientist, Aerial = Politician,
            Industrious = Builder, ImprovedPropulsion = Nomad, PacifistExpansionist = Merchant;
        /// <summary>Read both as the physical Subterranean and the cultural Scientist.</summary>
        public const int ExpensiveTech = Subterranean;
    }

    /// <summary>
    /// Physical and cultural indices overlap, so a trait constant must go to Has or Is according to
    /// its group.
    /// </summary>
    public bool Has(int physicalTrait) => this.PhysicalTraits[physicalTrait];
    public bool Is(int culturalTrait) => this.CulturalTraits[culturalTrait];
    /// <summary>
    /// An anaerobic race breathes anything. For others, classes outside 0 to 3 return false rather
    /// than indexing the list.
    /// </summary>
    public bool Breathes(int atmosphereClass) => Has(Anaerobic) || atmosphereClass is >= 0 and < 4 && this.Atmospheres[atmosphereClass];
    /// <summary>
    /// A subterranean race tolerates any temperature. Otherwise both bounds are inclusive, so
    /// preferred 50 with tolerance 20 accepts 30 through 70.
    /// </summary>
    public bool Tolerates(int temperature) => Has(Subterranean) ||
        (temperature >= this.PreferredTemperature - this.TemperatureTolerance
         && temperature <= this.PreferredTemperature + this.TemperatureTolerance);
}
