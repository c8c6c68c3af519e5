// Writes stand-ins for the original game's proprietary files: the invented content of the
// stand-in game tables (string lists, species, technologies, hulls). Nothing here is the
// original game's text or numbers.
using PellaDex.Data.Tables;

namespace PellaDex.StandIn;

/// <summary>The small invented content the stand-in tables hold.</summary>
public static class Content
{
    /// <summary>The stand-in's entries count this many per list unless a list says otherwise.</summary>
    private const int DefaultEntries = 40;

    public static readonly string[] SpeciesNames =
        ["Ardeni", "Belost", "Corvane", "Dulmari", "Eskari", "Fennid", "Gorvath", "Hessel", "Ilyani"];

    /// <summary>
    /// Nine species within the ten-point budget: each gets one physical or cultural trait and a
    /// research leaning, so they differ in the fields the simulation reads.
    /// </summary>
    public static IReadOnlyList<RaceTemplate> Species()
    {
        int[] temperatures = [160, 130, 100, 70, 40, 10];
        int[] tolerances = [20, 40, 60];
        var list = new List<RaceTemplate>();
        for (int i = 0; i < SpeciesNames.Length; i++)
        {
            var atmospheres = new bool[4];
            atmospheres[i % 4] = true;
            var physical = new bool[5];
            var cultural = new bool[7];
            if (i % 2 == 0) physical[1 + i / 2 % 4] = true; else cultural[i % 7] = true;
            var rates = new sbyte[5];
            rates[i % 5] = 1;
            var levels = new sbyte[5];
            levels[i % 5] = 1;
            levels[(i + 2) % 5] = -1;
            list.Add(new RaceTemplate(i + 1, SpeciesNames[i], $"The {SpeciesNames[i]}, an invented stand-in species.",
                i % 18, temperatures[i % 6], tolerances[i % 3], atmospheres, physical, cultural, rates, levels));
        }
        return list;
    }

    /// <summary>One invented technology: its record's class, kind, field of study and figures.</summary>
    public sealed record TechSpec(int ClassId, int Kind, string Name, int ResearchCost, int Cost, int BuildCost,
        int Size, int HitPoints, int Prerequisite, Action<Bytes> Details);

    private static Action<Bytes> Improvement(int slot, double perPopulation, double flat) => b =>
    {
        // Five pairs, the gigantic value then the normal one at each index.
        for (int i = 0; i < 5; i++) b.F64(i == slot ? perPopulation : 0).F64(i == slot ? flat : 0);
    };

    private static Action<Bytes> Weapon(int damage, int type) => b =>
        b.I32(1).I32(0).I16(damage).I16(damage).I16(damage * 3 / 4).I16(damage / 2).U8(60)
            .I32(20).I32(0).I32(7).U8(0).U8(0).U8(0).U8(type);

    private static Action<Bytes> Installation(int level, int strength) => b => b.I32(level).I32(strength);

    /// <summary>
    /// The technologies, in id order (id = position + 1). Those with research cost 0 are known from
    /// the start; each kind TechKinds names has at least one, and each of the five fields has
    /// something to research. None has zero hit points: a component's condition divides by them.
    /// </summary>
    public static IReadOnlyList<TechSpec> Techs() =>
    [
        // 1-3: what a computer player is handed at the start; the rest of cost 0 every player
        // knows from the start (a shipyard and a missile base among them, which the home colony
        // is given).
        new(6001, 11, "Ion Drive", 0, 10, 10, 10, 5, 0, b => b.I32(2).U8(2)),
        new(6008, 24, "Plate Armor", 0, 5, 5, 5, 8, 0, b => b.U8(5).F64(1.0)),
        new(6005, 15, "Pulse Laser", 0, 8, 8, 6, 4, 0, Weapon(4, 0)),
        new(6010, -2, "Farm Domes", 0, 40, 40, 0, 1, 0, Improvement(4, 0.5, 0)),
        new(6010, -2, "Trade Hall", 0, 40, 40, 0, 1, 0, Improvement(0, 0.5, 0)),
        new(6010, -2, "Laboratory", 0, 40, 40, 0, 1, 0, Improvement(1, 0.5, 0)),
        new(6010, -2, "Listening Post", 0, 40, 40, 0, 1, 0, Improvement(2, 0.5, 0)),
        new(6010, -2, "Foundry", 0, 40, 40, 0, 1, 0, Improvement(3, 0.5, 2)),
        new(6009, 5, "Orbital Yard", 0, 60, 60, 0, 50, 0, Installation(1, 10)),
        new(6009, 2, "Colony Pod", 0, 30, 30, 20, 5, 0, Installation(1, 0)),
        new(6002, 12, "Thrusters", 0, 6, 6, 5, 3, 0, b => b.I32(2).I16(1)),
        new(6003, 13, "Scanner", 0, 6, 6, 4, 2, 0, b => b.I16(3).I16(5).I16(2)),
        // 13 on: what there is to research, spread over the five fields.
        new(6001, 11, "Fusion Drive", 200, 15, 15, 12, 6, 1, b => b.I32(4).U8(4)),
        new(6002, 12, "Vector Jets", 150, 8, 8, 6, 3, 11, b => b.I32(3).I16(2)),
        new(6003, 13, "Deep Scanner", 250, 9, 9, 5, 2, 12, b => b.I16(5).I16(10).I16(4)),
        new(6004, 14, "Jammer", 300, 10, 10, 5, 2, 0, b => b.I32(3)),
        new(6005, 16, "Mass Driver", 180, 9, 9, 8, 4, 0, Weapon(6, 1)),
        new(6005, 17, "Seeker Missile", 260, 12, 12, 8, 4, 0, Weapon(9, 2)),
        new(6005, 18, "Ground Charge", 320, 14, 14, 9, 4, 0, Weapon(12, 3)),
        new(6005, 19, "Flare Burst", 400, 16, 16, 10, 4, 0, Weapon(10, 4)),
        new(6006, 20, "Deflector Screen", 220, 10, 10, 6, 3, 0, b => b.I32(0).I32(10).I32(10).U8(0).I32(1)),
        new(6006, 21, "Shield Lattice", 300, 12, 12, 8, 3, 21, b => b.I32(1).I32(20).I32(20).U8(0).I32(2)),
        new(6006, 22, "Damping Field", 450, 14, 14, 10, 3, 22, b => b.I32(2).I32(30).I32(25).U8(1).I32(3)),
        new(6007, 23, "Interceptor Wing", 350, 20, 20, 15, 5, 0, b => b.I16(4).I16(3).I16(3).I16(2).I16(5).I16(50).I16(1)),
        new(6008, 24, "Laminate Armor", 240, 8, 8, 6, 8, 2, b => b.U8(5).F64(1.5)),
        new(6009, 1, "Repair Drones", 200, 15, 15, 8, 3, 0, Installation(1, 5)),
        new(6009, 3, "Mine Sweeper", 220, 15, 15, 8, 3, 0, Installation(1, 5)),
        new(6009, 6, "Flight Academy", 260, 80, 80, 0, 40, 9, Installation(1, 10)),
        new(6009, 7, "Missile Base", 0, 70, 70, 0, 60, 0, Installation(1, 20)),
        new(6009, 8, "Battle Station", 380, 120, 120, 0, 120, 0, Installation(2, 40)),
        new(6009, 9, "Fighter Base", 360, 90, 90, 0, 80, 24, Installation(2, 30)),
        new(6009, 10, "Mine Field", 300, 50, 50, 0, 30, 0, Installation(3, 12)),
        new(6009, -1, "Unified Theory", 500, 0, 0, 0, 1, 0, Installation(0, 0)),
        new(6010, -2, "Hydroponics", 180, 60, 60, 0, 1, 4, Improvement(4, 1.0, 0)),
        new(6010, -2, "Exchange", 200, 60, 60, 0, 1, 5, Improvement(0, 1.0, 0)),
        new(6010, -2, "Think Tank", 210, 60, 60, 0, 1, 6, Improvement(1, 1.0, 0)),
        new(6010, -2, "Cipher Office", 190, 60, 60, 0, 1, 7, Improvement(2, 1.0, 0)),
        new(6010, -2, "Assembly Plant", 230, 60, 60, 0, 1, 8, Improvement(3, 1.0, 4)),
        new(6005, 15, "Beam Lance", 420, 12, 12, 8, 4, 3, Weapon(10, 0)),
        new(6001, 11, "Warp Coil", 600, 20, 20, 14, 6, 13, b => b.I32(7).U8(5)),
    ];

    /// <summary>The six hulls, small to large: structure, capacity, cost.</summary>
    public static readonly (string Name, int Structure, int Capacity, int Cost)[] Hulls =
    [
        ("Skiff", 40, 30, 20), ("Cutter", 70, 50, 35), ("Frigate", 110, 80, 55),
        ("Cruiser", 160, 120, 80), ("Carrier", 220, 170, 120), ("Dreadnought", 300, 240, 170),
    ];

    /// <summary>
    /// Every string list: the ones GameTablesLoader and the screens read by number, each padded to
    /// enough entries for the indexes the code asks for, then one per technology (100000 + id:
    /// name, description).
    /// </summary>
    public static IReadOnlyDictionary<int, IReadOnlyList<string>> StringLists(IEnumerable<int> viewIds)
    {
        var lists = new SortedDictionary<int, IReadOnlyList<string>>();
        void Put(int id, params string[] first) => lists[id] = Pad(id, first, Math.Max(DefaultEntries, first.Length));

        // The lists the code reads by number: the tables' loader's, the screens' and their panes'
        // (help texts, the spinners' value names, the stats' captions).
        foreach (int id in Enumerable.Range(80, 36)) Put(id);
        foreach (int id in new[] { 70, 71, 75, 172, 203, 1001, 3500, 8000, 11301, 11302, 14001, 15050, 15100, 18002, 18202, 20002, 21000, 25001, 25002, 26300, 26301 })
            Put(id);
        foreach (int id in viewIds) Put(id);
        foreach (int id in UiViews.Lists) Put(id);
        // List 0 is empty: a control that shows no text names it.
        lists[0] = [];
        Put(100, "Empire", "Colony", "Transport", "New race", "Player");
        Put(85, "Good Guys", "A species of the stand-in data", "", "", "", "Custom species");
        Put(82, "", "", "", "", "", "", "Abandoned Fleet", "Traded Fleet");
        Put(108, "", "Fleet", "", "", "Fleet", "", "", "", "", "", " Fleet ");
        Put(110, "", "", "Jump ");
        Put(111, "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X", "XI", "XII");
        Put(112, "", "", "", "", "", "", "Stolen Fleet");
        Put(1000, Enumerable.Range(0, 120).Select(i => $"Star {Greek[i % Greek.Length]}-{i / Greek.Length + 1}").ToArray());
        Put(46000, Enumerable.Range(0, 40).Select(i => $"Regent {Greek[i % Greek.Length]}").ToArray());
        Put(20005, Hulls.Select(h => h.Name).ToArray());
        Put(26000, Enumerable.Range(0, 40).Select(i => $"Design {i}").ToArray());
        var techs = Techs();
        for (int i = 0; i < techs.Count; i++)
            lists[100000 + i + 1] = [techs[i].Name, $"{techs[i].Name}: an invented stand-in technology."];
        return lists;
    }

    private static readonly string[] Greek =
        ["Alpha", "Beta", "Gamma", "Delta", "Epsilon", "Zeta", "Eta", "Theta", "Iota", "Kappa", "Lambda", "Mu",
         "Nu", "Xi", "Omicron", "Pi", "Rho", "Sigma", "Tau", "Upsilon", "Phi", "Chi", "Psi", "Omega"];

    private static string[] Pad(int list, string[] first, int count) =>
        Enumerable.Range(0, count).Select(i => i < first.Length && first[i].Length > 0 ? first[i] : $"Text {list}.{i}").ToArray();
}
