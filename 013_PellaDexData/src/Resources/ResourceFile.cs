using System.Buffers.Binary;
using System.Text;

namespace PellaDex.Data.Resources;

/// <summary>
/// A resource container: the game's Data/StrData, ViewData, GameData, TechData, HullData, PalData and
/// Image/*.img files. The record bodies are the game's own (each starts with its class id); the
/// container around them is this project's own layout, since the original's is not known here.
/// <para>Every number is a little-endian 32-bit signed integer; offsets count from the start of the
/// file.</para>
/// <code>
/// 0        4 bytes   the ASCII magic "PDRS"
/// 4        int32     T, the number of types
/// 8        T x 8     the type table: a type's four ASCII characters (ResourceType.Name, e.g.
///                    "PICT"), then N, its number of entries. No type may stand twice.
/// 8 + 8T   sum(N) x 12  the entries, all of the first type's, then all of the second's, and so
///                    on in type-table order: id, offset, length of each body. Within a type the
///                    ids run in increasing order; the same id may repeat in adjacent entries (the
///                    parts of one resource; Get returns the first).
/// after    bodies, anywhere in the file, each inside it (offset + length &lt;= file length).
/// </code>
/// The types: PALT palette, PICT picture, STRL string list, VIEW window layout, TECH technology,
/// RACE species, HULL hull.
/// </summary>
public sealed class ResourceFile
{
    /// <summary>The magic the file starts with.</summary>
    public static ReadOnlySpan<byte> Magic => "PDRS"u8;

    private readonly string _name;
    private readonly byte[] _bytes;
    private readonly Dictionary<ResourceType, ResourceEntry[]> _types;

    private ResourceFile(string name, byte[] bytes, Dictionary<ResourceType, ResourceEntry[]> types)
    {
        _name = name;
        _bytes = bytes;
        _types = types;
    }

    /// <summary>The types the file holds, in the order of its type table.</summary>
    public IEnumerable<ResourceType> Types => _types.Keys;

    /// <summary>Reads the whole file at <paramref name="path"/> and checks its directory.</summary>
    public static ResourceFile Load(string path) => Read(File.ReadAllBytes(path), path);

    /// <summary>Checks the directory of a container already in memory; <paramref name="name"/>
    /// names it in the messages.</summary>
    public static ResourceFile Read(byte[] bytes, string name)
    {
        if (bytes.Length < 8 || !bytes.AsSpan(0, 4).SequenceEqual(Magic))
            throw new ResourceFormatException(string.Format(Strings.NotAContainer, name));
        int typeCount = Int(bytes, 4);
        if (typeCount < 0)
            throw new ResourceFormatException(string.Format(Strings.NotAContainer, name));
        // In long, so a huge count cannot overflow past the check.
        if (8 + 8L * typeCount > bytes.Length)
            throw new ResourceFormatException(string.Format(Strings.Truncated, name));

        var types = new Dictionary<ResourceType, ResourceEntry[]>();
        long at = 8 + 8L * typeCount;
        for (int t = 0; t < typeCount; t++)
        {
            int head = 8 + 8 * t;
            ReadOnlySpan<byte> code = bytes.AsSpan(head, 4);
            int count = Int(bytes, head + 4);
            if (!Ascii.IsValid(code) || count < 0)
                throw new ResourceFormatException(string.Format(Strings.NotAContainer, name));
            var type = new ResourceType(Encoding.ASCII.GetString(code));
            if (types.ContainsKey(type))
                throw new ResourceFormatException(string.Format(Strings.DuplicateType, name, type));
            if (at + 12L * count > bytes.Length)
                throw new ResourceFormatException(string.Format(Strings.Truncated, name));

            var entries = new ResourceEntry[count];
            for (int i = 0; i < count; i++, at += 12)
            {
                var entry = new ResourceEntry(Int(bytes, (int)at), Int(bytes, (int)at + 4), Int(bytes, (int)at + 8));
                if (entry.Offset < 0 || entry.Length < 0 || (long)entry.Offset + entry.Length > bytes.Length)
                    throw new ResourceFormatException(string.Format(Strings.BadOffset, name, type, entry.Id));
                // Equal neighbours are the parts of one resource, so only a decrease is refused.
                if (i > 0 && entry.Id < entries[i - 1].Id)
                    throw new ResourceFormatException(string.Format(Strings.UnsortedIds, name, type));
                entries[i] = entry;
            }
            types[type] = entries;
        }

        return new ResourceFile(name, bytes, types);
    }

    /// <summary>The entries of one type, in file order; none for a type the file lacks.</summary>
    public IReadOnlyList<ResourceEntry> Entries(ResourceType type) =>
        _types.TryGetValue(type, out var entries) ? entries : [];

    /// <summary>The body of the first resource of this type and id.</summary>
    public ReadOnlyMemory<byte> Get(ResourceType type, int id)
    {
        if (!_types.TryGetValue(type, out var entries))
            throw new ResourceFormatException(string.Format(Strings.NoSuchType, _name, type));
        int index = Find(entries, id);
        if (index < 0)
            throw new ResourceFormatException(string.Format(Strings.NoSuchResource, _name, type, id));
        return Body(entries[index]);
    }

    /// <summary>The body of the resource at this position among its type's entries.</summary>
    public ReadOnlyMemory<byte> GetByIndex(ResourceType type, int index)
    {
        if (!_types.TryGetValue(type, out var entries))
            throw new ResourceFormatException(string.Format(Strings.NoSuchType, _name, type));
        return Body(entries[index]);
    }

    /// <summary>Get without the exceptions: false when the type or the id is not there.</summary>
    public bool TryGet(ResourceType type, int id, out ReadOnlyMemory<byte> body)
    {
        int index = _types.TryGetValue(type, out var entries) ? Find(entries, id) : -1;
        body = index < 0 ? default : Body(entries![index]);
        return index >= 0;
    }

    private ReadOnlyMemory<byte> Body(ResourceEntry entry) => _bytes.AsMemory(entry.Offset, entry.Length);

    /// <summary>The first entry with this id, by binary search over the ascending ids; -1 when
    /// there is none.</summary>
    private static int Find(ResourceEntry[] entries, int id)
    {
        int low = 0, high = entries.Length;
        while (low < high)
        {
            int middle = (low + high) / 2;
            if (entries[middle].Id < id)
                low = middle + 1;
            else
                high = middle;
        }
        return low < entries.Length && entries[low].Id == id ? low : -1;
    }

    private static int Int(byte[] bytes, int at) => BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(at));
}
