using System.Linq;
using PellaDex.Sim.Players;
using PellaDex.Sim.Setup;

namespace PellaDex.Sim.Commands;

/// <summary>One stack of identical components in a design: <paramref name="Tech"/> id,
/// <paramref name="Mode"/> index, <paramref name="Count"/> of them.</summary>
public sealed record DesignPart(int Tech, int Mode, int Count);

/// <summary>
/// A command-friendly description of a ship <see cref="Design"/>: hull id, quality, name, and its
/// component parts. It lets a player describe a new design and recreates an existing one. Built with
/// <see cref="Of"/> and materialised by the engine (which owns the tech tables).
/// </summary>
public sealed record DesignSpec(int Hull, int Quality, string Name, DesignPart[] Parts)
{
    /// <summary>Capture an existing design as a spec.</summary>
    public static DesignSpec Of(Design design) =>
        new(design.Type, design.Quality, design.Name,
            design.Components.Select(c => new DesignPart(c.Tech.Id, c.Mode, c.Count)).ToArray());

    /// <summary>
    /// Materialise this spec against the tables and owner: the hull and quality first, then each part
    /// added one component at a time through <see cref="Design.Add"/>.
    /// </summary>
    internal Design Build(GameTables tables, Player owner)
    {
        // Hull is used directly as an index into the hull table, so it must be a valid hull id.
        var design = new Design(tables.Hulls[Hull]) { Name = Name, Owner = owner };
        // Quality is set before any component is added.
        design.SetQuality(Quality);
        // A part with Count 3 makes three separate Add calls with the same tech and mode, so a
        // Count of zero or below adds nothing for that part.
        foreach (var part in Parts)
            for (var i = 0; i < part.Count; i++)
                design.Add(tables.Tech(part.Tech), part.Mode);
        return design;
    }
}
