using System.Globalization;
using System.Runtime.CompilerServices;

namespace PellaDex.Lua.Runtime;

/// <summary>
/// A Lua value. Readonly struct, no boxing for nil, booleans or numbers; tagged union
/// over the runtime types of Lua 5.4. Equality and hashing follow Lua's rules.
/// </summary>
public readonly struct LuaValue : IEquatable<LuaValue>
{
    // _ref carries the string for the String tag; otherwise it is null or a
    // LuaTable/LuaFunction/LuaUserData and the tag decides which.
    private readonly object? _ref;
    private readonly long _bits; // Integer value, or the double's bits for Float.
    private readonly Tag _tag;

    private LuaValue(Tag tag, long bits, object? reference)
    {
        _tag = tag;
        _bits = bits;
        _ref = reference;
    }

    /// <summary>
    /// Order matters: IsTruthy tests _tag &gt; Tag.False, so Nil and False must stay the two lowest
    /// members, and Nil must stay zero so that default(LuaValue) is nil.
    /// </summary>
    private enum Tag : byte
    {
        Nil,
        False,
        True,
        Integer,
        Float,
        String,
        Table,
        Function,
        UserData,
    }

    public static LuaValue Nil => default;
    public static LuaValue True { get; } = new(Tag.True, 0, null);
    public static LuaValue False { get; } = new(Tag.False, 0, null);

    public LuaType Type => _tag switch
    {
        Tag.Nil => LuaType.Nil,
        Tag.False or Tag.True => LuaType.Boolean,
        Tag.Integer or Tag.Float => LuaType.Number,
        Tag.String => LuaType.String,
        Tag.Table => LuaType.Table,
        Tag.Function => LuaType.Function,
        _ => LuaType.UserData,
    };

    public bool IsNil => _tag == Tag.Nil;
    public bool IsInteger => _tag == Tag.Integer;
    public bool IsFloat => _tag == Tag.Float;
    public bool IsNumber => _tag is Tag.Integer or Tag.Float;
    public bool IsString => _tag == Tag.String;

    /// <summary>Lua truthiness: everything except nil and false is true.</summary>
    public bool IsTruthy => _tag > Tag.False;

    /// <summary>
    /// Holds the value only for Integer. For a Float this is the raw bit pattern.
    /// </summary>
    public long AsInteger => _bits;
    /// <summary>
    /// Integers widen to double here, which rounds magnitudes beyond 2^53.
    /// </summary>
    public double AsFloat => _tag == Tag.Integer ? _bits : BitConverter.Int64BitsToDouble(_bits);
    public string AsString => (string)_ref!;
    public LuaTable? AsTable => _ref as LuaTable;
    public LuaFunction? AsFunction => _ref as LuaFunction;
    public LuaUserData? AsUserData => _ref as LuaUserData;

    /// <summary>Parses a Lua number literal (decimal or 0x hex); nil if not a number.</summary>
    public static LuaValue ParseNumber(string text) => Numbers.Parse(text);

    public static LuaValue Of(bool b) => b ? True : False;
    public static LuaValue Of(long i) => new(Tag.Integer, i, null);
    public static LuaValue Of(double d) => new(Tag.Float, BitConverter.DoubleToInt64Bits(d), null);
    public static LuaValue Of(string? s) => s is null ? Nil : new(Tag.String, 0, s);
    public static LuaValue Of(LuaTable? t) => t is null ? Nil : new(Tag.Table, 0, t);
    public static LuaValue Of(LuaFunction? f) => f is null ? Nil : new(Tag.Function, 0, f);
    public static LuaValue Of(LuaUserData? u) => u is null ? Nil : new(Tag.UserData, 0, u);

    public static implicit operator LuaValue(bool b) => Of(b);
    public static implicit operator LuaValue(long i) => Of(i);
    public static implicit operator LuaValue(double d) => Of(d);
    public static implicit operator LuaValue(string? s) => Of(s);
    public static implicit operator LuaValue(LuaTable? t) => Of(t);
    public static implicit operator LuaValue(LuaFunction? f) => Of(f);

    public static bool operator ==(LuaValue a, LuaValue b) => a.Equals(b);
    public static bool operator !=(LuaValue a, LuaValue b) => !a.Equals(b);

    /// <summary>
    /// The canonical form to use as a table key: integral floats collapse to integers
    /// so that t[2] and t[2.0] address the same slot, as in Lua.
    /// </summary>
    public LuaValue AsKey()
    {
        // For example 2.0 becomes 2 and -0.0 becomes 0, while 2.5, NaN, infinities and floats from
        // 2^63 up stay floats.
        if (_tag == Tag.Float && Numbers.FloatToInteger(AsFloat) is { } i)
        {
            return Of(i);
        }

        return this;
    }

    public bool Equals(LuaValue other)
    {
        if (_tag == other._tag)
        {
            // Same subtype: floats compare with ==, so NaN never equals itself and 0.0 equals
            // -0.0.
            return _tag switch
            {
                Tag.Nil or Tag.False or Tag.True => true,
                Tag.Integer => _bits == other._bits,
                Tag.Float => AsFloat == other.AsFloat,
                Tag.String => string.Equals((string?)_ref, (string?)other._ref, StringComparison.Ordinal),
                _ => ReferenceEquals(_ref, other._ref),
            };
        }

        // Values with different tags are equal only when both are numbers, e.g. 1 and 1.0.
        return IsNumber && other.IsNumber && Numbers.Equal(this, other);
    }

    public override bool Equals(object? obj) => obj is LuaValue other && Equals(other);

    public override int GetHashCode()
    {
        // Integral floats hash as their integer so that 2 and 2.0, which are equal, share a
        // bucket. -0.0 and 0.0 both hash as 0.
        return _tag switch
        {
            Tag.Integer => _bits.GetHashCode(),
            Tag.Float => Numbers.FloatToInteger(AsFloat) is { } i ? i.GetHashCode() : AsFloat.GetHashCode(),
            Tag.String => StringComparer.Ordinal.GetHashCode((string)_ref!),
            Tag.Nil or Tag.False or Tag.True => (byte)_tag,
            _ => RuntimeHelpers.GetHashCode(_ref!),
        };
    }

    public override string ToString()
    {
        return _tag switch
        {
            Tag.Nil => "nil",
            Tag.False => "false",
            Tag.True => "true",
            Tag.Integer => _bits.ToString(CultureInfo.InvariantCulture),
            Tag.Float => Numbers.FormatFloat(AsFloat),
            Tag.String => (string)_ref!,
            Tag.Table => "table",
            Tag.Function => "function",
            _ => "userdata",
        };
    }
}

/// <summary>
/// Lua's number subtype semantics and parsing/formatting: the language has integers
/// and floats, and comparisons between them must not round.
/// </summary>
internal static class Numbers
{
    private static readonly CultureInfo _invariant = CultureInfo.InvariantCulture;

    /// <summary>The integer for a float with an exact integral value, or null.</summary>
    public static long? FloatToInteger(double d) =>
        d >= long.MinValue && d < long.MaxValue && Math.Floor(d) == d ? (long)d : null;

    public static bool Equal(LuaValue a, LuaValue b)
    {
        if (a.IsInteger && b.IsInteger)
        {
            return a.AsInteger == b.AsInteger;
        }

        // Mixed subtypes: 1 == 1.0 but 1 != 1.5; never round across the boundary.
        if (a.IsInteger)
        {
            // Converting the float to an integer, rather than the integer to a double, keeps 2^53
            // + 1 from equalling the float 2^53.
            return FloatToInteger(b.AsFloat) is { } i && i == a.AsInteger;
        }

        if (b.IsInteger)
        {
            return FloatToInteger(a.AsFloat) is { } i && i == b.AsInteger;
        }

        return a.AsFloat == b.AsFloat;
    }

    public static bool Less(LuaValue a, LuaValue b)
    {
        if (a.IsInteger && b.IsInteger)
        {
            return a.AsInteger < b.AsInteger;
        }

        if (a.IsFloat && b.IsFloat)
        {
            return a.AsFloat < b.AsFloat;
        }

        return a.IsInteger ? IntLessFloat(a.AsInteger, b.AsFloat) : FloatLessInt(a.AsFloat, b.AsInteger);
    }

    public static bool LessOrEqual(LuaValue a, LuaValue b)
    {
        if (a.IsInteger && b.IsInteger)
        {
            return a.AsInteger <= b.AsInteger;
        }

        if (a.IsFloat && b.IsFloat)
        {
            return a.AsFloat <= b.AsFloat;
        }

        // For mixed subtypes a <= b is taken as not (b < a), with NaN excluded because every
        // comparison with NaN is false.
        return a.IsInteger ? !FloatLessInt(b.AsFloat, a.AsInteger) && !double.IsNaN(b.AsFloat)
            : !IntLessFloat(b.AsInteger, a.AsFloat) && !double.IsNaN(a.AsFloat);
    }

    /// <summary>
    /// True when i &lt; f without rounding i to a double. An f at or above 2^63 (long.MaxValue
    /// rounds to 2^63 as a double) is greater than every long. Otherwise i is compared with the
    /// ceiling, e.g. i = 2, f = 2.5 gives 2 &lt; 3, true. An f at or below -2^63, or NaN, is never
    /// greater.
    /// </summary>
    private static bool IntLessFloat(long i, double f) =>
        !double.IsNaN(f) && (f >= long.MaxValue || (f > long.MinValue && i < (long)Math.Ceiling(f)));

    /// <summary>
    /// True when f &lt; i. Anything below -2^63 is less than every long. Otherwise the floor is
    /// compared, e.g. f = 2.5, i = 2 gives 2 &lt; 2, false. NaN is never less.
    /// </summary>
    private static bool FloatLessInt(double f, long i) =>
        !double.IsNaN(f) && (f < long.MinValue || (f < long.MaxValue && (long)Math.Floor(f) < i));

    /// <summary>
    /// %.14g plus the marker Lua adds so that float values survive a round trip as floats.
    /// </summary>
    public static string FormatFloat(double d)
    {
        if (double.IsNaN(d))
        {
            // NaN keeps its sign bit in the text.
            return double.IsNegative(d) ? "-nan" : "nan";
        }

        if (double.IsInfinity(d))
        {
            return d > 0 ? "inf" : "-inf";
        }

        string s = Format.G(d, 14, false, false);
        // Text with no '.', exponent or letters would read back as an integer, so ".0" is
        // appended: 3.0 formats as "3.0", not "3".
        return s.AsSpan().IndexOfAny(".enia") < 0 ? s + ".0" : s;
    }

    /// <summary>
    /// Parses a Lua numeral (surrounding whitespace allowed). Decimal integers or floats,
    /// or 0x hex integers (which wrap past 2^64); nil for anything else.
    /// </summary>
    public static LuaValue Parse(string text)
    {
        string s = text.Trim([' ', '\t', '\n', '\r', '\f', '\v']);
        if (s.Length == 0)
        {
            return LuaValue.Nil;
        }

        // Lua's grammar allows one sign, before the whole numeral (sign + number).
        bool negative = false;
        string rest = s;
        if (rest[0] is '+' or '-')
        {
            negative = rest[0] == '-';
            rest = rest[1..];
        }

        // The prefix is case-insensitive, so "0X1f" is accepted.
        if (rest.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            string hex = rest[2..];
            if (hex.Length > 0 && hex.All(char.IsAsciiHexDigit))
            {
                ulong value = 0;
                foreach (char c in hex)
                {
                    // Shifting left drops the top bits, so a numeral past 16 hex digits keeps only
                    // its low 64 bits: "0x10000000000000001" reads as 1.
                    value = (value << 4) | (uint)Convert.ToInt32(c.ToString(), 16);
                }

                // The cast reinterprets the bits, so "0xffffffffffffffff" reads as -1.
                long result = (long)value;
                return LuaValue.Of(negative ? -result : result);
            }

            // Only plain hex digits are accepted after 0x.
            return LuaValue.Nil;
        }

        // A numeral must begin with a digit, or with '.' followed by a digit.
        if (rest.Length == 0 || (!char.IsAsciiDigit(rest[0]) && (rest[0] != '.' || rest.Length <= 1 || !char.IsAsciiDigit(rest[1]))))
        {
            return LuaValue.Nil; // not a numeral (rejects "infinity", "nan", bare ".", signs alone)
        }

        if (rest.All(char.IsAsciiDigit))
        {
            // This parses s, not rest, so the sign is kept. A value too large for long fails here
            // and becomes a float, e.g. "9223372036854775808".
            if (long.TryParse(s, NumberStyles.AllowLeadingSign, _invariant, out long integer))
            {
                return LuaValue.Of(integer);
            }

            return double.TryParse(s, NumberStyles.Float, _invariant, out double big) ? LuaValue.Of(big) : LuaValue.Nil;
        }

        // Only digits, '.', exponent markers and signs may remain; anything else that
        // float parsing might honour (such as comma group separators) is rejected.
        if (rest.Any(c => !char.IsAsciiDigit(c) && c is not '.' and not 'E' and not 'e' and not '+' and not '-'))
        {
            return LuaValue.Nil;
        }

        return double.TryParse(s, NumberStyles.Float, _invariant, out double floating) ? LuaValue.Of(floating) : LuaValue.Nil;
    }

    /// <summary>
    /// Lua's implicit string-to-number coercion; nil when the value is neither a number
    /// nor a numeral string.
    /// </summary>
    public static LuaValue Coerce(LuaValue v) => v.IsNumber ? v : v.IsString ? Parse(v.AsString) : LuaValue.Nil;

    /// <summary>
    /// Lua's interpretation of a value as an integer (numeral strings coerce); nil when
    /// it has no integer representation.
    /// </summary>
    public static long? ToInteger(LuaValue v)
    {
        v = Coerce(v);
        // Floats convert only when integral: "3.0" gives 3 and "3.5" gives null.
        return v.IsInteger ? v.AsInteger : v.IsFloat ? FloatToInteger(v.AsFloat) : null;
    }
}
