/*
 * Installs the Lua base functions in the state's global table, along with _G and _VERSION. Each
 * function receives the calling state and its argument array and returns a result array, and Args
 * helpers check arguments and raise the bad-argument errors. Iteration relies on shared values:
 * pairs returns the registered next function itself, and ipairs returns one iterator function
 * created once per Open call. Errors travel as LuaException, which pcall and xpcall catch and turn
 * into false followed by the error value.
 */
using PellaDex.Lua.Runtime;

namespace PellaDex.Lua.Library;

/// <summary>
/// Lua 5.4 global functions: _G, printing, type conversion, raw access, metatable identity, errors,
/// and the iteration entry points.
/// </summary>
internal static class BaseLibrary
{
    public static void Open(LuaState state)
    {
        LuaTable g = state.Globals;
        g.Set("_G", g);
        g.Set("_VERSION", "Lua 5.4");

        // Arguments are joined with tab separators using their display form, and the line is
        // written only when an Output callback is set.
        Add(g, "print", (s, a) => { s.Output?.Invoke(string.Join('\t', a.Select(s.ToDisplay))); return Args.None; });
        Add(g, "type", (_, a) => Args.One(LuaState.TypeName(Args.Any(a, 0, "type"))));
        Add(g, "tostring", (s, a) => Args.One(s.ToDisplay(Args.Any(a, 0, "tostring"))));
        Add(g, "tonumber", ToNumber);
        Add(g, "rawget", (_, a) => Args.One(Args.Table(a, 0, "rawget").Get(Args.At(a, 1))));
        Add(g, "rawset", (_, a) => { Args.Table(a, 0, "rawset").Set(Args.At(a, 1), Args.At(a, 2)); return Args.One(a[0]); });
        Add(g, "rawequal", (_, a) => Args.One(Args.At(a, 0).Equals(Args.At(a, 1))));
        Add(g, "rawlen", (_, a) =>
        {
            LuaValue v = Args.At(a, 0);
            // A string reports the length of its AsString value, and any other argument must be a
            // table or Args.Table raises the error.
            return Args.One(v.IsString ? (long)v.AsString.Length : Args.Table(a, 0, "rawlen").Length);
        });

        Add(g, "next", (_, a) =>
        {
            (LuaValue key, LuaValue value) = Args.Table(a, 0, "next").Next(Args.At(a, 1));
            // A nil key from Next means traversal is finished, so a single nil is returned rather
            // than a key/value pair.
            return key.IsNil ? Args.One(LuaValue.Nil) : [key, value];
        });
        // Read back after registration so pairs can return this same function value as its
        // iterator.
        LuaValue next = g.Get("next");

        Add(g, "pairs", (s, a) =>
        {
            LuaValue t = Args.Any(a, 0, "pairs");
            LuaValue handler = s.MetaOf(t, "__pairs");
            if (!handler.IsNil)
            {
                // Only the first three results of the handler are kept as the iterator, state and
                // initial control value.
                LuaValue[] triple = s.Call(handler, [t]);
                return [Args.At(triple, 0), Args.At(triple, 1), Args.At(triple, 2)];
            }
            Args.Table(a, 0, "pairs"); // only tables and objects with __pairs are iterable
            return [next, t, LuaValue.Nil];
        });

        LuaValue ipairsStep = LuaState.Function("ipairs_iterator", (s, a) =>
        {
            // The control value is the previous index, so the first call, given 0, reads index 1,
            // and iteration stops at the first nil value.
            long i = Args.Integer(a, 1, "ipairs") + 1;
            LuaValue v = s.Index(a[0], LuaValue.Of(i));
            return v.IsNil ? Args.One(LuaValue.Nil) : [LuaValue.Of(i), v];
        });
        // The initial control value is 0, so the step function begins at index 1.
        Add(g, "ipairs", (_, a) => [ipairsStep, Args.Any(a, 0, "ipairs"), LuaValue.Of(0L)]);

        Add(g, "select", Select);

        Add(g, "setmetatable", (_, a) =>
        {
            LuaTable t = Args.Table(a, 0, "setmetatable");
            LuaValue m = Args.At(a, 1);
            if (!m.IsNil && m.AsTable is null)
            {
                throw Args.Bad(1, "setmetatable", "nil or table expected");
            }

            // A protected metatable ("__metatable" field) refuses replacement.
            LuaValue? current = t.Metatable?.Get("__metatable");
            if (current is { IsNil: false })
            {
                throw new LuaException("cannot change a protected metatable");
            }

            // A nil metatable argument clears the table's metatable.
            t.Metatable = m.AsTable;
            return Args.One(t);
        });

        Add(g, "getmetatable", (s, a) =>
        {
            LuaTable? mt = s.MetatableOf(Args.At(a, 0));
            if (mt is null)
            {
                return Args.One(LuaValue.Nil);
            }
            LuaValue locked = mt.Get("__metatable");
            // A __metatable field hides the real metatable, and its value is returned instead.
            return Args.One(locked.IsNil ? LuaValue.Of(mt) : locked);
        });

        Add(g, "assert", (_, a) =>
        {
            if (!Args.Any(a, 0, "assert").IsTruthy)
            {
                // The second argument becomes the error value as it is, so it need not be a
                // string.
                throw a.Length > 1 ? new LuaException(a[1]) : new LuaException("assertion failed!");
            }
            // On success, assert returns all of its arguments unchanged.
            return a;
        });

        Add(g, "error", (s, a) =>
        {
            LuaValue message = Args.At(a, 0);
            long level = Args.OptInteger(a, 1, "error", 1);
            // String messages gain position information unless the level is 0.
            if (message.IsString && level > 0)
            {
                throw s.Error(message.AsString);
            }
            // Non-string messages, and any message at level 0, are thrown as they are, without
            // position information.
            throw new LuaException(message) { Placed = true };
        });

        Add(g, "pcall", (s, a) =>
        {
            LuaValue fn = Args.Any(a, 0, "pcall");
            try
            {
                return [LuaValue.True, .. s.Call(fn, a[1..])];
            }
            catch (LuaException ex)
            {
                return [LuaValue.False, ex.Value];
            }
        });
        Add(g, "xpcall", (s, a) =>
        {
            LuaValue fn = Args.Any(a, 0, "xpcall");
            LuaValue handler = Args.Any(a, 1, "xpcall");
            try
            {
                return [LuaValue.True, .. s.Call(fn, a[2..])];
            }
            catch (LuaException ex)
            {
                // The handler's results follow false as xpcall's results.
                return [LuaValue.False, .. s.Call(handler, [ex.Value])];
            }
        });
    }

    private static void Add(LuaTable table, string name, Func<LuaState, LuaValue[], LuaValue[]> body)
        => table.Set(name, LuaState.Function(name, body));

    private static LuaValue[] ToNumber(LuaState state, LuaValue[] a)
    {
        LuaValue v = Args.Any(a, 0, "tonumber");
        LuaValue baseArg = Args.At(a, 1);
        if (baseArg.IsNil)
        {
            // Without a base, numbers pass through unchanged, strings are parsed as numeric
            // literals, and all other values give nil.
            return Args.One(v.IsNumber ? v : (v.IsString ? Numbers.Parse(v.AsString) : LuaValue.Nil));
        }

        long radix = Args.Integer(a, 1, "tonumber");
        if (radix is < 2 or > 36)
        {
            throw Args.Bad(1, "tonumber", "base out of range");
        }

        // Lowercasing makes letter digits case-insensitive, so "FF" and "ff" both parse in base
        // 16.
        string s = Args.String(a, 0, "tonumber").Trim().ToLowerInvariant();
        bool negative = s.StartsWith('-');
        if (negative)
        {
            s = s.Substring(1);
        }

        // An empty string, or a bare "-", yields nil.
        if (s.Length == 0)
        {
            return Args.One(LuaValue.Nil);
        }

        long acc = 0;
        foreach (char c in s)
        {
            // Any other character maps to 99, which no radix up to 36 accepts. For example, "ff"
            // in base 16 gives 15, then 15*16+15 = 255.
            int digit = char.IsAsciiDigit(c) ? c - '0' : (char.IsAsciiLetterLower(c) ? c - 'a' + 10 : 99);
            if (digit >= radix)
            {
                return Args.One(LuaValue.Nil);
            }
            acc = (acc * radix) + digit;
        }

        return Args.One(LuaValue.Of(negative ? -acc : acc));
    }

    private static LuaValue[] Select(LuaState state, LuaValue[] a)
    {
        LuaValue first = Args.At(a, 0);
        if (first.IsString && first.AsString == "#")
        {
            // The count excludes the selector argument itself.
            return Args.One(LuaValue.Of((long)(a.Length - 1)));
        }

        long n = Args.Integer(a, 0, "select");
        if (n < 0)
        {
            // For example, with three variable arguments, a.Length is 4, so n = -1 becomes 3 (the
            // last argument), n = -3 becomes 1 (all three), and n = -4 becomes 0, which is an
            // error.
            n = a.Length - 1 + n + 1; // -1 selects the last variable argument
            if (n < 1)
            {
                throw Args.Bad(0, "select", "index out of range");
            }
        }
        else if (n == 0)
        {
            throw Args.Bad(0, "select", "index out of range");
        }

        // An index past the last argument returns no values rather than raising an error.
        return n < a.Length ? a[(int)n..] : [];
    }
}
