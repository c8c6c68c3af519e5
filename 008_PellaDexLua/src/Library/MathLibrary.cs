/*
 * Builds the global "math" table of constants and host functions for a LuaState. Most functions
 * keep Lua's split between integer and float values: rounding returns an integer when the result
 * fits, and fmod and abs stay integer for integer input. min and max compare through the state's
 * LessThan. random draws from the state's random source and throws when that source is absent.
 */
using PellaDex.Lua.Runtime;

namespace PellaDex.Lua.Library;

/// <summary>
/// The math library: integer versus float arithmetic, min and max through
/// the state's comparison, integer-only ult, and math.random drawing from
/// the state's random source.
/// </summary>
internal static class MathLibrary
{
    public static void Open(LuaState state)
    {
        var table = new LuaTable();
        state.Globals.Set("math", table);
        table.Set("pi", Math.PI);
        table.Set("huge", double.PositiveInfinity);
        table.Set("maxinteger", long.MaxValue);
        table.Set("mininteger", long.MinValue);

        Add(table, "abs", (_, a) =>
        {
            // Integers are negated in 64-bit arithmetic, and floats go through Math.Abs.
            var n = Args.Number(a, 0, "abs");
            return Args.One(n.IsInteger
                ? LuaValue.Of(n.AsInteger < 0 ? -n.AsInteger : n.AsInteger)
                : LuaValue.Of(Math.Abs(n.AsFloat)));
        });
        // Both use Round, so integers pass through unchanged.
        Add(table, "floor", (_, a) => Args.One(Round(Args.Number(a, 0, "floor"), Math.Floor)));
        Add(table, "ceil", (_, a) => Args.One(Round(Args.Number(a, 0, "ceil"), Math.Ceiling)));
        Add(table, "sqrt", (_, a) => Args.One(Math.Sqrt(Args.Number(a, 0, "sqrt").AsFloat)));
        Add(table, "fmod", (_, a) =>
        {
            var x = Args.Number(a, 0, "fmod");
            var y = Args.Number(a, 1, "fmod");
            if (x.IsInteger && y.IsInteger)
            {
                if (y.AsInteger == 0)
                {
                    // Argument position 1 in Args.Bad points the error at the divisor.
                    throw Args.Bad(1, "fmod", "zero");
                }

                // A divisor of -1 always gives 0, which keeps mininteger % -1 from overflowing in
                // C#.
                return Args.One(y.AsInteger == -1 ? 0L : x.AsInteger % y.AsInteger);
            }

            // C#'s % on doubles takes the sign of the dividend, as fmod does.
            return Args.One(x.AsFloat % y.AsFloat);
        });
        Add(table, "modf", (_, a) =>
        {
            var x = Args.Number(a, 0, "modf");
            var real = x.AsFloat;
            // Truncates toward zero, so -2.5 splits into -2.0 and -0.5.
            var whole = real >= 0 ? Math.Floor(real) : Math.Ceiling(real);
            // The first result is always a float, even when the whole part fits in an integer.
            // Infinite input gives a fraction of 0.
            var integer = Numbers.FloatToInteger(whole) is { } i && double.IsFinite(real)
                ? LuaValue.Of((double)i)
                : LuaValue.Of(whole);
            return [integer, LuaValue.Of(double.IsInfinity(real) ? 0d : real - whole)];
        });
        Add(table, "tointeger", (_, a) =>
        {
            var v = Args.At(a, 0);
            // Floats convert only when FloatToInteger yields a value; any other value becomes nil.
            LuaValue result = v.IsInteger ? v
                : v.IsFloat && Numbers.FloatToInteger(v.AsFloat) is { } i ? LuaValue.Of(i)
                : LuaValue.Nil;
            return Args.One(result);
        });
        Add(table, "type", (_, a) =>
        {
            var v = Args.Any(a, 0, "type");
            return Args.One(
                v.IsInteger ? LuaValue.Of("integer")
                : v.IsFloat ? LuaValue.Of("float")
                : LuaValue.Nil);
        });
        // Reinterprets both integers as unsigned, so -1 compares greater than every non-negative
        // value.
        Add(table, "ult", (_, a) => Args.One((ulong)Args.Integer(a, 0, "ult") < (ulong)Args.Integer(a, 1, "ult")));
        // A candidate replaces the current best only when it compares strictly greater, so ties
        // keep the earlier argument; min does the same with the operands swapped.
        Add(table, "max", (s, a) => Args.One(Extreme(s, a, "max", (x, y) => s.LessThan(x, y))));
        Add(table, "min", (s, a) => Args.One(Extreme(s, a, "min", (x, y) => s.LessThan(y, x))));
        Add(table, "random", Random);
        // Accepts any arguments and returns no values.
        Add(table, "randomseed", (_, _) => Args.None);
    }

    private static void Add(LuaTable table, string name,
        Func<LuaState, LuaValue[], LuaValue[]> body)
    {
        table.Set(name, LuaState.Function(name, body));
    }

    private static LuaValue Round(LuaValue n, Func<double, double> round)
    {
        if (n.IsInteger)
        {
            return n;
        }

        var f = round(n.AsFloat);
        // A rounded float becomes an integer only when FloatToInteger accepts it; otherwise it
        // stays a float, for example 1e300.
        return Numbers.FloatToInteger(f) is { } i ? LuaValue.Of(i) : LuaValue.Of(f);
    }

    private static LuaValue Extreme(LuaState state, LuaValue[] a, string name,
        Func<LuaValue, LuaValue, bool> better)
    {
        // Index 0 is read unconditionally, so at least one number is required.
        var result = Args.Number(a, 0, name);
        for (var i = 1; i < a.Length; i++)
        {
            var candidate = Args.Number(a, i, name);
            if (better(result, candidate))
            {
                result = candidate;
            }
        }

        return result;
    }

    /// <summary>
    /// math.random(), (m) and (m, n): unit float, [1, m], [m, n]. The size
    /// of the interval has to fit in a non-negative 64-bit integer.
    /// </summary>
    private static LuaValue[] Random(LuaState state, LuaValue[] a)
    {
        var rng = state.Random
            ?? throw new LuaException("math.random is only available while a game runs (docs/modding/lua.md)");
        if (a.Length == 0)
        {
            return Args.One(rng.NextDouble());
        }

        long lower;
        long upper;
        if (a.Length == 1)
        {
            upper = Args.Integer(a, 0, "random");
            // A single argument m gives the interval [1, m].
            lower = 1;
        }
        else
        {
            lower = Args.Integer(a, 0, "random");
            upper = Args.Integer(a, 1, "random");
        }

        if (lower > upper)
        {
            throw Args.Bad(a.Length == 1 ? 0 : 1, "random", "interval is empty");
        }

        // The subtraction wraps for extreme bounds: mininteger to maxinteger wraps to -1, the cast
        // gives ulong max, and adding 1 overflows to 0, which is rejected. For the bounds 1 and 6,
        // width is 6.
        var width = (ulong)(upper - lower) + 1UL;
        if (width == 0UL || width > long.MaxValue)
        {
            throw Args.Bad(0, "random", "interval too large");
        }

        // The draw is bounded by width and offset by lower.
        return Args.One(lower + rng.Next((long)width));
    }
}
