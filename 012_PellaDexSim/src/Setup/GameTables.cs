using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;

namespace PellaDex.Sim.Setup;

public sealed record GameTables(
    IReadOnlyList<Species> Species,
    IReadOnlyList<string> AiNames,
    NameTables GalaxyNames,
    string FleetNameText,
    IReadOnlyList<TechInfo> Techs,
    IReadOnlyList<HullInfo> Hulls,
    IReadOnlyList<string> DesignNames,
    IReadOnlyList<string> ClassNames,
    IReadOnlyList<double> Sin,
    IReadOnlyList<double> Cos,
    IReadOnlyDictionary<int, int> CombatSpriteRows,
    string StolenFleetName,
    string TradedFleetName,
    string AbandonFleetName,
    string TransportName)
{
    /// <summary>
    /// Left empty unless set when the tables are built.
    /// </summary>
    public IReadOnlyDictionary<int, (int Width, int Height)> CombatPictureSizes { get; init; } =
        new Dictionary<int, (int Width, int Height)>();

    public IReadOnlyList<PlanetKind> PlanetKinds { get; set; } = Array.Empty<PlanetKind>();

    public IReadOnlyList<DesignTemplate> Designs { get; set; } = Array.Empty<DesignTemplate>();

    // The index of a tech among the techs of its kind, counted from the kind's first tech.
    public int IndexInKind(TechInfo tech) => OfKind(tech.Kind).TakeWhile(t => t.Id != tech.Id).Count();

    // The technology with this number, which is its index in the table plus one.
    public TechInfo Tech(int id) => Techs[id - 1];

    public IEnumerable<TechInfo> OfKind(int kind) => Techs.Where(t => t.Kind == kind);
}
