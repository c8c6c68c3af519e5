using PellaDex.Sim.Setup;

namespace PellaDex.Sim.Saving;

/// <summary>
/// The game data a saved game refers to instead of writing out: a value found in the game's
/// tables is replaced by where to find it again (a kind and an index).
/// </summary>
internal sealed class SaveTables
{
    private readonly GameTables _tables;
    /// <summary>
    /// Reference equality: only the very instance held in the tables gets a place, and an equal but
    /// separate value is not matched.
    /// </summary>
    private readonly Dictionary<object, (int, int)> _places = new(ReferenceEqualityComparer.Instance);

    public SaveTables(GameTables tables)
    {
        _tables = tables;
        // Kinds: 0 is the tables, 1 is the galaxy names, and 2 to 4 are entries of Species, Techs
        // and Hulls by index. Find must use the same numbers.
        _places[tables] = (0, 0);
        _places[tables.GalaxyNames] = (1, 0);
        for (int i = 0; i < tables.Species.Count; i++)
            _places.TryAdd(tables.Species[i], (2, i));
        for (int i = 0; i < tables.Techs.Count; i++)
            _places.TryAdd(tables.Techs[i], (3, i));
        for (int i = 0; i < tables.Hulls.Count; i++)
            _places.TryAdd(tables.Hulls[i], (4, i));
    }

    public bool TryPlace(object value, out (int Kind, int Index) place) => _places.TryGetValue(value, out place);

    public object Find(int kind, int index) => kind switch
    {
        0 => _tables,
        1 => _tables.GalaxyNames,
        2 => _tables.Species[index],
        3 => _tables.Techs[index],
        4 => _tables.Hulls[index],
        _ => throw new InvalidDataException($"The saved game refers to game data it does not know ({kind})."),
    };
}
