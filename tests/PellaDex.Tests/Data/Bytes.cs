using System.Text;

namespace PellaDex.Tests.Data;

/// <summary>Little-endian records and resource containers built by hand, as the readers expect them.</summary>
internal sealed class Bytes
{
    private readonly MemoryStream _stream = new();
    private readonly BinaryWriter _w;

    public Bytes() => _w = new BinaryWriter(_stream, Encoding.Latin1);

    public Bytes I32(params int[] values) { foreach (int v in values) _w.Write(v); return this; }
    public Bytes I16(params short[] values) { foreach (short v in values) _w.Write(v); return this; }
    public Bytes U8(params byte[] values) { _w.Write(values); return this; }
    public Bytes F64(double value) { _w.Write(value); return this; }
    /// <summary>A sixteen-bit length, then the Latin-1 text.</summary>
    public Bytes Str(string text) { _w.Write((short)text.Length); _w.Write(Encoding.Latin1.GetBytes(text)); return this; }
    public byte[] ToArray() { _w.Flush(); return _stream.ToArray(); }

    /// <summary>A container in ResourceFile's layout: the types in the order first given, each
    /// type's entries in the order given.</summary>
    public static byte[] Container(params (string Type, int Id, byte[] Body)[] resources)
    {
        var types = resources.GroupBy(r => r.Type).ToList();
        var head = new Bytes().U8("PDRS"u8.ToArray()).I32(types.Count);
        foreach (var type in types)
            head.U8(Encoding.ASCII.GetBytes(type.Key)).I32(type.Count());
        int offset = 8 + 8 * types.Count + 12 * resources.Length;
        var body = new MemoryStream();
        foreach (var (_, id, data) in types.SelectMany(t => t))
        {
            head.I32(id, offset + (int)body.Length, data.Length);
            body.Write(data);
        }
        return [.. head.ToArray(), .. body.ToArray()];
    }
}

/// <summary>A folder under the temporary folder, removed after the test.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("pelladex-data-").FullName;

    /// <summary>Writes a file under the folder, making its folders, and returns its path.</summary>
    public string Write(string relative, byte[] bytes)
    {
        string path = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public string Write(string relative, string text) => Write(relative, Encoding.UTF8.GetBytes(text));

    public void Dispose() => Directory.Delete(Path, true);
}
