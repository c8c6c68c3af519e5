/*
 * Builds small base and mod folders with TOML under content/ and loads them over a stock star
 * drive and six stock hulls through ContentPack.Load. One test layers a mod over the base and
 * checks the merged techs, hulls, planets and designs. Another feeds entries that are wrong in
 * different ways and checks the exact list of messages and what survives. The last shows that a
 * root with no content folder yields the shared empty pack.
 */
using PellaDex.Data;
using PellaDex.Data.Content;
using PellaDex.Data.Tables;
using PellaDex.Data.Tables.Tech;

namespace PellaDex.Tests.Data;

public class ContentPackTests
{
    /// <summary>
    /// A stock star drive, tech id 1 and class 6001, built from ReaderTests.TechBaseBytes with a
    /// StarDrive tail of 3 and 2, so it reads back as StarDrive(3, 2); it is the tech 1 that the
    /// content files change and copy.
    /// </summary>
    private static readonly TechRecord Drive = TechRecord.Parse(ReaderTests.TechBaseBytes(6001, 1).I32(3).U8(2).ToArray());
    /// <summary>
    /// Six stock hulls, one per type 0 to 5, each with id 2000 + type; type 2, for example, is
    /// Hull(2002, 20, 2, 200), and the mod's cost of 333 turns it into Hull(2002, 20, 2, 333).
    /// </summary>
    private static readonly Hull[] Hulls = [.. Enumerable.Range(0, 6).Select(t => new Hull(2000 + t, 10 * t, t, 100 * t))];

    /// <summary>A mod's content over the base folder's: a tech changed, a new one like it, a hull,
    /// a planet and a design; the mod's change to the same tech lies over the base's.</summary>
    [Fact]
    public void LoadsContentFromEveryRoot()
    {
        using var base_ = new TempFolder();
        using var mod = new TempFolder();
        // The base sets tech 1's research cost to 500 and its rating to 4; the mod's rating 5 lies
        // over the 4, while the cost, which only the base sets, stays.
        base_.Write("content/techs.toml", "[[tech]]\nid = 1\nresearch_cost = 500\nrating = 4\n");
        mod.Write("content/more.toml", """
            [[tech]]
            id = 1
            name = "Warp"
            rating = 5
            [[tech]]
            key = "warp2"
            like = 1
            prerequisites = [1, 0, 0, 0]
            [[hull]]
            type = 2
            name = "Cruiser"
            cost = 333
            [[planet]]
            key = "ice"
            like = 3
            weight = 0.5
            breathable = "none"
            [[design]]
            name = "Scout"
            hull = 1
            parts = [[1, 0, 2]]
            """);
        var errors = new List<string>();

        // Load reads the content folder of each root, applies it over the stock techs and hulls
        // passed in, and adds each problem to errors instead of throwing.
        var pack = ContentPack.Load(new DataFiles(base_.Path, [mod.Path]), [Drive], Hulls, errors);

        Assert.Empty(errors);
        Assert.Equal([1, 2], pack.Techs.Select(t => t.Id));
        // Rating replaces the first StarDrive value, 3 in Drive, and the 2 is kept from the stock
        // record.
        Assert.Equal(("Warp", 500, new StarDrive(5, 2)), (pack.Techs[0].Name, pack.Techs[0].Record.Base.ResearchCost, pack.Techs[0].Record.Details));
        var warp2 = pack.Techs[1];
        // The like = 1 entry copies tech 1 with its changes already applied, so it carries
        // StarDrive(5, 2) and class 6001; it gets id 2 and keeps 1 as its Look.
        Assert.Equal((2, 1, 6001, new StarDrive(5, 2)), (warp2.Record.Base.TechId, warp2.Look, warp2.Record.ClassId, warp2.Record.Details));
        Assert.Equal([1, 0, 0, 0], warp2.Record.Base.Prerequisites);
        Assert.Equal(new HullContent(2, new Hull(2002, 20, 2, 333), "Cruiser"), Assert.Single(pack.Hulls));
        Assert.Equal(new PlanetContent("ice", "ice", 3, 0.5, "none", 0), Assert.Single(pack.Planets));
        Assert.Equal(("Scout", 1, (1, 0, 2)), (pack.Designs[0].Name, pack.Designs[0].Hull, pack.Designs[0].Parts[0]));
    }

    /// <summary>Each entry that cannot be used is left out with its message; the rest loads.</summary>
    [Fact]
    public void ReportsEntriesItCannotUse()
    {
        using var root = new TempFolder();
        string file = root.Write("content/bad.toml", """
            [[tech]]
            research_cost = 1
            [[tech]]
            id = 40
            [[tech]]
            key = "a"
            [[tech]]
            key = "a"
            class = "laser"
            [[tech]]
            key = "b"
            class = "ecm"
            strength = "high"
            [[tech]]
            key = "b"
            class = "ecm"
            look = 1
            colour = 3
            [[tech]]
            key = "b"
            like = 1
            [[hull]]
            type = 6
            [[planet]]
            key = "p"
            like = 5
            [[planet]]
            key = "q"
            like = 1
            breathable = "water"
            [[design]]
            hull = 1
            """);
        root.Write("content/broken.toml", "x = [1,");
        var errors = new List<string>();

        var pack = ContentPack.Load(new DataFiles(root.Path), [Drive], Hulls, errors);

        // Entries are counted from 1 within their kind. Tech 4 may take key "a" because tech 3,
        // which asked for it first, was left out. Tech 6 still loads despite its unknown field, so
        // tech 7's "b" is taken. A file that cannot be parsed at all is named without an entry
        // number.
        Assert.Equal([
            $"{file}, tech 1: a new entry needs a key, a change needs the id of what it changes",
            $"{file}, tech 2: there is no tech 40",
            $"{file}, tech 3: a new tech needs a class or a like",
            $"{file}, tech 4: class must be star_drive, tactical_drive, sensor, ecm, weapon, shield, fighter, armor, special or improvement",
            $"{file}, tech 5: strength must be a whole number.",
            $"{file}, tech 6: there is no field \"colour\"; left as it was",
            $"{file}, tech 7: the key \"b\" is taken",
            $"{file}, hull 1: type must be a hull type, 0 to 5",
            $"{file}, planet 1: like must be an atmosphere class, 0 to 4",
            $"{file}, planet 2: breathable must be like, all, none or anaerobic",
            $"{file}, design 1: a design needs a name",
            $"{Path.Combine(root.Path, "content", "broken.toml")}: Cannot read TOML line 1",
        ], errors);
        // Only tech 6 is kept, and with no strength given it reads back as Ecm(0).
        Assert.Equal(new Ecm(0), Assert.Single(pack.Techs).Record.Details);
    }

    /// <summary>With no content folder in any root, the pack is empty and the stock tables are not read.</summary>
    [Fact]
    public void NoContentIsEmpty()
    {
        using var root = new TempFolder();
        // Called with only the data files and no stock tables, Load returns the shared Empty
        // instance itself, not a new empty pack.
        Assert.Same(ContentPack.Empty, ContentPack.Load(new DataFiles(root.Path), []));
    }
}
