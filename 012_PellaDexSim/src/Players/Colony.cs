using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Numerics;

namespace PellaDex.Sim.Players;

public sealed class Colony
{
    /// <summary>Resource categories; the per-tech arrays index this way too.</summary>
    public const int Credits = 0;
    public const int ResearchResource = 1;
    public const int Espionage = 2;
    public const int Construction = 3;
    public const int Population = 4;

    /// <summary>Maximum improvements per colony.</summary>
    public const int ImprovementSlots = 50;

    public double[] Resources { get; } = new double[5];

    /// <summary>
    /// Indexed by the resource constants: 10 each for Credits and Construction, zero elsewhere.
    /// </summary>
    public double[] PerPopulation { get; } = [10, 0, 0, 10, 0];

    public double[] Flat { get; } = new double[5];

    public double[] ImprovementUpkeep { get; } = new double[5];

    public List<Structure> Structures { get; } = [];

    internal Colony(Player owner, Planet planet, int star, int improvementSlots = ImprovementSlots)
    {
        // A smaller request is raised to ImprovementSlots, so at least that many slots always
        // exist.
        Improvements = new Improvement[Math.Max(ImprovementSlots, improvementSlots)];
        Owner = owner;
        Planet = planet;
        Star = star;
        // A new colony always starts with one population.
        Resources[Population] = 1;
        // Null because the colony is still being built. Flat is all zeros here anyway.
        MaxPopulation = MaximumPopulation(owner, planet, null);
    }

    public Player Owner { get; }

    public Planet Planet { get; }

    public int Star { get; }

    public int PlanetSlot => Planet.Slot;

    public int MaxPopulation { get; internal set; }

    public double Growth { get; internal set; }

    public double CurrentPopulation => Resources[Population];

    public Improvement?[] Improvements { get; }

    public double Funding { get; internal set; }

    public double ConstructionPoints { get; internal set; }

    public int Plan { get; internal set; }

    public double StructureUpkeep { get; internal set; }

    public bool Destroyed { get; internal set; }

    /// <summary>Planet rating plus two per notch of habitability, times the planet type,
    /// plus the moons times habitability, plus the colony's flat population adjustment,
    /// which applies only once the colony exists.</summary>
    public static int MaximumPopulation(Player player, Planet planet, Colony? colony)
    {
        // The +1 makes the multiplier 1 to 3. For example, Rating 4, Type 2, Moons 1, habitability
        // 2 gives (4 + 4) * 2 + 1 * 2 = 18.
        int habitability = Habitability(player.Species, planet) + 1;
        int max = ((planet.Rating + 2 * habitability) * planet.Type) + (planet.Moons * habitability);
        return colony is null ? max : max + X87.ToInt(colony.Flat[Population]);
    }

    /// <summary>Atmosphere breathed plus temperature tolerated, zero to two.</summary>
    public static int Habitability(Species species, Planet planet)
        => (Breathes(species, planet) ? 1 : 0) + (species.Tolerates(planet.Temperature) ? 1 : 0);

    /// <summary>The committed-atmosphere value overrides the planet's own mark; 3 defers
    /// to the species' first atmosphere preference.</summary>
    public static bool Breathes(Species species, Planet planet) => planet.Breathing switch
    {
        1 => true,
        2 => false,
        3 => species.Has(0),
        _ => species.Breathes(planet.Class),
    };

    /// <summary>
    /// First match in list order, or null when the colony has no structure of that kind.
    /// </summary>
    public Structure? FirstOfKind(int kind)
        => Structures.FirstOrDefault(s => s.Tech.Kind == kind);

    /// <summary>How many units of a kind of structure the colony holds.</summary>
    public int Census(int kind) => Structures.Where(s => s.Tech.Kind == kind).Sum(s => s.Count);

    /// <summary>How far built the first structure of a kind is, or 0 with none.</summary>
    public double DefensePercent(int kind) => FirstOfKind(kind)?.Percent ?? 0;

    /// <summary>How far built the colony's improvement of this tech is, or null with none.</summary>
    public double? ImprovementPercent(TechInfo tech) => Improvements.FirstOrDefault(i => i?.Tech.Id == tech.Id)?.Percent;

    public void AddTo(StateHash hash)
    {
        // The hash depends on this order; reordering these calls changes every hash.
        hash.Add(Star).Add(PlanetSlot).Add(MaxPopulation).Add(Growth).Add(Funding)
            .Add(ConstructionPoints).Add(Plan).Add(StructureUpkeep);
        // Four arrays of five values each, in resource-index order.
        foreach (double value in Resources.Concat(PerPopulation).Concat(Flat)
                     .Concat(ImprovementUpkeep))
        {
            hash.Add(value);
        }

        foreach (var improvement in Improvements)
        {
            // Empty slots still add -1, so each slot keeps its position in the hash.
            hash.Add(improvement?.Built ?? -1);
        }

        // The count goes in first so the variable-length list cannot run into whatever is hashed
        // after it.
        hash.Add(Structures.Count);
        foreach (var structure in Structures)
        {
            structure.AddTo(hash);
        }
    }
}
