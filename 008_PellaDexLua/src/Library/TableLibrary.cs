/*
 * Builds the global "table" library: Open creates a fresh table, stores it under that global name
 * and fills it with host functions, each taking the calling state and the argument array and
 * returning its results as an array. The sequence functions take their default bounds from the
 * table's Length. Sort copies elements 1..Length into an array, orders it with a stable merge sort
 * driven by either the runtime's less-than or a script comparator, then writes them back.
 */
using PellaDex.Lua.Runtime;

namespace PellaDex.Lua.Library;

/// <summary>The <c>table</c> library.</summary>
internal static class TableLibrary
{
    public static void Open(LuaState state)
    {
        LuaTable table = new();
        state.Globals.Set("table", table);

        Add(table, "insert", Insert);
        Add(table, "remove", Remove);
        Add(table, "concat", (_, a) =>
        {
            LuaTable t = Args.Table(a, 0, "concat");
            string sep = Args.OptString(a, 1, "concat") ?? "";
            long i = Args.OptInteger(a, 2, "concat", 1);
            // The defaults cover 1..Length; when i exceeds j the loop does not run and the result
            // is the empty string.
            long j = Args.OptInteger(a, 3, "concat", t.Length);
            System.Text.StringBuilder builder = new();
            for (long k = i; k <= j; k++)
            {
                LuaValue value = t.Get(k);
                if (!value.IsString && !value.IsNumber)
                {
                    throw new LuaException($"invalid value (at index {k}) in table for 'concat'");
                }

                builder.Append(value.ToString());
                // The separator goes only between items: for {"a","b","c"} and ", " the result is
                // "a, b, c".
                if (k < j)
                {
                    builder.Append(sep);
                }
            }

            return Args.One(builder.ToString());
        });
        Add(table, "unpack", (_, a) =>
        {
            LuaTable t = Args.Table(a, 0, "unpack");
            long i = Args.OptInteger(a, 1, "unpack", 1);
            long j = Args.OptInteger(a, 2, "unpack", t.Length);
            // This caps the result at 100000 values; an empty range, with i greater than j, yields
            // no results.
            if (j - i >= 100000)
            {
                throw new LuaException("too many results to unpack");
            }

            System.Collections.Generic.List<LuaValue> pack = new();
            for (long k = i; k <= j; k++)
            {
                pack.Add(t.Get(k));
            }

            return pack.ToArray();
        });
        Add(table, "pack", (_, a) =>
        {
            LuaTable t = new();
            for (int k = 0; k < a.Length; k++)
            {
                t.Set(k + 1L, a[k]);
            }

            // "n" records the argument count, so trailing nils still count: pack(1, nil) stores n
            // = 2.
            t.Set("n", (long)a.Length);
            return Args.One(t);
        });
        Add(table, "sort", Sort);
    }

    private static void Add(LuaTable table, string name, System.Func<LuaState, LuaValue[], LuaValue[]> body)
    {
        table.Set(name, LuaState.Function(name, body));
    }

    private static LuaValue[] Insert(LuaState state, LuaValue[] a)
    {
        LuaTable table = Args.Table(a, 0, "insert");
        long length = table.Length;
        // Two arguments append at Length + 1; only the three-argument form takes a position, which
        // may be 1 through Length + 1.
        if (a.Length == 2)
        {
            table.Set(length + 1, a[1]);
            return Args.None;
        }

        if (a.Length != 3)
        {
            throw new LuaException("wrong number of arguments to 'insert'");
        }

        long position = Args.Integer(a, 1, "insert");
        if (position < 1 || position > length + 1)
        {
            throw Args.Bad(1, "insert", "position out of bounds");
        }

        // The shift runs from the top down so no element is overwritten before it moves: with
        // length 3 and position 2, index 3 goes to 4, then 2 goes to 3, then the new value lands
        // at 2.
        for (long k = length; k >= position; k--)
        {
            table.Set(k + 1, table.Get(k));
        }

        table.Set(position, a[2]);
        return Args.None;
    }

    private static LuaValue[] Remove(LuaState state, LuaValue[] a)
    {
        LuaTable table = Args.Table(a, 0, "remove");
        long length = table.Length;
        // Without a position, the last element is removed.
        long position = Args.OptInteger(a, 1, "remove", length);
        // This accepts positions 1 to Length + 1, plus a position equal to Length even when that
        // is 0. The unsigned cast turns 0 or a negative position into a huge value, so it fails;
        // for length 3, position 5 gives 4 > 3 and is rejected.
        if (position != length && ((ulong)(position - 1) > (ulong)length))
        {
            throw Args.Bad(1, "remove", "position out of bounds");
        }

        LuaValue removed = table.Get(position);
        // Each later element moves down one, then the old last slot is cleared so the sequence
        // shrinks by one.
        while (position < length)
        {
            table.Set(position, table.Get(position + 1));
            position++;
        }

        table.Set(position, LuaValue.Nil);
        return Args.One(removed);
    }

    private static LuaValue[] Sort(LuaState state, LuaValue[] a)
    {
        LuaTable table = Args.Table(a, 0, "sort");
        LuaValue compare = Args.At(a, 1);
        if (!compare.IsNil && compare.AsFunction == null)
        {
            throw Args.Bad(1, "sort", "function expected");
        }

        // Only the sequence 1..Length is sorted; other keys are left alone.
        int count = (int)table.Length;
        LuaValue[] values = new LuaValue[count];
        for (int i = 0; i < count; i++)
        {
            values[i] = table.Get(i + 1);
        }

        // A non-nil comparator is called with each pair, and only the truthiness of its first
        // result counts.
        LuaValue[] sorted = MergeSort(values, (x, y) =>
            compare.IsNil ? state.LessThan(x, y) : LuaState.First(state.Call(compare, new[] { x, y })).IsTruthy);

        for (int i = 0; i < count; i++)
        {
            table.Set(i + 1, sorted[i]);
        }

        return Args.None;
    }

    /// <summary>A stable merge sort that, unlike the runtime sort, preserves the order of equal elements.</summary>
    private static LuaValue[] MergeSort(LuaValue[] values, System.Func<LuaValue, LuaValue, bool> less)
    {
        // Arrays of zero or one element are already ordered and are returned as they are.
        if (values.Length <= 1)
        {
            return values;
        }

        int mid = values.Length / 2;
        // Range slicing copies each half, so the input array is never changed.
        LuaValue[] left = MergeSort(values[..mid], less);
        LuaValue[] right = MergeSort(values[mid..], less);

        LuaValue[] merged = new LuaValue[values.Length];
        int l = 0;
        int r = 0;
        int k = 0;
        while (l < left.Length && r < right.Length)
        {
            // The right element is taken only when strictly less; on a tie the left one wins,
            // which keeps equal elements in their original order.
            merged[k++] = less(right[r], left[l]) ? right[r++] : left[l++];
        }

        // Once one side runs out, the rest of the other side is already ordered and is copied
        // straight over.
        while (l < left.Length)
        {
            merged[k++] = left[l++];
        }

        while (r < right.Length)
        {
            merged[k++] = right[r++];
        }

        return merged;
    }
}
