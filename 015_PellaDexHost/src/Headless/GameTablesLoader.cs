/*
 * Builds the game tables from the game's resource files and lays a content pack over them. Both
 * public Load overloads only choose how a resource name becomes a path, then share one loader that
 * reads the string and game-data resources, parses races, technologies and hulls, applies content
 * overrides, and assembles one GameTables. ToSpecies and ToTech turn parsed records into the
 * simulation's types; ToSpecies is also used by DedicatedServer.MakeGame for a member's custom
 * species.
 */
using PellaDex.Data;
using PellaDex.Data.Content;
using PellaDex.Data.Resources;
using PellaDex.Data.Tables;
using PellaDex.Data.Tables.Tech;
using PellaDex.Data.Text;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;
using PellaDex.Sim.Setup;

namespace PellaDex.Host.Headless;

/// <summary>
///     The real game's tables, read from the game's own data files: the
///     species, the string lists, the technologies and the hulls. Races and
///     strings come from GameData and StrData, technologies from TechData,
///     hulls from HullData; the content pack's additions and overrides go on top.
/// </summary>
static class GameTablesLoader
{
    /// <summary>
    /// Hull records are read for types 0 through 5, at resource ids 2000 through 2005.
    /// </summary>
    const int HullTypes = 6;

    /// <param name="directions">The Sin and Cos tables.</param>
    public static GameTables Load(string dataFolder, DirectionTables directions, CombatSprites combatSprites)
        => Load(name => Path.Combine(dataFolder, name), directions, combatSprites);

    /// <summary>
    ///     The same tables from the data folder's original/Data files, with the
    ///     content pack's additions and overrides laid over them.
    /// </summary>
    public static GameTables Load(DataFiles files, DirectionTables directions, CombatSprites combatSprites, System.Collections.Generic.ICollection<string>? errors = null)
        => Load(name => files.Path("original", "Data", name), directions, combatSprites, files, errors ?? new System.Collections.Generic.List<string>());

    /// <summary>
    /// The file function maps a resource name to its path; files is null on the plain-folder path,
    /// which means no content pack is loaded.
    /// </summary>
    static GameTables Load(Func<string, string> file, DirectionTables directions, CombatSprites combatSprites, DataFiles? files = null, System.Collections.Generic.ICollection<string>? errors = null)
    {
        // The string resource is loaded first because LoadList reads from it, and each LoadList
        // call parses its list again.
        var strings = ResourceFile.Load(file("StrData"));
        var gameData = ResourceFile.Load(file("GameData"));
        IReadOnlyList<string> LoadList(int id) => StringList.Parse(strings.Get(ResourceType.StringList, id).Span);

        // Each race entry is parsed with two string-list entries passed alongside its bytes, then
        // copied into a Species.
        var species = gameData.Entries(ResourceType.Race)
            .Select(e => RaceTemplate.Parse(gameData.Get(ResourceType.Race, e.Id).Span, LoadList(100)[3], LoadList(85)[0]))
            .Select(ToSpecies).ToList();

        var techFile = ResourceFile.Load(file("TechData"));
        var tech = techFile.Entries(ResourceType.Tech)
            .Select(e => TechRecord.Parse(techFile.Get(ResourceType.Tech, e.Id).Span)).ToList();

        var hullFile = ResourceFile.Load(file("HullData"));
        var hulls = Enumerable.Range(0, HullTypes)
            .Select(t => Hull.Parse(2000 + t, hullFile.Get(ResourceType.Hull, 2000 + t).Span)).ToList();
        // The hull names are one list in the string resource, in hull-type order.
        var hullNames = LoadList(20005).ToList();

        // Content errors go into the caller's collection, or into a throwaway list when none was
        // given.
        var content = files is null ? ContentPack.Empty : ContentPack.Load(files, tech, hulls, errors ?? []);
        // A content tech with an existing id replaces that record; a new id is added at the end.
        var looks = new Dictionary<int, int>();
        // Content tech ids are one-based: with 200 loaded records, id 5 replaces index 4 and id
        // 201 is appended; the look is recorded for every content tech either way.
        foreach (var t in content.Techs) { if (t.Id <= tech.Count) tech[t.Id - 1] = t.Record; else tech.Add(t.Record); looks[t.Id] = t.Look; }
        // A hull override replaces the record at its type index, so the type must be 0 to 5; its
        // name is replaced only when one is given and the name list reaches that index.
        foreach (var h in content.Hulls) { hulls[h.Type] = h.Record; if (h.Name is not null && h.Type < hullNames.Count) hullNames[h.Type] = h.Name; }
        // Look stays 0 unless the content gave a look for this tech id that differs from the id
        // itself.
        var techs = tech.Select((r, i) => ToTech(r) with { Look = looks.TryGetValue(r.Base.TechId, out int look) && look != r.Base.TechId ? look : 0 }).ToList();
        // The hull info keeps each hull's list position as its type.
        var techHulls = hulls.Select((h, t) => new HullInfo(t, h.Structure, h.Capacity, h.Cost)).ToList();

        var result = new GameTables(
            species,
            LoadList(46000),
            new NameTables(LoadList(1000), LoadList(111), LoadList(110)[2]),
            LoadList(108)[10],
            techs, techHulls, LoadList(26000), hullNames,
            directions.Sin, directions.Cos, combatSprites.Rows,
            LoadList(112)[6], LoadList(82)[7], LoadList(82)[6], LoadList(100)[2])
        { CombatPictureSizes = combatSprites.Sizes };
        // Planet kinds come only from the content pack, so without one the list is empty; an
        // unknown breathing rule becomes 0.
        var kinds = new List<PlanetKind>(); kinds.AddRange(content.Planets.Select(p => new PlanetKind(p.Key, p.Name, p.Like, p.Weight, Breathing(p.Breathable), p.RatingBonus)));
        result.PlanetKinds = kinds;
        // Designs, like planet kinds, come only from the content pack and are set after
        // construction.
        var designs = new List<DesignTemplate>(); designs.AddRange(content.Designs.Select(d => new DesignTemplate(d.Name, d.Hull, d.Quality, d.Parts)));
        result.Designs = designs;
        return result;
    }

    /// <summary>The asset's breathing rule as the game's breathing code.</summary>
    static int Breathing(string rule) => rule switch { "all" => 1, "none" => 2, "anaerobic" => 3, _ => 0 };

    /// <summary>
    /// A field-for-field copy of the parsed race template into the simulation's species.
    /// </summary>
    public static Species ToSpecies(RaceTemplate r) =>
        new(r.RaceId, r.Name, r.Picture, r.PreferredTemperature, r.TemperatureTolerance,
            r.Atmospheres, r.PhysicalTraits, r.CulturalTraits, r.RateModifiers, r.ResearchLevels);

    /// <summary>
    /// The common fields are set from the record's base for every tech, and the switch below then
    /// adds the fields of its detail kind.
    /// </summary>
    static TechInfo ToTech(TechRecord record)
    {
        TechBase b = record.Base;
        var info = new TechInfo(b.TechId, b.Kind, b.ResearchCost)
        {
            ClassId = record.ClassId, Picture = b.Picture, ResearchGroup = b.ResearchGroup,
            Cost = b.Cost, BuildCost = b.BuildCost, Prerequisites = b.Prerequisites,
            HitPoints = b.HitPoints, Size = b.Size,
        };
        // Each detail type adds only its own fields; an unrecognised detail keeps just the common
        // ones, weapon damage is widened to int per range, and ShotSpeed is twice Unknown5C.
        return record.Details switch
        {
            StarDrive d => info with { DriveRating = d.Rating, MaxHullClass = d.MaxHullClass },
            TacticalDrive d => info with { CombatSpeed = d.CombatSpeed, DefenseBonus = d.DefenseBonus },
            ShipWeapon w => info with
            {
                WeaponEffect = w.Effect, Damage = [..w.DamageByRange.Select(x => (int)x)],
                Reload = w.Reload, WeaponType = w.WeaponType, WeaponFlag = w.Tracking,
                WeaponAccuracy = w.Accuracy, MissileHitPoints = w.Secondary,
                ShotSpeed = w.Unknown5C * 2,
            },
            Shield s => info with { ShieldCapacity = s.Capacity, ShieldPercent = s.Percentereduction, ShieldRegeneration = s.Regeneration },
            TargetingSensor s => info with { SensorAccuracy = s.AccuracyBonus, SensorRange = s.Range, SensorTargets = s.TargetsTracked },
            Ecm s => info with { EcmStrength = s.Strength },
            Armor a => info with { StructureMultiplier = a.StructureMultiplier, ArmorHullLimit = a.MaxHullClass },
            Installation s => info with { InstallationLevel = s.Level, InstallationStrength = s.Strength },
            PlanetImprovement p => info with { PerPopulation = p.PerPopulation, Flat = p.Flat },
            Fighter f => info with
            {
                FighterWeapon1 = f.Weapon1, FighterWeapon2 = f.Weapon2, FighterDefense = f.Defense,
                FighterHitPoints = f.HitPoints, FighterSpeed = f.Speed, FighterAccuracy = f.Accuracy,
                FighterMissileDefense = f.MissileDefense,
            },
            _ => info,
        };
    }
}
