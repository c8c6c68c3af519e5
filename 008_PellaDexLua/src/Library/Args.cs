/*
 * Pulls typed values out of a Lua call's argument array for library functions, throwing
 * LuaException messages in Lua's bad-argument form. Each checker reads through At, so a missing
 * position behaves like nil. Positions are zero-based here and Bad adds one for the message.
 */
using PellaDex.Lua.Runtime;

namespace PellaDex.Lua.Library;

/// <summary>
/// Argument extraction with Lua's bad-argument error convention:
/// "bad argument #N to 'name' (expected, got actual)".
/// </summary>
internal static class Args
{
    /// <summary>
    /// Reading past the end yields nil, so trailing optional arguments need no length check.
    /// </summary>
    public static LuaValue At(LuaValue[] args, int i) => i < args.Length ? args[i] : LuaValue.Nil;

    public static LuaException Bad(int i, string function, string message) =>
        new($"bad argument #{i + 1} to '{function}' ({message})");

    /// <summary>
    /// An absent position reports "no value", while an explicit nil reports "nil".
    /// </summary>
    private static LuaException Expected(LuaValue[] args, int i, string function, string what) =>
        Bad(i, function, what + " expected, got " + (i < args.Length ? LuaState.TypeName(args[i]) : "no value"));

    public static LuaValue Any(LuaValue[] args, int i, string function)
    {
        // The position must exist, but an explicit nil passes.
        if (i >= args.Length)
        {
            throw Bad(i, function, "value expected");
        }

        return args[i];
    }

    public static LuaTable Table(LuaValue[] args, int i, string function) =>
        At(args, i).AsTable ?? throw Expected(args, i, function, "table");

    public static LuaFunction Function(LuaValue[] args, int i, string function) =>
        At(args, i).AsFunction ?? throw Expected(args, i, function, "function");

    public static string String(LuaValue[] args, int i, string function)
    {
        LuaValue value = At(args, i);
        // Numbers become their Lua text, so 2.0 gives "2.0" and 7 gives "7".
        return value.IsString ? value.AsString :
            value.IsNumber
                ? value.ToString() // numbers coerce in string libraries
                : throw Expected(args, i, function, "string");
    }

    /// <summary>
    /// Only nil or absence gives null; other non-strings still throw through String.
    /// </summary>
    public static string? OptString(LuaValue[] args, int i, string function) =>
        At(args, i).IsNil ? null : String(args, i, function);

    public static LuaValue Number(LuaValue[] args, int i, string function)
    {
        LuaValue value = Runtime.Numbers.Coerce(At(args, i));
        return value.IsNumber ? value : throw Expected(args, i, function, "number");
    }

    public static long Integer(LuaValue[] args, int i, string function)
    {
        LuaValue value = At(args, i);
        // For strings, "3.0" returns 3; "3.5" is a numeral without an integer, so it gets that
        // message; "abc" falls through to "number expected".
        if (value.IsString)
        {
            if (Runtime.Numbers.ToInteger(value) is { } coerced)
            {
                return coerced;
            }

            if (Runtime.Numbers.Coerce(value).IsNumber)
            {
                throw Bad(i, function, "number has no integer representation"); // "abc" says expected number
            }
        }

        if (Runtime.Numbers.Coerce(value) is { IsNumber: true } number)
        {
            // A float such as 2.5 throws here, while 4.0 returns 4.
            return Runtime.Numbers.ToInteger(number) ?? throw Bad(i, function, "number has no integer representation");
        }

        throw Expected(args, i, function, "number");
    }

    /// <summary>
    /// The fallback applies only to nil or absence, never to a wrong type.
    /// </summary>
    public static long OptInteger(LuaValue[] args, int i, string function, long fallback) =>
        At(args, i).IsNil ? fallback : Integer(args, i, function);

    public static LuaValue[] One(LuaValue v) => [v];

    public static LuaValue[] None => [];
}
