/*
 * Rebuilds a saved game's object graph from a stream. ReadHeader must run first: it checks the
 * magic number, returns the version and fills Mods. Value then reads one tag byte and recurses
 * through nested values. Arrays, dictionaries, collections and class objects are registered in
 * _objects before their contents are read, so a later Reference tag can point back to them, even
 * from inside themselves. Field and type names are sent once and then reused by index. Game data
 * is resolved through SaveTables rather than rebuilt.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using PellaDex.Sim.Setup;

namespace PellaDex.Sim.Saving;

/// <summary>
/// Reads a saved game back: tagged values, objects by the names of their fields, types by their
/// names, and game data by where it is found in the game's tables.
/// </summary>
internal sealed class SaveReader
{
    private readonly BinaryReader _in;
    private readonly SaveTables _tables;
    private readonly SaveTypes _types;
    private readonly IComputerPlayer? _computerPlayers;
    private readonly SaveFields _fields = new();
    /// <summary>
    /// Arrays, dictionaries, collections and class objects in the order they were first read; a
    /// Reference tag's index points into this list. Structs are never added.
    /// </summary>
    private readonly List<object?> _objects = new();
    /// <summary>
    /// Names in first-seen order. For example, the first name arrives as 0 plus its spelling, and
    /// every later use of it as 0 alone.
    /// </summary>
    private readonly List<string> _names = new();

    public SaveReader(Stream stream, GameTables tables, IComputerPlayer? computerPlayers, IEnumerable<Assembly> assemblies)
    {
        _in = new(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        _tables = new(tables);
        _types = new(assemblies);
        _computerPlayers = computerPlayers;
    }

    /// <summary>Reads the header and returns the version the game was saved at.</summary>
    public int ReadHeader()
    {
        uint magic = _in.ReadUInt32();
        if (magic != SaveFile.Magic)
            throw new InvalidDataException("Not a PellaDex saved game.");
        int version = _in.ReadInt32();
        // Only version 2 and later headers list mods; an older save leaves Mods null.
        Mods = version >= 2 ? ReadMods() : null;
        return version;
    }

    /// <summary>The mods the saved game was played with, in load order - or null for one saved
    /// before naming them.</summary>
    public IReadOnlyList<string>? Mods { get; private set; }

    private List<string> ReadMods()
    {
        int count = _in.ReadInt32();
        // A count outside 0 to 1000 rejects the header before anything is allocated for it.
        if (count is < 0 or > 1000)
            throw new InvalidDataException("Not a PellaDex saved game.");
        var mods = new List<string>(count);
        for (int i = 0; i < count; i++)
            mods.Add(_in.ReadString());
        return mods;
    }

    private string Name()
    {
        int position = _in.ReadInt32();
        // A position equal to the count so far means a new name follows, whose spelling is passed
        // through Spelling.Current before it is stored. Any smaller position reuses a stored name.
        if (position == _names.Count)
            _names.Add(Spelling.Current(_in.ReadString()));
        return _names[position];
    }

    private Type TypeName() => _types.Find(Name());

    public object? Value()
    {
        var tag = (SaveTag)_in.ReadByte();
        switch (tag)
        {
            case SaveTag.Null:
                return null;
            case SaveTag.Bool:
                return _in.ReadBoolean();
            case SaveTag.Byte:
                return _in.ReadByte();
            case SaveTag.SByte:
                return _in.ReadSByte();
            case SaveTag.Int16:
                return _in.ReadInt16();
            case SaveTag.UInt16:
                return _in.ReadUInt16();
            case SaveTag.Int32:
                return _in.ReadInt32();
            case SaveTag.UInt32:
                return _in.ReadUInt32();
            case SaveTag.Int64:
                return _in.ReadInt64();
            case SaveTag.UInt64:
                return _in.ReadUInt64();
            case SaveTag.Double:
                return _in.ReadDouble();
            case SaveTag.Single:
                return _in.ReadSingle();
            case SaveTag.Char:
                // A char is stored as its 16-bit code.
                return (char)_in.ReadUInt16();
            case SaveTag.String:
                return _in.ReadString();
            case SaveTag.Enum:
                // The enum value is stored as 64 bits and converted to the enum type named before
                // it.
                return Enum.ToObject(TypeName(), _in.ReadInt64());

            case SaveTag.Table:
                // The stream holds the table kind first, then the index, and SaveTables.Find turns
                // the pair back into the same table entry.
                int tableKind = _in.ReadInt32();
                return _tables.Find(tableKind, _in.ReadInt32());

            case SaveTag.Reference:
                // Returns the instance already built, so shared and cyclic references come back as
                // one object.
                return _objects[_in.ReadInt32()];

            case SaveTag.Struct:
            {
                var type = TypeName();
                // The struct is boxed without running a constructor and is not registered, so
                // nothing can refer back to it.
                var value = RuntimeHelpers.GetUninitializedObject(type);
                Fields(value, type);
                return value;
            }
            case SaveTag.Array:
            {
                var array = Array.CreateInstance(TypeName(), _in.ReadInt32());
                // Registering the array before its elements lets an element refer back to it.
                _objects.Add(array);
                for (int i = 0; i < array.Length; i++)
                    array.SetValue(Value(), i);
                return array;
            }
            case SaveTag.Dictionary:
            {
                var type = TypeName();
                var dictionary = (System.Collections.IDictionary?)Activator.CreateInstance(type)
                    ?? throw new InvalidDataException($"The saved game holds a kind of object this version does not know ({type}).");
                _objects.Add(dictionary);
                int entries = _in.ReadInt32();
                for (int i = 0; i < entries; i++)
                    dictionary.Add(Value() ?? throw new InvalidDataException("The saved game is damaged (unexpected value null key)."), Value());
                return dictionary;
            }
            case SaveTag.Collection:
            {
                var type = TypeName();
                var collection = Activator.CreateInstance(type)
                    ?? throw new InvalidDataException($"The saved game holds a kind of object this version does not know ({type}).");
                _objects.Add(collection);
                var add = type.GetMethod("Add")
                    ?? throw new InvalidDataException($"The saved game holds a kind of object this version does not know ({type}).");
                int count = _in.ReadInt32();
                for (int i = 0; i < count; i++)
                    add.Invoke(collection, new[] { Value() });
                return collection;
            }
            case SaveTag.Object:
            {
                var type = TypeName();
                // No constructor runs, so a field missing from the save keeps its default value.
                // The object is registered before its fields are read, so those fields can refer
                // back to it.
                var value = RuntimeHelpers.GetUninitializedObject(type);
                _objects.Add(value);
                Fields(value, type);
                return value;
            }
            default:
                // An unreadable tag is a damaged savegame.
                throw new InvalidDataException($"The saved game is damaged (unexpected value {(int)tag}).");
        }
    }

    private void Fields(object value, Type type)
    {
        // Maps each save name, including the Base.field form for inherited fields, to its field in
        // the current type.
        var fields = _fields.Of(type).ToDictionary(f => f.Name, f => f.Field);
        int count = _in.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            string name = Name();
            object? state = Value();
            // A saved field the type no longer has is still read, which keeps the stream in step,
            // and its value is dropped.
            if (fields.TryGetValue(name, out var field))
                field.SetValue(value, state);
        }

        // Computer-player state is never in the file: every such field gets the computer players
        // this reader was given.
        for (var t = type; t != null; t = t.BaseType)
            foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (field.FieldType == typeof(IComputerPlayer))
                    field.SetValue(value, _computerPlayers);
    }
}
