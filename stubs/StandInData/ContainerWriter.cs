// Writes stand-ins for the original game's proprietary files: the resource containers
// (Data/StrData, ViewData, GameData, TechData, HullData, PalData, Image/*.img) in the layout
// ResourceFile.cs documents.
using System.Text;
using PellaDex.Data.Resources;

namespace PellaDex.StandIn;

/// <summary>Collects bodies by type and id and writes them as one container.</summary>
public sealed class ContainerWriter
{
    private readonly List<(ResourceType Type, int Id, byte[] Body)> _items = [];

    /// <summary>Adds a body; several with one id stand as the parts of one resource, in the order added.</summary>
    public ContainerWriter Add(ResourceType type, int id, byte[] body)
    {
        _items.Add((type, id, body));
        return this;
    }

    /// <summary>"PDRS", the type table, the entries (ids ascending within a type), then the bodies.</summary>
    public byte[] ToArray()
    {
        // OrderBy is stable, so repeated ids keep the order they were added in.
        var types = _items.Select(i => i.Type).Distinct().ToList();
        var entries = types.SelectMany(t => _items.Where(i => i.Type == t).OrderBy(i => i.Id)).ToList();
        var b = new Bytes().Raw(ResourceFile.Magic).I32(types.Count);
        foreach (var t in types) b.Raw(Encoding.ASCII.GetBytes(t.Name)).I32(_items.Count(i => i.Type == t));
        int offset = 8 + 8 * types.Count + 12 * entries.Count;
        foreach (var e in entries)
        {
            b.I32(e.Id).I32(offset).I32(e.Body.Length);
            offset += e.Body.Length;
        }
        foreach (var e in entries) b.Raw(e.Body);
        return b.ToArray();
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path, ToArray());
    }
}
