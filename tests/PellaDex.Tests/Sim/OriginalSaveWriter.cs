using System.Text;

namespace PellaDex.Tests.Sim;

/// <summary>
/// Writes a small single player save in the original format, field by field the way
/// OriginalSaveReader reads one: two stars joined by a jump point, each with one planet; a human
/// and a computer player, each with a colony, and the human's fleet of one ship orbiting home.
/// </summary>
internal sealed class OriginalSaveWriter
{
    private const int End = 1997;
    private readonly BinaryWriter _out;

    private OriginalSaveWriter(Stream stream) => _out = new BinaryWriter(stream, Encoding.Latin1, leaveOpen: true);

    private OriginalSaveWriter I(params int[] values) { foreach (int v in values) _out.Write(v); return this; }
    private OriginalSaveWriter D(params double[] values) { foreach (double v in values) _out.Write(v); return this; }
    private OriginalSaveWriter B(params byte[] values) { _out.Write(values); return this; }
    private OriginalSaveWriter S(string text) { _out.Write((short)text.Length); _out.Write(Encoding.Latin1.GetBytes(text)); return this; }
    private OriginalSaveWriter E() => I(End);
    private OriginalSaveWriter Repeat(int n, Action<int> each) { for (int i = 0; i < n; i++) each(i); return this; }

    /// <summary>Object ids: stars 100 and 101, planets 200 and 201, jump points 300 and 301, fleet 400.</summary>
    public static byte[] Write()
    {
        using var stream = new MemoryStream();
        var w = new OriginalSaveWriter(stream);
        w._out.Write((ushort)0x4949);
        // Header, then the game: secondary ids, generator, difficulty, the calendar at 2105 step 30.
        w.I(1350059885, 1072).B(0).I(50, 0, 12345, 3, 2105).B(30).E();
        // The universe: two stars, the current star and the selection.
        w.I(0, 2);
        w.Star(0, 100, 1000, 1000, "Sol", 200, "Terra", 300, 301);
        w.Star(1, 101, 1800, 1400, "Vega", 201, "Vega II", 301, 300);
        w.I(0, 200).E();
        w.B(0).B(0).I(2);
        w.I(898).Player(0, "Tester", 3, 4, species: 1, planet: 200, knownTechs: [1, 2, 3, 9, 10], fleet: true).E();
        w.I(989).Player(1, "Regent", 5, 6, species: 2, planet: 201, knownTechs: [1, 2, 3, 9], fleet: false).E();
        w.B(0).E().I(500).E();
        return stream.ToArray();
    }

    private OriginalSaveWriter Head(int x, int y, string name, int id, int center, int star, int radius, double angle) =>
        I(x, y, 0, 0, 0, 0).S(name).I(id).D(0, 0).I(0, center, star, radius).D(angle, 0.5).E();

    private void Star(int index, int id, int x, int y, string name, int planetId, string planetName, int holeId, int partner)
    {
        I(0, 0, 0, 0, x, y).Head(x, y, name, id, -1, index, 0, 0).I(1).E();
        I(1).Head(x + 40, y, planetName, planetId, id, index, 40, 90)
            .I(50, 1, 2, 3, 2, 4).D(7.5).I(1)
            .Repeat(18, _ => I(0).D(0)).E();
        I(1).Head(x - 100, y, "Jump " + name, holeId, id, index, 100, 0).I(partner, index).E();
        Repeat(16, p => I(p < 2 ? 2 : 0)).I(index).E();
    }

    private OriginalSaveWriter Player(int index, string name, int color, int flag, int species, int planet, int[] knownTechs, bool fleet)
    {
        S(name).I(color, flag, index);
        // Treaty slots toward each player: the two are at war.
        Repeat(16, o => I(o == 1 - index ? 1 : 0, 0, 0, 0, 0, 0, 0).E().D(0, 0, 0, 0, 0));
        D(40, 30, 30).D(0, 0, 0, 0, 0).D(120).B(0).E();
        // Species: race id, name, description, picture, temperature, tolerance, 4 + 5 + 7 flags, 5 + 5 levels.
        I(species).S("Race " + species).S("").I(species, 50, 40).Repeat(16, i => B((byte)(i == 0 ? 1 : 0))).Repeat(10, _ => B(0));
        I(0, 0, 0, 0, 0, 0).I(2).D(2500, 10, 5);
        // Plans: none. Research: one slot on tech 14, then the known-tech bits and allocations.
        I(0).E();
        I(1).I(14, 20, 7).D(0.25).E().I(0);
        var bits = new byte[113];
        foreach (int t in knownTechs) bits[t >> 3] |= (byte)(1 << (t & 7));
        B(bits).I(20, 20, 20, 20, 20).I(knownTechs.Length, 0).B(1).E();
        I(0).I(3).E();
        I(fleet ? 1 : 0).D(0).D(0, 0, 0).D(100, 0).Repeat(500, _ => I(0));
        I(0);
        I(1).D(0.1, 0.1, 0.1, 0.1).I(-1, 0, 1000, -1, 7).E();
        // One colony on its planet, with a shipyard.
        I(1).I(60).D(0, 0, 0, 0, 0.01).D(5, 4, 3, 2, 30).D(10, 0, 0, 10, 0).D(0, 0, 0, 0, 0);
        I(0).D(0, 0).I(0, planet);
        I(1).I(0, 0, 0, 0, 0, 0, 0).B(0).D(50, 0).D(0, 0, 0).Repeat(9, _ => I(0)).I(1, 9, 0).D(0, 0).B(0).I(0).E();
        E();
        if (fleet)
        {
            I(1).Head(1040, 1000, "Sol Fleet 1", 400, 200, 0, 30, 45);
            I(1).Design("Scout", 0, [(1, -1, 1), (3, 0, 1)]);
            I(0).I(0).B(1).I(0, 0).D(0).I(0, 0, 0).E();
        }
        else I(0);
        // A design in each of the six slots, of the slot's hull; slot 2 carries the colony pod. Then
        // no trailing design.
        I(6).Repeat(6, d => I(d).Design(d == 0 ? "Scout" : "Design " + d, d, d == 2 ? [(1, -1, 1), (10, -1, 1)] : [(1, -1, 1), (3, 0, 1)]));
        I(-1);
        Repeat(5, _ => B(0)).Repeat(11, _ => I(0)).B(0).Repeat(4, _ => I(0)).B(new byte[16]).E();
        B(0).D(0.5).Repeat(16, _ => I(0)).E();
        return this;
    }

    private OriginalSaveWriter Design(string name, int hull, (int Tech, int Mode, int Count)[] parts)
    {
        B(0).S(name).S("Hull0 1").I(0).B(0).I(0, 0, 40, 0, 0, 0, -1, -1, 1, 0).B(0).I(0, 0, 0, hull);
        I(parts.Length).Repeat(parts.Length, i => I(parts[i].Tech, 0, parts[i].Mode, parts[i].Count).E());
        return I(-1).E();
    }
}
