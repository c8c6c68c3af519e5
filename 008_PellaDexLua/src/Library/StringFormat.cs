using System.Globalization;
using PellaDex.Lua.Runtime;

namespace PellaDex.Lua.Library;

/// <summary>The directives of <c>string.format</c>.</summary>
internal static class StringFormat
{
    private static readonly CultureInfo _invariant = CultureInfo.InvariantCulture;

    // The conversions:
    //   %[flags][width][.precision]conversion
    // flags: -+ #0; width and precision up to two digits. Anything beyond runs to a visible error
    // rather than a silently wrong string.
    public static string Format(LuaState state, LuaValue[] args)
    {
        // Everything after '%' is parsed by hand, so a malformed directive raises an error instead
        // of producing output.
        var format = Args.String(args, 0, "format");
        var output = new System.Text.StringBuilder();
        var argument = 1;
        for (var i = 0; i < format.Length; i++)
        {
            var ch = format[i];
            if (ch != '%') { output.Append(ch); continue; }
            // A '%' as the last character has no conversion to read and is an error.
            if (++i >= format.Length)
                throw new LuaException("invalid conversion '%' to 'format'");
            if (format[i] == '%') { output.Append('%'); continue; }

            var directive_start = i;
            var flags = "";
            while (i < format.Length && "-+ #0".Contains(format[i], StringComparison.Ordinal))
                flags += format[i++];
            // Width and precision are capped at two digits each. "%123d" reads width 12 and then
            // fails on the conversion '3'.
            var width = Digits(format, ref i);
            int? precision = null;
            if (i < format.Length && format[i] == '.')
            {
                i++;
                // A '.' with no digits means precision 0, so "%.f" prints no fraction.
                precision = Digits(format, ref i) ?? 0;
            }
            if (i >= format.Length)
                throw new LuaException("invalid conversion '%" + format[directive_start..] + "' to 'format'");

            var conversion = format[i];
            // Each directive takes one argument in order. "%%" was handled earlier and takes none.
            var thisArgument = argument++;
            var body = conversion switch
            {
                'd' or 'i' => Integer(args, thisArgument, precision, flags),
                'u' => Integer(args, thisArgument, precision, flags),
                'c' => ((char)Args.Integer(args, thisArgument, "format")).ToString(),
                'x' or 'X' or 'o' => Radix(Args.Integer(args, thisArgument, "format"), conversion, precision, flags),
                'e' or 'E' => Signed(Runtime.Format.E(Args.Number(args, thisArgument, "format").AsFloat, precision ?? 6, conversion == 'E'), flags),
                'f' or 'F' => Signed(Runtime.Format.F(Args.Number(args, thisArgument, "format").AsFloat, precision ?? 6), flags),
                'g' or 'G' => Signed(Runtime.Format.G(Args.Number(args, thisArgument, "format").AsFloat, precision ?? 6, flags.Contains('#', StringComparison.Ordinal), conversion == 'G'), flags),
                'q' => Quoted(Args.At(args, thisArgument)),
                's' => Text(state, args, thisArgument, precision),
                // Anything else (a, p, and everything C would call undefined behaviour) is refused:
                // a wrong string is the one outcome a script cannot detect and work around.
                _ => throw new LuaException("invalid conversion '%" + format[directive_start..(i + 1)] + "' to 'format'"),
            };
            // Width padding is applied last, so it counts the sign and any "0x" prefix.
            output.Append(Pad(body, width ?? 0, flags, conversion));
        }
        return output.ToString();
    }

    // At most two digits.
    private static int? Digits(string format, ref int i)
    {
        var start = i;
        while (i < format.Length && char.IsAsciiDigit(format[i]) && i - start < 2)
            i++;
        return i == start ? null : int.Parse(format.AsSpan(start, i - start), _invariant);
    }

    // Integer conversions keep the integer type all the way through: a precision pads the digits,
    // a '+' or ' ' flag marks a non-negative value.
    private static string Integer(LuaValue[] args, int argument, int? precision, string flags)
    {
        var n = Args.Integer(args, argument, "format");
        // Math.Abs(long.MinValue) throws OverflowException, so that magnitude is written out
        // literally.
        var digits = n == long.MinValue ? "9223372036854775808" : Math.Abs(n).ToString(_invariant);
        // Precision pads the digits before the sign is added: "%.3d" of -5 gives "-005".
        if (precision is { } p) digits = digits.PadLeft(p, '0');
        var sign = n < 0 ? "-" : flags.Contains('+', StringComparison.Ordinal) ? "+" : flags.Contains(' ', StringComparison.Ordinal) ? " " : "";
        return sign + digits;
    }

    private static string Radix(long n, char conversion, int? precision, string flags)
    {
        // Of a negative number, two's-complement (64 bits) — what Lua (and C) print.
        var digits = conversion == 'o' ? Convert.ToString(n, 8)
            : n.ToString(conversion == 'x' ? "x" : "X", _invariant);
        if (precision is { } p) digits = digits.PadLeft(p, '0');
        // The '#' prefix goes on after precision padding. Zero gets no prefix.
        if (flags.Contains('#', StringComparison.Ordinal) && n != 0)
            digits = (conversion == 'x' ? "0x" : conversion == 'X' ? "0X" : "0") + digits;
        return digits;
    }

    private static string Signed(string number, string flags)
    {
        // A negative number keeps its own sign. '+' takes priority over ' '.
        if (number.StartsWith('-')) return number;
        if (flags.Contains('+', StringComparison.Ordinal)) return "+" + number;
        return flags.Contains(' ', StringComparison.Ordinal) ? " " + number : number;
    }

    // `%s` uses __tostring of a table/userdata, like print does.
    private static string Text(LuaState state, LuaValue[] args, int argument, int? precision)
    {
        var text = state.ToDisplay(Args.Any(args, argument, "format"));
        // Precision cuts the text to that many chars: "%.2s" of "abc" gives "ab".
        return precision is { } p && p < text.Length ? text[..p] : text;
    }

    // Width pads; '-' left-aligns; '0' zero-pads a number after any sign (and is ignored with '-').
    private static string Pad(string body, int width, string flags, char conversion)
    {
        // Width is a minimum and never truncates.
        if (body.Length >= width) return body;
        if (flags.Contains('-', StringComparison.Ordinal)) return body.PadRight(width);
        var zeroPad = flags.Contains('0', StringComparison.Ordinal) && conversion is not 'c' and not 's' and not 'q';
        if (zeroPad)
        {
            // The sign stays ahead of the zeros: "%05d" of -42 gives "-0042".
            var sign = body.Length > 0 && body[0] is ' ' or '+' or '-' ? body[..1]
                : conversion is 'x' or 'X' && body.StartsWith("0" + conversion, StringComparison.Ordinal) ? body[..2] : "";
            return sign + body.Substring(sign.Length).PadLeft(width - sign.Length, '0');
        }
        return body.PadLeft(width);
    }

    // %q writes a literal the reader can get back: strings quoted with escapes, numbers exactly.
    private static string Quoted(LuaValue v)
    {
        if (v.IsString)
        {
            var text = new System.Text.StringBuilder("\"");
            foreach (var ch in v.AsString)
            {
                text.Append(ch switch
                {
                    '"' => "\\\"",
                    '\\' => "\\\\",
                    '\n' => "\\n",
                    '\r' => "\\r",
                    '\0' => "\\000",
                    _ when ch < ' ' || ch == 127 => "\\" + ((int)ch).ToString("000", _invariant), // three digits, so a following digit cannot extend the escape
                    _ => ch.ToString(),
                });
            }
            return text.Append('"').ToString();
        }
        if (v.IsInteger)
            return v.AsInteger == long.MinValue ? "0x8000000000000000" : v.AsInteger.ToString(_invariant);
        if (v.IsFloat)
        {
            var f = v.AsFloat;
            // NaN and infinity have no numeric literal. These expressions evaluate back to them,
            // and 1e9999 overflows to infinity.
            if (double.IsNaN(f)) return "(0/0)";
            if (double.IsInfinity(f)) return f > 0 ? "1e9999" : "-1e9999";
            // "R" gives a round-trippable form of the double.
            var text = f.ToString("R", _invariant);
            // A whole float gets ".0" so it reads back as a float: 3.0 prints "3.0", not "3".
            return f == Math.Floor(f) && double.IsFinite(f) && !text.Contains('E', StringComparison.Ordinal) ? text + ".0" : text;
        }
        return v.Type is LuaType.Nil or LuaType.Boolean
            ? v.ToString()
            : throw new LuaException("bad argument to 'format' (value has no literal form)");
    }
}
