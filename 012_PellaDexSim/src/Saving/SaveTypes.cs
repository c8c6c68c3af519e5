namespace PellaDex.Sim.Saving;

/// <summary>
/// Type names are spelled the way the original saved them, and ours no longer holds a few of the names
/// it was born on. The files we write say PellaDex, and the files we already have say Heliograph, so a
/// name is read through both spellings and is only ever written one way.
/// </summary>
public static partial class Spelling
{
    /// <summary>
    /// The long words are read with the British spelling, and this program's own namespace is spelled with
    /// the old name, so this is the one place that knows the names it was born on.
    /// </summary>
    private const string OldNamespace = "Heliograph.";
    private const string Namespace = "PellaDex.";

    /// <summary>
    /// Spelling is fixed before the namespace, and every occurrence is replaced, including inside
    /// generic arguments.
    /// </summary>
    public static string Current(string name) => American(name).Replace(OldNamespace, Namespace, StringComparison.Ordinal);

    public static string American(string name)
    {
        // Checking the whole thing in one pass is quicker than trying every replacement on every name.
        if (!Quick().IsMatch(name))
            return name;

        // No American word contains a British one, so the order of the pairs does not matter.
        foreach (var (british, american) in _words)
            name = name.Replace(british, american, StringComparison.Ordinal);
        return name;
    }

    /// <summary>
    /// Each word drops its first letter, so one match covers both capitalisations. A match that is
    /// not one of the words only costs a loop that then changes nothing.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("olour|entre|efence|eighbour|rmour|avour|rey|nitialis")]
    private static partial System.Text.RegularExpressions.Regex Quick();

    private static readonly (string British, string American)[] _words =
    {
        ("Colour", "Color"), ("colour", "color"),
        ("Centre", "Center"), ("centre", "center"),
        ("Defence", "Defense"), ("defence", "defense"),
        ("Neighbour", "Neighbor"), ("neighbour", "neighbor"),
        ("Armour", "Armor"), ("armour", "armor"),
        ("Favour", "Favor"), ("favour", "favor"),
        ("Grey", "Gray"), ("grey", "gray"),
        ("Initialis", "Initializ"), ("initialis", "initializ")
    };
}

/// <summary>
/// Finds the types named in a saved game, and keeps the types it has already looked up, which keeps reading
/// the saved game quick.
/// </summary>
internal sealed class SaveTypes(IEnumerable<System.Reflection.Assembly> assemblies)
{
    /// <summary>
    /// The caller's assemblies are searched first. The game, core library and SortedSet&lt;&gt;
    /// assemblies are always included, and Distinct means each is asked once.
    /// </summary>
    private readonly System.Reflection.Assembly[] _assemblies = assemblies.Append(typeof(Game).Assembly).Append(typeof(object).Assembly).Append(typeof(SortedSet<>).Assembly).Distinct().ToArray();
    private readonly Dictionary<string, Type> _found = new();

    /// <summary>
    /// A type closed over generic arguments is written with the name of its definition and the beginning of
    /// its arguments, and each argument is a name of its own.
    /// </summary>
    public static string NameOf(Type type)
    {
        if (!type.IsGenericType)
            return type.IsSZArray ? NameOf(type.GetElementType()!) + "[]" : type.FullName ?? type.Name;

        var definition = type.GetGenericTypeDefinition();
        // Dictionary<int,string> becomes
        // "System.Collections.Generic.Dictionary`2<System.Int32,System.String>". The `2 stays
        // because Lookup needs it, and Parse expects commas with no spaces.
        return (definition.FullName ?? definition.Name) + "<" + string.Join(",", type.GetGenericArguments().Select(NameOf)) + ">";
    }

    /// <summary>
    /// A list, and the two kinds of set, are kept as such, so a set has to come back a set.
    /// </summary>
    public static bool IsCollection(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() is var t
        && (t == typeof(List<>) || t == typeof(HashSet<>) || t == typeof(SortedSet<>));

    public Type Find(string name)
    {
        if (_found.TryGetValue(name, out var type))
            return type;

        var position = 0;
        var result = Parse(name, ref position) ?? throw new InvalidDataException($"The saved game holds a kind of object this version does not know ({name}).");
        // Only successful lookups are stored, since a failed one has already thrown.
        _found[name] = result;
        return result;
    }

    private Type? Parse(string text, ref int pos)
    {
        var start = pos;
        while (pos < text.Length && text[pos] is not ',' and not '<' and not '>')
            pos++;
        var name = text[start..pos];

        if (pos < text.Length && text[pos] == '<')
        {
            pos++;
            var arguments = new List<Type>();
            while (true)
            {
                arguments.Add(Parse(text, ref pos) ?? throw new InvalidDataException($"The saved game holds a kind of object this version does not know ({text})."));
                // The closing bracket is consumed here, so an enclosing list carries on at its own
                // comma or bracket.
                if (text[pos] == '>') { pos++; break; }
                pos++; // A comma between the arguments.
            }
            // MakeGenericType needs as many arguments as the arity in the definition's name.
            var made = Lookup(name)?.MakeGenericType(arguments.ToArray());
            while (pos + 1 < text.Length && text[pos] == '[' && text[pos + 1] == ']')
            {
                pos += 2;
                made = made?.MakeArrayType();
            }
            return made;
        }

        return Lookup(name);
    }

    /// <summary>
    /// Looked up by name in each of the assemblies in turn.
    /// </summary>
    private Type? Lookup(string name)
    {
        // An empty name, from two delimiters in a row, counts as unknown.
        if (name.Length == 0) return null;
        foreach (var assembly in _assemblies)
        {
            // The first assembly that knows the name wins. Assembly.GetType gives null, not an
            // exception, for a name it lacks.
            if (assembly.GetType(name) is { } type) return type;
        }
        return null;
    }
}

/// <summary>
/// Writes the game's objects, changing what each one is held as only by what it is: a name is not written a
/// second time but refers back to the one already written, and an object already written is referred back to
/// rather than written again.
/// </summary>
internal sealed class SaveWriter
{
    private readonly BinaryWriter _out;
    private readonly SaveTables _tables;
    private readonly SaveFields _fields = new();
    /// <summary>
    /// Compared by reference, so objects that are merely equal are still written separately.
    /// </summary>
    private readonly Dictionary<object, int> _objects = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<string, int> _names = new();

    public SaveWriter(Stream stream, Setup.GameTables tables)
    {
        _out = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        _tables = new SaveTables(tables);
    }

    public void WriteHeader(int version, IReadOnlyList<string> mods)
    {
        _out.Write(0x56534748u);
        _out.Write(version);
        _out.Write(mods.Count);
        foreach (var mod in mods)
            _out.Write(mod);
    }

    public void Flush() => _out.Flush();

    private void Name(string name)
    {
        if (_names.TryGetValue(name, out var number))
        {
            _out.Write(number);
            return;
        }

        // A new name is numbered by how many came before it and written with its text; later uses
        // write the number alone. "A", "B", "A" gives 0 "A", 1 "B", 0.
        number = _names.Count;
        _names[name] = number;
        _out.Write(number);
        _out.Write(name);
    }

    private void TypeName(Type type) => Name(SaveTypes.NameOf(type));

    public void Value(object? value)
    {
        switch (value)
        {
            case null:
                Tag(SaveTag.Null);
                return;
            case bool b:
                Tag(SaveTag.Bool); _out.Write(b);
                return;
            case byte b:
                Tag(SaveTag.Byte); _out.Write(b);
                return;
            case sbyte b:
                Tag(SaveTag.SByte); _out.Write(b);
                return;
            case short b:
                Tag(SaveTag.Int16); _out.Write(b);
                return;
            case ushort b:
                Tag(SaveTag.UInt16); _out.Write(b);
                return;
            case int b:
                Tag(SaveTag.Int32); _out.Write(b);
                return;
            case uint b:
                Tag(SaveTag.UInt32); _out.Write(b);
                return;
            case long b:
                Tag(SaveTag.Int64); _out.Write(b);
                return;
            case ulong b:
                Tag(SaveTag.UInt64); _out.Write(b);
                return;
            case double b:
                Tag(SaveTag.Double); _out.Write(b);
                return;
            case float b:
                Tag(SaveTag.Single); _out.Write(b);
                return;
            case char b:
                // Written as two bytes because BinaryWriter.Write(char) encodes as UTF-8 and
                // throws on a lone surrogate.
                Tag(SaveTag.Char); _out.Write((ushort)b);
                return;
            case string s:
                Tag(SaveTag.String); _out.Write(s);
                return;
            // Tested before the value-type branch, since an enum is a value type. Every underlying
            // type is widened to a long.
            case Enum e:
                Tag(SaveTag.Enum); TypeName(e.GetType());
                _out.Write(Convert.ToInt64(e, System.Globalization.CultureInfo.InvariantCulture));
                return;
        }

        var type = value.GetType();

        // A boxed structure has no identity, so it is written whole each time and never numbered.
        if (type.IsValueType) // A structure is never held apart.
        {
            Tag(SaveTag.Struct); TypeName(type);
            Fields(value, type);
            return;
        }

        // Table entries are written as kind and index, before the reference check, so their
        // contents are never written and they never take an object number.
        if (_tables.TryPlace(value, out var place))
        {
            Tag(SaveTag.Table);
            _out.Write(place.Kind);
            _out.Write(place.Index);
            return;
        }

        if (_objects.TryGetValue(value, out var number))
        {
            Tag(SaveTag.Reference);
            _out.Write(number);
            return;
        }

        if (value is Delegate)
            throw new NotSupportedException($"This kind of object cannot be saved: {type}.");

        // What the compiler builds to iterate with is turned into an array of what it yields.
        if (type.Name.StartsWith("<", StringComparison.Ordinal) && value is System.Collections.IEnumerable enumerable
            && ElementOf(type) is { } element)
        {
            var elements = enumerable.Cast<object?>().ToArray();
            var array = Array.CreateInstance(element, elements.Length);
            for (var i2 = 0; i2 < elements.Length; i2++)
                array.SetValue(elements[i2], i2);
            value = array;
            type = array.GetType();
        }

        // Numbered before its contents are written, so a path inside them that leads back here
        // writes a reference instead of recursing without end. Numbers run 0, 1, 2… in first-write
        // order.
        _objects[value] = _objects.Count;

        switch (value)
        {
            case Array array:
                Tag(SaveTag.Array); TypeName(type.GetElementType()!);
                _out.Write(array.Length);
                foreach (var item in array) Value(item);
                return;

            case System.Collections.IDictionary dictionary:
                Tag(SaveTag.Dictionary); TypeName(type);
                _out.Write(dictionary.Count);
                foreach (System.Collections.DictionaryEntry pair in dictionary)
                {
                    Value(pair.Key);
                    Value(pair.Value);
                }
                return;

            // Only List, HashSet and SortedSet are written by count and items. Other collections
            // fall through and are written field by field.
            case System.Collections.IEnumerable collection when SaveTypes.IsCollection(type):
                Tag(SaveTag.Collection); TypeName(type);
                var items = collection.Cast<object?>().ToArray();
                _out.Write(items.Length);
                foreach (var item in items) Value(item);
                return;

            default:
                Tag(SaveTag.Object); TypeName(type);
                Fields(value, type);
                return;
        }
    }

    /// <summary>
    /// The first IEnumerable&lt;T&gt; among the interfaces decides the element type. It is null
    /// when only the non-generic interface is present.
    /// </summary>
    private static Type? ElementOf(Type type) =>
        type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];

    private void Fields(object value, Type type)
    {
        var fields = _fields.Of(type);
        _out.Write(fields.Length);
        foreach (var (name, field) in fields)
        {
            Name(name);
            Value(field.GetValue(value));
        }
    }

    private void Tag(SaveTag tag) => _out.Write((byte)tag);
}
