/*
 * Builds the Lua string library as a table of host functions and installs it both as the global
 * "string" and as the __index of the shared string metatable, so that method calls such as
 * s:upper() resolve to the same functions. Lua positions arrive 1-based and may be negative;
 * Range, and the start handling in Find, turn them into clipped indices before any substring or
 * search runs. find and match share Find, and gmatch and gsub both walk the matches from
 * LuaPattern.All, while format hands the work to StringFormat.
 */
using PellaDex.Lua.Runtime;

namespace PellaDex.Lua.Library;

/// <summary>
/// The <c>string</c> library. Everything here works in chars (UTF-16 code units), not bytes.
/// </summary>
internal static class StringLibrary
{
    public static void Open(LuaState state)
    {
        var library = new LuaTable();
        state.Globals.Set("string", library);
        // Indexing a string goes through this shared metatable.
        state.StringMeta.Set("__index", library);

        Add(library, "len", (_, a) => Args.One(Args.String(a, 0, "len").Length)); // UTF-16 units, not bytes
        Add(library, "upper", (_, a) => Args.One(Args.String(a, 0, "upper").ToUpperInvariant()));
        Add(library, "lower", (_, a) => Args.One(Args.String(a, 0, "lower").ToLowerInvariant()));
        Add(library, "reverse", (_, a) => { var chars = Args.String(a, 0, "reverse").ToCharArray(); Array.Reverse(chars); return Args.One(new string(chars)); });
        Add(library, "sub", (_, a) =>
        {
            var text = Args.String(a, 0, "sub");
            // Example: sub("hello", -3) gives from = max(5-3+1, 1) = 3 and to = -1+6 = 5, so
            // Substring(2, 3) returns "llo"; a start past the end leaves from > to and yields "".
            var (from, to) = Range(text.Length, Args.OptInteger(a, 1, "sub", 1), Args.OptInteger(a, 2, "sub", -1));
            return Args.One(from > to ? "" : text.Substring((int)from - 1, (int)(to - from + 1)));
        });
        Add(library, "rep", (_, a) =>
        {
            var text = Args.String(a, 0, "rep");
            var times = Args.Integer(a, 1, "rep");
            var separator = Args.OptString(a, 2, "rep") ?? "";
            // A zero combined length returns early and also keeps the division on the next line
            // from dividing by zero.
            if (times <= 0 || text.Length + separator.Length == 0) return Args.One("");
            // Comparing times with a quotient, instead of multiplying, avoids overflow; e.g. "ab"
            // with "," costs 3 chars per copy, so more than 3,333,333 copies is refused.
            if (times > 10_000_000 / (text.Length + separator.Length))
                throw new LuaException("resulting string too large");
            return Args.One(string.Join(separator, Enumerable.Repeat(text, (int)times)));
        });
        Add(library, "byte", (_, a) =>
        {
            var text = Args.String(a, 0, "byte");
            var i = Args.OptInteger(a, 1, "byte", 1);
            // The end defaults to the start, so byte("abc", -1) resolves to the range 3..3 and
            // returns 99; a reversed range runs no iterations and returns no values.
            var (from, to) = Range(text.Length, i, Args.OptInteger(a, 2, "byte", i));
            var codes = new List<LuaValue>();
            for (var n = from; n <= to; n++) codes.Add(text[(int)n - 1]); // chars as code units, never bytes
            return codes.ToArray();
        });
        Add(library, "char", (_, a) =>
        {
            var text = new System.Text.StringBuilder();
            for (var k = 0; k < a.Length; k++)
            {
                var n = Args.Integer(a, k, "char");
                // Each value becomes exactly one UTF-16 code unit, so only 0..65535 is accepted.
                if (n is < 0 or > char.MaxValue) throw Args.Bad(k, "char", "value out of range");
                text.Append((char)n);
            }
            return Args.One(text.ToString());
        });
        Add(library, "format", static (s, a) => Args.One(StringFormat.Format(s, a)));
        // The plain argument tells find from match here; find still applies patterns unless its
        // fourth argument is truthy or the pattern has no magic characters.
        Add(library, "find", static (_, a) => Find(a, "find", plain: true));
        Add(library, "match", static (_, a) => Find(a, "match", plain: false));
        Add(library, "gmatch", (_, a) =>
        {
            var text = Args.String(a, 0, "gmatch");
            var pattern = Args.String(a, 1, "gmatch");
            // Every match is collected when gmatch is called, and the returned closure advances
            // through them using the captured next index, returning nil once they run out.
            var all = LuaPattern.All(text, pattern).ToList();
            var next = 0;
            return Args.One(LuaState.Function("gmatch_iterator", (_, _) =>
            {
                if (next >= all.Count) return Args.One(LuaValue.Nil);
                return all[next++].Item3;
            }));
        });
        Add(library, "gsub", Gsub);
    }

    private static void Add(LuaTable table, string name, Func<LuaState, LuaValue[], LuaValue[]> body) =>
        table.Set(name, LuaState.Function(name, body));

    // Lua positions -> an inclusive 1-based range clipped to the string; empty when reversed.
    private static (long From, long To) Range(int length, long from, long to)
    {
        // Example with length 5: from -10 clamps to 1, while to -10 becomes -4, which stays below
        // from and so gives an empty range; from values past the end are left for callers to treat
        // as empty.
        if (from < 0) from = Math.Max(length + from + 1, 1);
        else if (from == 0) from = 1;
        if (to < 0) to += length + 1;
        else if (to > length) to = length;
        return (from, to);
    }

    private static LuaValue[] Find(LuaValue[] a, string name, bool plain)
    {
        var text = Args.String(a, 0, name);
        var pattern = Args.String(a, 1, name);
        var start = Args.OptInteger(a, 2, name, 1);
        // A start of length + 1 is still allowed, so an empty pattern can match at the very end;
        // anything beyond that returns nil.
        start = start < 0 ? Math.Max(text.Length + start + 1, 1) : start == 0 ? 1 : start;
        if (start > text.Length + 1) return Args.One(LuaValue.Nil);
        var from = (int)start - 1;

        // Plain find: a literal search (the flag, or no magic characters).
        if (plain && (Args.At(a, 3).IsTruthy || pattern.AsSpan().IndexOfAny("^$*+?.([%-".AsSpan()) < 0))
        {
            // The 0-based index is reported as a 1-based first position plus an inclusive last
            // position, e.g. "lo" in "hello" at index 3 gives 4 and 5.
            var at = text.IndexOf(pattern, from, StringComparison.Ordinal);
            return at < 0
                ? Args.One(LuaValue.Nil)
                : [at + 1, at + pattern.Length];
        }

        var match = LuaPattern.Find(text, pattern, from, !plain);
        if (match == null) return Args.One(LuaValue.Nil);
        (int first, int last, var captures) = match.Value;
        if (!plain) return captures; // match: the captures, or the whole match if there are none
        var results = new LuaValue[2 + captures.Length];
        var n = 0;
        // first is 0-based and is shifted by one, e.g. 2 becomes position 3, while last is
        // reported exactly as the match returned it.
        results[n++] = first + 1;
        results[n++] = last;
        captures.CopyTo(results.AsSpan(n));
        n += captures.Length;
        return results; // find: the positions, then the captures after them
    }

    private static LuaValue[] Gsub(LuaState state, LuaValue[] a)
    {
        var text = Args.String(a, 0, "gsub");
        var pattern = Args.String(a, 1, "gsub");
        var replacement = Args.At(a, 2);
        // The replacement type is checked before any matching, so a bad argument fails even when
        // the pattern never matches.
        if (!replacement.IsString && !replacement.IsNumber && replacement.Type is not (LuaType.Function or LuaType.Table))
            throw Args.Bad(2, "gsub", "string/function/table expected, got " + LuaState.TypeName(replacement));
        // The default limit means no limit; a limit of 0 or less hits the break on the first
        // match, so the text is returned unchanged with a count of 0.
        var limit = Args.OptInteger(a, 3, "gsub", long.MaxValue);

        var output = new System.Text.StringBuilder();
        var copied = 0;
        long count = 0;
        foreach ((int start, int end, var captures) in LuaPattern.All(text, pattern))
        {
            if (count >= limit) break;
            // copied marks where the previous match ended, so the unmatched text between two
            // matches is appended before the replacement.
            output.Append(text, copied, start - copied);
            var whole = text[start..end];
            var result = replacement.Type switch
            {
                LuaType.Table => state.Index(replacement, captures[0]),
                LuaType.Function => LuaState.First(state.Call(replacement, captures)),
                _ => LuaValue.Of(Expand(replacement.ToString(), whole, captures)),
            };
            // A false/nil result keeps the match unchanged; a string or number is inserted as text.
            output.Append(!result.IsTruthy ? whole :
                result.IsString || result.IsNumber ? result.ToString()
                : throw new LuaException("invalid replacement value (a " + LuaState.TypeName(result) + ")"));
            copied = end;
            count++;
        }
        // Appends whatever text follows the last replaced match, or the whole string when nothing
        // matched.
        output.Append(text, copied, text.Length - copied);
        // Returns the new string and the number of replacements actually made.
        return [output.ToString(), count];
    }

    // %0 whole match, %1..%9 captures, %% a percent sign — valid only in the replacement string.
    private static string Expand(string replacement, string whole, LuaValue[] captures)
    {
        var output = new System.Text.StringBuilder();
        for (var i = 0; i < replacement.Length; i++)
        {
            var ch = replacement[i];
            if (ch != '%') { output.Append(ch); continue; }
            if (++i >= replacement.Length)
                throw new LuaException("invalid use of '%' in replacement string");
            var next = replacement[i];
            if (next == '%') output.Append('%');
            else if (next == '0') output.Append(whole);
            else if (char.IsAsciiDigit(next))
            {
                // Digits map to zero-based captures, so "%1" reads captures[0]; an index at or
                // past the number of captures is an error rather than an empty insert.
                var capture = next - '1';
                if (capture >= captures.Length)
                    throw new LuaException($"invalid capture index %{next} in replacement string");
                output.Append(captures[capture]);
            }
            else throw new LuaException("invalid use of '%' in replacement string");
        }
        return output.ToString();
    }
}
