using System.Reflection;

namespace PellaDex.Sim.Saving;

/// <summary>
/// The fields of a saved value, in a fixed order: ordinal by name. A field declared in the type
/// itself is named by its name alone, one declared in a base type by that type's name and its own.
/// </summary>
internal sealed class SaveFields
{
    /// <summary>
    /// DeclaredOnly lists each type's own fields once, since the loop below walks the base types
    /// itself. Without it, inherited fields would be listed again at every level.
    /// </summary>
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public
        | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    private readonly Dictionary<Type, (string Name, FieldInfo Field)[]> _cache = new();

    public (string Name, FieldInfo Field)[] Of(Type type)
    {
        if (_cache.TryGetValue(type, out var fields))
            return fields;

        var all = new List<(string, FieldInfo)>();
        // Stops at object and ValueType, which add no fields of their own.
        for (var declaring = type; declaring is not null
            && declaring != typeof(object) && declaring != typeof(ValueType);
            declaring = declaring.BaseType)
        {
            foreach (var field in declaring.GetFields(Instance))
            {
                // Computer-player state and fields marked [NotSaved] are not written.
                if (field.FieldType == typeof(IComputerPlayer)
                    || Attribute.IsDefined(field, typeof(NotSavedAttribute)))
                    continue;

                // The prefix keeps a base type's field from clashing with a same-named field of
                // the derived type.
                all.Add((declaring == type ? field.Name : $"{declaring.Name}.{field.Name}", field));
            }
        }

        // Ordinal order by name makes the field order independent of declaration order and
        // culture.
        fields = all.OrderBy(f => f.Item1, StringComparer.Ordinal).ToArray();
        _cache[type] = fields;
        return fields;
    }
}
