using System.Reflection;

namespace PellaDex.Sim.Saving;

/// <summary>
/// So the choices, the rolls that were put off to after the start, and the setup are copied into the game
/// that was running, so that loading keeps the things that are about to happen rather than deciding them
/// again as a second game. Objects are matched up between the two saved games by what they identify
/// themselves with, and there is usually only one of each, so a match that is not an exact one is held back
/// rather than joined wrongly.
/// </summary>
public static class StateMerge
{
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    /// <summary>
    /// The old game's state is copied into the game that was running, rather than the game being replaced,
    /// because everything else holds a reference to the running one.
    /// </summary>
    public static void Into(Game game, Game newer)
    {
        var target = new Dictionary<object, object?>(ReferenceEqualityComparer.Instance);
        var tables = new SaveTables(game.Tables);
        var running = Keyed(game, tables);
        var incoming = Keyed(newer, tables);
        foreach (var (key, added) in incoming)
        {
            // The key includes the runtime type, so a planet and a fleet with the same ObjectId
            // never meet. Only one-to-one matches join.
            if (added.Count == 1 && running.TryGetValue(key, out var before) && before.Count == 1)
                target[added[0]] = before[0];
        }
        target[newer] = game;

        // The references inside each copied object follow it to wherever it ended up.
        object? Follow(object? value) => value is not null && target.TryGetValue(value, out var remapped) ? remapped : value;

        var copied = new List<object>();
        // Everything is gathered before anything is rewritten, so the walk never follows a
        // reference already moved into the running game.
        Walk(newer, tables, copied.Add);
        foreach (var item in copied)
        {
            switch (item)
            {
                case Array array when array.GetType().GetElementType()!.IsPrimitive:
                    break;
                case Array array:
                    for (var i = 0; i < array.Length; i++) array.SetValue(Remap(array.GetValue(i), Follow), i);
                    break;
                case System.Collections.IList list when !IsLeafCollection(item.GetType()):
                    for (var i = 0; i < list.Count; i++) list[i] = Remap(list[i], Follow);
                    break;
                case System.Collections.IDictionary dictionary when !IsLeafCollection(item.GetType()):
                {
                    var pairs = dictionary.Cast<System.Collections.DictionaryEntry>().Select(e => (Remap(e.Key, Follow), Remap(e.Value, Follow))).ToList();
                    // Remapping a key can change its hash, so all pairs are taken out first and
                    // reinserted. Two keys remapped to one object leave only the later pair.
                    dictionary.Clear();
                    foreach (var (key, entry) in pairs)
                        dictionary[key!] = entry;
                    break;
                }
                case System.Collections.IEnumerable enumerable when AddMethod(item.GetType()) is { } add:
                {
                    // A set or queue keeps its items in storage of its own, so it is emptied and refilled.
                    var values = enumerable.Cast<object?>().Select(v => Remap(v, Follow)).ToList();
                    item.GetType().GetMethod("Clear", Type.EmptyTypes)!.Invoke(item, null);
                    foreach (var value in values)
                        add.Invoke(item, new object?[] { value });
                    break;
                }
                default:
                    // Fields are read from the incoming object and set on its counterpart, or on
                    // itself when unmatched. This is where the copy happens.
                    if (item is not System.Collections.IEnumerable || !IsLeafCollection(item.GetType()))
                    {
                        var remapped = Follow(item);
                        foreach (var field in Fields(item.GetType()))
                            field.SetValue(remapped, Remap(field.GetValue(item), Follow));
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// What an object is told apart by: its index for the things that are told apart by one, and for a ship
    /// by its number rather than where it is, and for a design the same key as the finished ship once it has
    /// become one.
    /// </summary>
    private static long? Key(object value) => value switch
    {
        Game or Galaxy.Universe or Time.Calendar => 0,
        Players.Player p => p.Index,
        Galaxy.Star s => s.Index,
        Galaxy.StarCenter c => c.Star,
        Galaxy.Planet p => p.ObjectId,
        Galaxy.Wormhole w => w.ObjectId,
        Players.Fleet f => f.ObjectId,
        Players.Colony c => c.Planet.ObjectId,
        Players.Design { ShipId: >= 0 } d => d.ShipId,
        Players.Design { Slot: >= 0, Owner: { } p } d => -1L - p.Index * 1000L - d.Slot,
        Players.Advisor a => a.Id,
        Players.SpyMission m => m.Id,
        Combat.Battle b => b.Id,
        Combat.BattleObject b => b.Id,
        _ => null
    };

    private static Dictionary<(Type Type, long Key), List<object>> Keyed(Game game, SaveTables tables)
    {
        var keyed = new Dictionary<(Type, long), List<object>>();
        Walk(game, tables, o =>
        {
            // Keyless objects are never matched. An unbuilt design keys as -1 - owner index × 1000
            // - slot, so owner 2 and slot 5 give -2006, below every ShipId.
            if (Key(o) is { } key)
            {
                if (!keyed.TryGetValue((o.GetType(), key), out var list))
                    keyed[(o.GetType(), key)] = list = [];
                list.Add(o);
            }
        });
        return keyed;
    }

    /// <summary>
    /// Everything reachable from the root, stopping at what is not written out, so that this follows the
    /// same points the writing stops at.
    /// </summary>
    private static void Walk(object root, SaveTables tables, Action<object> visit)
    {
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<object>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var item = stack.Pop();
            if (!seen.Add(item)) continue;
            visit(item);
            foreach (var child in Children(item))
            {
                // Leaves are never pushed, so they are never keyed or written into.
                if (child is not null && !IsLeaf(child, tables)) stack.Push(child);
            }
        }
    }

    private static IEnumerable<object?> Children(object item)
    {
        switch (item)
        {
            case Array array when array.GetType().GetElementType()!.IsPrimitive:
                yield break;
            case Array array:
                foreach (var value in array) foreach (var reference in References(value)) yield return reference;
                yield break;
            case System.Collections.IDictionary dictionary:
                foreach (System.Collections.DictionaryEntry entry in dictionary) { yield return entry.Key; yield return entry.Value; }
                yield break;
            case System.Collections.IEnumerable enumerable when item.GetType().IsGenericType && item is not string:
                foreach (var value in enumerable) foreach (var reference in References(value)) yield return reference;
                yield break;
        }

        foreach (var field in Fields(item.GetType()))
            foreach (var reference in References(field.GetValue(item)))
                yield return reference;
    }

    private static IEnumerable<object> References(object? value)
    {
        if (value is null || value is string || value.GetType().IsPrimitive || value is Enum)
            yield break;

        if (!value.GetType().IsValueType)
        {
            yield return value;
            yield break;
        }

        // Something embedded in another object, which still holds objects of its own.
        foreach (var field in Fields(value.GetType()))
            foreach (var reference in References(field.GetValue(value)))
                yield return reference;
    }

    /// <summary>
    /// A structure is changed as a whole, which puts the references it holds back, so the references inside
    /// it have to follow what they point to.
    /// </summary>
    private static object? Remap(object? value, Func<object?, object?> map)
    {
        if (value is null || value is string || value.GetType().IsPrimitive || value is Enum)
            return value;

        if (!value.GetType().IsValueType)
            return map(value);

        var fields = Fields(value.GetType()).ToList();
        if (fields.Count == 0) return value;
        // This writes into the boxed copy, which is returned for the caller to store back.
        foreach (var field in fields)
            field.SetValue(value, Remap(field.GetValue(value), map));
        return value;
    }

    /// <summary>
    /// Things that are the same now as then and are not written out, so reaching them cannot accidentally
    /// link two and the copy stays out of them: a table, a delegate, or a name for one, which are shared.
    /// </summary>
    private static bool IsLeaf(object value, SaveTables tables) =>
        value is string or Type or Delegate or MemberInfo || tables.TryPlace(value, out _)
        || value is Setup.GameTables or IComputerPlayer;

    /// <summary>
    /// A dictionary or set of something that is the same now as then, which is held as it is, so its
    /// contents are intact, rather than as references that copying can change one half of.
    /// </summary>
    private static bool IsLeafCollection(Type type) =>
        type.IsGenericType && type.GetGenericArguments().All(a => a.IsPrimitive || a.IsEnum || a == typeof(string))
        && type.GetGenericTypeDefinition() != typeof(List<>);

    private static MethodInfo? AddMethod(Type type)
    {
        if (!type.IsGenericType || type.GetGenericArguments().Length != 1 || IsLeafCollection(type)
            || type.GetMethod("Clear", Type.EmptyTypes) is null)
            return null;
        var element = type.GetGenericArguments()[0];
        return type.GetMethod("Add", new[] { element }) ?? type.GetMethod("Enqueue", new[] { element });
    }

    private static IEnumerable<FieldInfo> Fields(Type type)
    {
        // DeclaredOnly returns each level's own fields, so climbing the base types finds inherited
        // private fields exactly once.
        for (var t = type; t is not null && t != typeof(object); t = t.BaseType!)
        {
            foreach (var field in t.GetFields(Instance))
                if (!field.IsLiteral && !field.IsStatic && !field.IsDefined(typeof(NotSavedAttribute)))
                    yield return field;
        }
    }
}
