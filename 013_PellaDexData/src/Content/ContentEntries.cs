using PellaDex.Data.Tables;
using PellaDex.Data.Tables.Tech;

namespace PellaDex.Data.Content;

/// <summary>A technology the content adds or changes: its record, the tech whose picture and text
/// it borrows (<paramref name="Look"/>, its own id when it borrows none), and the name and
/// description it gives, if any.</summary>
public sealed record TechContent(int Id, TechRecord Record, int Look, string? Name, string? Description);

/// <summary>A hull type (0 to 5) the content changes, and the class name it gives, if any.</summary>
public sealed record HullContent(int Type, Hull Record, string? Name);

/// <summary>A kind of planet the content adds: the atmosphere class it is like (0 to 4), how often
/// it turns up, who breathes on it (like, all, none or anaerobic) and its rating bonus.</summary>
public sealed record PlanetContent(string Key, string Name, int Like, double Weight, string Breathable, int RatingBonus);

/// <summary>A ship design the content adds: parts are (tech, slot, count).</summary>
public sealed record DesignContent(string Name, int Hull, int Quality, IReadOnlyList<(int Tech, int Slot, int Count)> Parts);
