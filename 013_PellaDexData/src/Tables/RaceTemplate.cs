using System.Buffers.Binary;
using System.Text;
using PellaDex.Data.Art;
using PellaDex.Data.Resources;
using PellaDex.Data.Text;
using PellaDex.Data.Toml;

namespace PellaDex.Data.Tables;

/// <summary>A species record of Data.war — the players' own semantics.</summary>
public sealed record RaceTemplate(int RaceId, string Name, string Description, int Picture,
    int PreferredTemperature, int TemperatureTolerance,
    IReadOnlyList<bool> Atmospheres,     // 0 Elwro, 1 Lithiel, 2 Quikjel, 3 Grench
    IReadOnlyList<bool> PhysicalTraits,  // 0 Semi-Biological, 1 Cybernetic, 2 Mechanical, 3 Artificial, 4 Microbiophage
    IReadOnlyList<bool> CulturalTraits,  // 0 Orthocouncil, 1 Muthkrasian, 2 Vii Tleilaxu, 3 Xerinn, 4 Zpvian Hierarchy, 5 Bionic Federation, 6 Far Jom Sags
    IReadOnlyList<sbyte> RateModifiers,  // 0 Industrial, 1 Agricultural, 2 Research, 3 Birthrate, 4 Deathrate (-5..5, 0 = normal)
    IReadOnlyList<sbyte> ResearchLevels) // 0 Architecture, 1 Computing, 2 Gravitics, 3 Subspace, 4 Biology (-1..1)
{
    public const int ClassId = 7105;
    public const int PointBudget = 10;

    private static readonly int[] _temperatures = [160, 130, 100, 70, 40, 10];
    private static readonly int[] _tolerances = [20, 40, 60];
    private static readonly int[] _physicalCost = [5, 5, 3, 2, 2];

    // Data.war supplies the species' own text; these stand in when it lacks them.
    public static (int Table, int Entry) DefaultNameString => (100, 3);         // "New race"
    public static (int Table, int Entry) DefaultDescriptionString => (85, 0);    // "Good Guys"

    /// <summary>
    /// ReadFile(File: HyperFile) — the class id, then exactly one record; anything else,
    /// trailing bytes included, is not a species record.
    /// </summary>
    public static RaceTemplate Parse(ReadOnlySpan<byte> body,
        string defaultName, string defaultDescription)
    {
        if (body.Length < 4 || BinaryPrimitives.ReadInt32LittleEndian(body) != ClassId)
        {
            throw new ResourceFormatException("Not a valid species record");
        }

        var position = 4;
        var value = Read(body, ref position, defaultName, defaultDescription);
        // The record must end the body exactly. With an empty name and description a record is 46
        // bytes, so the body is 50.
        if (position != body.Length)
        {
            throw new ResourceFormatException("Not a valid species record");
        }
        return value;
    }

    /// <summary>ReadUnnamedObject + consists: range checks lean on the defaults, a species over
    /// the ten-point budget ends as the defaults — the unconfigured species.</summary>
    public static RaceTemplate Read(ReadOnlySpan<byte> data, ref int pos,
        string defaultName, string defaultDescription)
    {
        // These serve both as per-field fallbacks and as the whole result over budget.
        var defaults = Defaults(defaultName, defaultDescription);
        // An out-of-range field takes the default and does not fail the record. Only a short read
        // fails it.
        var raceId = InRange(ReadInt32(data, ref pos), 0, 999) ?? defaults.RaceId;
        var name = ReadString(data, ref pos);
        var description = ReadString(data, ref pos);
        var picture = InRange(ReadInt32(data, ref pos), 0, 17) ?? defaults.Picture;
        var preferred = ReadInt32(data, ref pos);
        var tolerance = ReadInt32(data, ref pos);
        var atmospheres = ReadFlags(data, ref pos, defaults.Atmospheres);
        var physical = ReadFlags(data, ref pos, defaults.PhysicalTraits);
        var cultural = ReadFlags(data, ref pos, defaults.CulturalTraits);
        var rates = ReadSigned(data, ref pos, defaults.RateModifiers, limit: 5);
        var levels = ReadSigned(data, ref pos, defaults.ResearchLevels, limit: 1);

        // A temperature must equal a table value exactly: 100 stays, and 101 becomes the default
        // 160.
        var value = new RaceTemplate(raceId, name, description,
            picture,
            Array.IndexOf(_temperatures, preferred) >= 0 ? preferred : defaults.PreferredTemperature,
            Array.IndexOf(_tolerances, tolerance) >= 0 ? tolerance : defaults.TemperatureTolerance,
            atmospheres, physical, cultural, rates, levels);

        // Any species over budget, even by one point, comes back as the whole defaults record and
        // loses its own id, name and text. A negative total passes.
        return value.Points() <= PointBudget ? value : defaults;
    }

    /// <summary>A whole species file: an empty file holds no species, otherwise the "II" marker
    /// precedes records up to the end, and range failures fall back to the defaults.</summary>
    public static IReadOnlyList<RaceTemplate> ReadSpeciesFile(ReadOnlySpan<byte> file,
        string defaultName, string defaultDescription)
    {
        // A zero-length file and a file holding only the marker both yield no species.
        if (file.Length == 0)
        {
            return [];
        }

        if (file.Length < 2 || file[0] != 'I' || file[1] != 'I')
        {
            throw new ResourceFormatException("Not a valid species record");
        }

        var values = new List<RaceTemplate>();
        var position = 2;
        // Records run to the end of the file. A truncated last record throws and is not dropped.
        while (position < file.Length)
        {
            values.Add(Read(file, ref position, defaultName, defaultDescription));
        }
        return values;
    }

    /// <summary>What a Mentor-written row reads back as: the defaults of every blob.</summary>
    public static RaceTemplate Defaults(string defaultName, string defaultDescription) => new(
        0, defaultName, defaultDescription, 0, 160, 60,
        [true, false, false, false],
        new bool[5],
        new bool[7],
        new sbyte[5],
        new sbyte[5]);

    /// <summary>TraitPoints for a species: the point-free Elwro is
    /// priced by the atmospheres beyond the first.</summary>
    public int Points()
    {
        // When physical trait 0 is set, atmospheres cost nothing. Otherwise each atmosphere beyond
        // the first costs one, so two cost 1 and none cost -1. Example: traits 1 and 2 (5 + 3)
        // plus one cultural trait (2) make exactly 10, and one more research level makes 11.
        var points = PhysicalTraits[0] ? 0 : Atmospheres.Count(a => a) - 1;
        for (var i = 0; i < PhysicalTraits.Count; i++)
        {
            points += PhysicalTraits[i] ? _physicalCost[i] : 0;
        }
        points += 2 * CulturalTraits.Count(c => c);
        points += RateModifiers.Sum(r => (int)r) + ResearchLevels.Sum(r => (int)r);
        return points;
    }

    private static int? InRange(int value, int min, int max) =>
        value < min || value > max ? null : value;

    /// <summary>ReadUnnamedBoolArray2 scaled to Count: 0 or 1, else the prefilled value that survived.</summary>
    private static bool[] ReadFlags(ReadOnlySpan<byte> data, ref int pos, IReadOnlyList<bool> defaults)
    {
        var values = new bool[defaults.Count];
        for (var i = 0; i < values.Length; i++)
        {
            var raw = ReadByte(data, ref pos);
            // Only 0 and 1 are flags. Any other byte keeps the default at that index and does not
            // reject the record.
            values[i] = raw < 2 ? raw == 1 : defaults[i];
        }
        return values;
    }

    /// <summary>ReadUnnamedSignedInt1Array2 scaled to Count over ±limit.</summary>
    private static sbyte[] ReadSigned(ReadOnlySpan<byte> data, ref int pos,
        IReadOnlyList<sbyte> defaults, int limit)
    {
        var values = new sbyte[defaults.Count];
        for (var i = 0; i < values.Length; i++)
        {
            // The byte is read as signed, so 0xFF is -1. With limit 5, values -5..5 stay and 6
            // reverts to that index's default.
            var raw = (sbyte)ReadByte(data, ref pos);
            values[i] = raw >= -limit && raw <= limit ? raw : defaults[i];
        }
        return values;
    }

    private static int ReadInt32(ReadOnlySpan<byte> data, ref int pos)
    {
        if (data.Length - pos < 4)
        {
            throw new ResourceFormatException("Not a valid species record");
        }
        var value = BinaryPrimitives.ReadInt32LittleEndian(data[pos..]);
        pos += 4;
        return value;
    }

    private static byte ReadByte(ReadOnlySpan<byte> data, ref int pos)
    {
        if (pos >= data.Length)
        {
            throw new ResourceFormatException("Not a valid species record");
        }
        return data[pos++];
    }

    /// <summary>ReadPascalString — the byte count prefixes the Windows-1252 text.</summary>
    private static string ReadString(ReadOnlySpan<byte> data, ref int pos)
    {
        if (data.Length - pos < 2)
        {
            throw new ResourceFormatException("Not a valid species record");
        }
        var length = BinaryPrimitives.ReadUInt16LittleEndian(data[pos..]);
        if (data.Length - pos - 2 < length)
        {
            throw new ResourceFormatException("Not a valid species record");
        }
        var value = Windows1252.GetString(data.Slice(pos + 2, length));
        pos += 2 + length;
        return value;
    }

    /// <summary>The non-empty tail of Mentor's Utils.WriteString, the inverse of <see cref="ReadString"/>.</summary>
    private static void WriteString(BinaryWriter w, string s)
    {
        // Characters with no Windows-1252 byte become '?', so such names do not read back
        // unchanged.
        var bytes = s.Select(c => Windows1252.GetByte(c) ?? (byte)'?').ToArray();
        w.Write((ushort)bytes.Length);
        w.Write(bytes);
    }

    /// <summary>The writes Mentor's result editor issues for ten points.</summary>
    public void Write(Stream output)
    {
        // leaveOpen keeps the caller's stream usable, since a species file writes several records
        // into one stream.
        using var w = new BinaryWriter(output, Encoding.Latin1, leaveOpen: true);
        w.Write(RaceId);
        WriteString(w, Name);
        WriteString(w, Description);
        w.Write(Picture);
        w.Write(PreferredTemperature);
        w.Write(TemperatureTolerance);
        // The field order must match Read's. The class id is not written, so this output suits
        // Read and ReadSpeciesFile, not Parse.
        foreach (var flag in Atmospheres.Concat(PhysicalTraits).Concat(CulturalTraits))
        {
            w.Write(flag ? (byte)1 : (byte)0);
        }
        foreach (var rate in RateModifiers.Concat(ResearchLevels))
        {
            w.Write(rate);
        }
    }

    /// <summary>A species file as written: the "II" markers then one record per entry.</summary>
    public static byte[] WriteSpeciesFile(IEnumerable<RaceTemplate> species)
    {
        using var stream = new MemoryStream();
        stream.Write("II"u8);
        foreach (var race in species) race.Write(stream);
        return stream.ToArray();
    }
}
