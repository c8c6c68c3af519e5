using System.Globalization;

namespace PellaDex.Lua.Runtime;

/// <summary>A cell: the unit Lua captures. Every variable that any closure
/// reaches lives in a box, so assignment is visible to all of them.</summary>
internal sealed class Box(LuaValue value)
{
    public LuaValue Value = value;
}

/// <summary>The compiled body of a <c>for n = ...</c> loop. The bounds are read
/// once, as Lua specifies, and the control variable is a fresh box each pass so
/// a closure made inside the body keeps its own value.</summary>
internal static class ForLoop
{
    public static Signal Numeric(Frame f, LuaValue start, LuaValue limit, LuaValue step, int slot, Stat body)
    {
        LuaState state = f.State;
        if (!start.IsNumber) throw state.Error("'for' initial value must be a number");
        if (!limit.IsNumber) throw state.Error("'for' limit must be a number");
        if (!step.IsNumber) throw state.Error("'for' step must be a number");

        // The integer loop is used only when start and step are both integers; a float limit is
        // clipped into it. Any other mix runs the float loop.
        if (start.IsInteger && step.IsInteger)
        {
            long value = start.AsInteger;
            long increment = step.AsInteger;
            if (increment == 0) throw state.Error("'for' step is zero");

            // The limit is clipped to an integer; a NaN limit runs no pass.
            long? max = IntegerLimit(limit, increment);
            // A start already past the limit runs no pass: for i = 5, 1 does nothing.
            if (max is null || (increment > 0 ? value > max.Value : value < max.Value))
                return Signal.Normal;

            // The count is taken before the first pass, so an overflowing bound
            // cannot turn the loop into an endless one.
            ulong count = increment > 0
                ? (ulong)(max!.Value - value) / (ulong)increment
                : (ulong)(value - max!.Value) / (ulong)(increment == long.MinValue ? long.MinValue : -increment);

            // count is the number of passes after the first: 1 to 10 step 3 gives (10-1)/3 = 3, so
            // values 1, 4, 7, 10. The unsigned cast keeps the difference exact beyond
            // long.MaxValue.
            while (true)
            {
                f.Locals[slot] = new Box(LuaValue.Of(value));
                state.Spend();
                Signal signal = body(f);
                if (signal == Signal.Break) return Signal.Normal;
                if (signal == Signal.Return) return signal;
                // count is tested before the increment, so value never steps past max and cannot
                // wrap.
                if (count-- == 0) return Signal.Normal;
                value += increment;
            }
        }

        double index = start.AsFloat;
        double last = limit.AsFloat;
        double by = step.AsFloat;
        if (by == 0) throw state.Error("'for' step is zero");

        // A NaN start or limit fails both comparisons, so no pass runs.
        while (by > 0 ? index <= last : index >= last)
        {
            f.Locals[slot] = new Box(LuaValue.Of(index));
            state.Spend();
            Signal signal = body(f);
            if (signal == Signal.Break) return Signal.Normal;
            if (signal == Signal.Return) return signal;
            index += by;
        }
        return Signal.Normal;
    }

    /// <summary>The last integer the control variable may reach, clipped to the
    /// 64-bit range, or none when the limit is NaN.</summary>
    private static long? IntegerLimit(LuaValue limit, long step)
    {
        if (limit.IsInteger) return limit.AsInteger;
        double d = limit.AsFloat;
        if (double.IsNaN(d)) return null;
        // Rounding is toward the start side: limit 3.7 gives 3 with a positive step, and -3.7
        // gives -3 with a negative one.
        double floored = step > 0 ? Math.Floor(d) : Math.Ceiling(d);
        // Out-of-range values are clipped before the cast, because the cast alone cannot represent
        // them.
        return floored >= 9.223372036854776E18 ? long.MaxValue
            : floored <= -9.223372036854776E18 ? long.MinValue
            : (long)floored;
    }

    /// <summary>
    /// iterator holds the generator, its state and the initial control value. Missing results fill
    /// slots with nil, and extra ones are dropped.
    /// </summary>
    public static Signal Generic(Frame f, LuaValue[] iterator, int[] slots, Stat body)
    {
        LuaState state = f.State;
        LuaValue generator = iterator[0];
        LuaValue control = iterator[2];

        while (true)
        {
            var produced = state.Call(generator, [iterator[1], control]);
            LuaValue first = produced.Length > 0 ? produced[0] : LuaValue.Nil;
            if (first.IsNil) return Signal.Normal;
            // Only the first result feeds the next call; the loop ends when it is nil.
            control = first;

            for (int i = 0; i < slots.Length; i++)
                f.Locals[slots[i]] = new Box(i < produced.Length ? produced[i] : LuaValue.Nil);

            Signal signal = body(f);
            if (signal == Signal.Break) return Signal.Normal;
            if (signal == Signal.Return) return signal;
        }
    }
}

/// <summary>The C library's string.format, reduced to what scripts use: every
/// conversion resolves its own inf and nan rather than leaving it to the host's
/// numeric formatting.</summary>
internal static class Format
{
    private static readonly CultureInfo _invariant = CultureInfo.InvariantCulture;

    public static string F(double d, int precision) =>
        Special(d, false) ?? d.ToString("F" + precision.ToString(_invariant), _invariant);

    public static string E(double d, int precision, bool upper)
    {
        string? special = Special(d, upper);
        if (special != null) return special;

        // The host pads the exponent to three digits; C pads it to two.
        string raw = d.ToString((upper ? "E" : "e") + precision.ToString(_invariant), _invariant);
        int mark = raw.IndexOfAny(['e', 'E']);
        // The sign after the mark is kept and zeros are stripped before padding to two: "e+003"
        // becomes "e+03", and "e+000" becomes "e+00".
        string digits = raw[..mark], exponent = raw[(mark + 2)..].TrimStart('0');
        return digits + raw[mark] + raw[mark + 1] + exponent.PadLeft(2, '0');
    }

    public static string G(double d, int precision, bool alternate, bool upper)
    {
        string? special = Special(d, upper);
        if (special != null) return special;

        // C treats a %g precision of 0 as 1.
        int significant = precision == 0 ? 1 : precision;
        string scientific = E(d, significant - 1, upper);
        int exponent = int.Parse(scientific[(scientific.IndexOfAny(['e', 'E']) + 1)..], NumberStyles.AllowLeadingSign, _invariant);

        // Scientific form is used when exponent < -4 or >= precision: 1e-5 gives "1e-05", while
        // 123.456 at precision 6 gives F with 3 decimals.
        string text = exponent < -4 || exponent >= significant ? scientific : F(d, significant - 1 - exponent);
        // The alternate form keeps trailing zeros.
        if (alternate) return text;
        int mark = text.IndexOfAny(['e', 'E']);
        string mantissa = mark < 0 ? text : text[..mark];
        string tail = mark < 0 ? "" : text[mark..];
        // Trimming only after a point keeps integers like "100" intact.
        if (mantissa.Contains('.', StringComparison.Ordinal)) mantissa = mantissa.TrimEnd('0').TrimEnd('.');
        return mantissa + tail;
    }

    private static string? Special(double d, bool upper)
    {
        // A NaN keeps its sign bit in the output.
        if (double.IsNaN(d)) return (double.IsNegative(d) ? "-" : "") + (upper ? "NAN" : "nan");
        if (double.IsInfinity(d)) return (d < 0 ? "-" : "") + (upper ? "INF" : "inf");
        return null;
    }
}

/// <summary>One activation: where this call's locals and captures live.</summary>
internal sealed class Frame(LuaState state, Box[] upvalues, int slots, LuaValue[] varargs)
{
    public LuaState State { get; } = state;
    public Box[] Up { get; } = upvalues;
    public Box[] Locals { get; } = new Box[slots];
    public LuaValue[] Varargs { get; } = varargs;
    public LuaValue[] Returned { get; set; } = Array.Empty<LuaValue>();
}
