/*
 * Matches Lua-style patterns against a string with a recursive backtracker. Find and All create a
 * fresh matcher for each start position, so capture state and the work and depth counters reset at
 * every attempt. Match walks the pattern item by item. It hands captures to StartCapture and
 * EndCapture, repetition to MaxExpand and MinExpand, and %b to Balance. Each of these helpers
 * calls back into Match for the rest of the pattern. ClassEnd, SingleMatch, MatchSet and
 * ClassMatch decide whether one text character fits one pattern item. Capture slots are pushed
 * before a recursive Match and popped or reopened when that recursion fails.
 */
using PellaDex.Lua.Runtime;

namespace PellaDex.Lua.Library;

/// <summary>
/// Lua 5.4 pattern matching: character classes, sets, captures, anchors,
/// and the % item modifiers. No NFA, no regex: the matcher is a recursive
/// backtracker in the manual's shape. Patterns come from untrusted mod
/// scripts, so work is capped rather than relying on pattern authors to be
/// kind; the caps are LuaException, which the sandbox turns into a mod
/// fault instead of a hung game.
/// </summary>
internal sealed class LuaPattern
{
    /// <summary>
    /// The capture arrays have a fixed size of 32, and StartCapture throws once every slot is in
    /// use.
    /// </summary>
    private const int MaxCaptures = 32;
    /// <summary>
    /// A length of -2 marks an empty "()" capture, which Capture reports as a 1-based position
    /// instead of a substring.
    /// </summary>
    private const int PositionCapture = -2;
    /// <summary>
    /// A length of -1 marks a capture whose ')' has not been reached yet; EndCapture closes the
    /// latest such slot.
    /// </summary>
    private const int Unclosed = -1;

    private readonly string _text;
    private readonly string _pattern;
    private readonly int[] _captureStart = new int[MaxCaptures];
    private readonly int[] _captureLength = new int[MaxCaptures];
    /// <summary>
    /// Number of capture slots in use, counting both open and closed captures; a failed branch
    /// decrements it so the slot is reused.
    /// </summary>
    private int _captures;
    private int _depth;
    /// <summary>
    /// Counts every Match call in one attempt, while _depth counts only the current recursion;
    /// either limit raises "pattern too complex".
    /// </summary>
    private long _work;

    private LuaPattern(string text, string pattern)
    {
        _text = text;
        _pattern = pattern;
    }

    /// <summary>
    /// Finds the first match starting at or after start (0-based). Start
    /// and end are returned 0-based and half-open; wholeIfNone supplies the
    /// whole match when the pattern has no captures, which is how find
    /// reports a plain search while match and gmatch do not.
    /// </summary>
    public static (int Start, int End, LuaValue[] Captures)? Find(
        string text, string pattern, int start, bool wholeIfNone)
    {
        // A leading '^' is skipped in the pattern and restricts the search to the single start
        // position.
        var anchored = pattern.StartsWith('^');
        var p = anchored ? 1 : 0;
        // The bound is inclusive so an empty match at the very end is found; for example, "x*"
        // against "ab" from 0 matches at 0 with end 0.
        for (var s = start; s <= text.Length; s++)
        {
            var matcher = new LuaPattern(text, pattern);
            if (matcher.Match(s, p) is { } end)
            {
                return (s, end, matcher.Captures(s, end, wholeIfNone));
            }

            if (anchored)
            {
                break;
            }
        }

        return null;
    }

    /// <summary>All non-overlapping matches, an empty match advancing one character.</summary>
    public static IEnumerable<(int Start, int End, LuaValue[] Captures)> All(string text, string pattern)
    {
        var anchored = pattern.StartsWith('^');
        var p = anchored ? 1 : 0;
        var s = 0;
        // Blocks an empty match that ends where the previous match ended. Against "abc", "%a*"
        // yields 0..3; the empty match at 3 is then skipped and the loop ends.
        var lastEnd = -1;
        while (s <= text.Length)
        {
            var matcher = new LuaPattern(text, pattern);
            if (matcher.Match(s, p) is { } end && end != lastEnd)
            {
                yield return (s, end, matcher.Captures(s, end, wholeIfNone: true));
                lastEnd = end;
                // An empty match moves on by one character so the loop cannot stall on it.
                s = end > s ? end : s + 1;
            }
            else
            {
                s++;
            }

            if (anchored)
            {
                yield break;
            }
        }
    }

    private LuaValue[] Captures(int start, int end, bool wholeIfNone)
    {
        // With no captures, the whole matched substring becomes the single result when requested;
        // otherwise an empty array comes back.
        if (_captures == 0 && wholeIfNone)
        {
            return [LuaValue.Of(_text[start..end])];
        }

        var captures = new LuaValue[_captures];
        for (var i = 0; i < _captures; i++)
        {
            captures[i] = Capture(i);
        }

        return captures;
    }

    private LuaValue Capture(int i)
    {
        if (_captureLength[i] == Unclosed)
        {
            throw new LuaException("unfinished capture");
        }

        // A position capture taken at index 2 comes back as the integer 3.
        return _captureLength[i] == PositionCapture
            ? LuaValue.Of(_captureStart[i] + 1L)
            : LuaValue.Of(_text.Substring(_captureStart[i], _captureLength[i]));
    }

    private LuaException Malformed(string why) => new("malformed pattern (" + why + ")");

    /// <summary>
    /// Tries to match the rest of the pattern at text position s and returns
    /// the end, or null.
    /// </summary>
    private int? Match(int s, int p)
    {
        if (++_work > 1_000_000 || ++_depth > 200)
        {
            throw new LuaException("pattern too complex");
        }

        try
        {
            while (true)
            {
                // Reaching the end of the pattern means everything matched, and s is the end of
                // the match.
                if (p == _pattern.Length)
                {
                    return s;
                }

                switch (_pattern[p])
                {
                    case '(':
                        // Math.Min keeps a '(' that is the last pattern character from indexing
                        // past the end; "()" skips both characters.
                        return _pattern[Math.Min(p + 1, _pattern.Length - 1)] == ')'
                            ? StartCapture(s, p + 2, PositionCapture)
                            : StartCapture(s, p + 1, Unclosed);
                    case ')':
                        return EndCapture(s, p + 1);
                    // '$' anchors only as the final pattern character; anywhere else it falls
                    // through and matches a literal '$'.
                    case '$' when p + 1 == _pattern.Length:
                        return s == _text.Length ? s : null;
                }

                if (_pattern[p] == '%' && p + 1 < _pattern.Length)
                {
                    switch (_pattern[p + 1])
                    {
                        case 'b':
                            if (Balance(s, p + 2) is not { } balanced)
                            {
                                return null;
                            }

                            // Skips '%', 'b' and the two delimiter characters that Balance has
                            // already checked.
                            p += 4;
                            s = balanced;
                            continue;
                        case 'f':
                        {
                            p += 2;
                            if (p >= _pattern.Length || _pattern[p] != '[')
                            {
                                throw Malformed("missing '[' after '%f'");
                            }

                            var after = ClassEnd(p);
                            // Text boundaries count as '\0'. For example, %f[%a] at the start of
                            // "hi" succeeds because '\0' is outside the set and 'h' is inside it,
                            // and it consumes no text.
                            var previous = s == 0 ? '\0' : _text[s - 1];
                            var current = s < _text.Length ? _text[s] : '\0';
                            if (!MatchSet(previous, p, after - 1) && MatchSet(current, p, after - 1))
                            {
                                p = after;
                                continue;
                            }

                            return null;
                        }
                    }

                    if (char.IsAsciiDigit(_pattern[p + 1]))
                    {
                        // '%1' maps to slot 0, so '%0' gives -1 and fails the range check.
                        var index = _pattern[p + 1] - '1';
                        if (index < 0 || index >= _captures || _captureLength[index] == Unclosed)
                        {
                            throw new LuaException($"invalid capture index %{index + 1}");
                        }

                        var length = _captureLength[index];
                        // The back reference must repeat the captured characters exactly, compared
                        // ordinally at s.
                        if (_text.Length - s >= length
                            && string.CompareOrdinal(_text, _captureStart[index], _text, s, length) == 0)
                        {
                            s += length;
                            p += 2;
                            continue;
                        }

                        return null;
                    }
                }

                var classEnd = ClassEnd(p);
                // False at the end of the text, which still lets '*', '-' and '?' match zero
                // characters.
                var single = s < _text.Length && SingleMatch(_text[s], p, classEnd);
                var suffix = classEnd < _pattern.Length ? _pattern[classEnd] : '\0';
                switch (suffix)
                {
                    case '?':
                        // '?' first tries consuming one character; if that fails, it continues as
                        // if the item were absent.
                        if (single && Match(s + 1, classEnd + 1) is { } optional)
                        {
                            return optional;
                        }

                        p = classEnd + 1;
                        continue;
                    case '+':
                        // '+' needs one match here, and MaxExpand covers any further repetitions.
                        return single ? MaxExpand(s + 1, p, classEnd) : null;
                    case '*':
                        return MaxExpand(s, p, classEnd);
                    case '-':
                        return MinExpand(s, p, classEnd);
                    default:
                        if (!single)
                        {
                            return null;
                        }

                        s++;
                        p = classEnd;
                        continue;
                }
            }
        }
        finally
        {
            _depth--;
        }
    }

    private int? StartCapture(int s, int p, int what)
    {
        if (_captures >= MaxCaptures)
        {
            throw new LuaException("too many captures");
        }

        // The slot is filled before recursing so that ')' and back references inside the rest of
        // the pattern can see it.
        _captureStart[_captures] = s;
        _captureLength[_captures] = what;
        _captures++;
        var end = Match(s, p);
        if (end is null)
        {
            // Pops the slot on failure, so backtracking into another branch starts with the
            // earlier capture count.
            _captures--;
        }

        return end;
    }

    private int? EndCapture(int s, int p)
    {
        var open = -1;
        // Scans from the newest slot so that ')' closes the innermost open capture.
        for (var i = _captures - 1; i >= 0; i--)
        {
            if (_captureLength[i] == Unclosed)
            {
                open = i;
                break;
            }
        }

        if (open < 0)
        {
            throw Malformed("invalid pattern capture");
        }

        _captureLength[open] = s - _captureStart[open];
        var end = Match(s, p);
        if (end is null)
        {
            // Reopens the capture when the rest fails, so an enclosing backtrack can close it at a
            // different position.
            _captureLength[open] = Unclosed;
        }

        return end;
    }

    /// <summary>Greedy repetition with backtracking, longest first.</summary>
    private int? MaxExpand(int s, int p, int classEnd)
    {
        // Counts the longest run of matching characters first. For "aaab" with "a*b", count is 3;
        // the rest is tried at offset 3 and matches there.
        var count = 0;
        while (s + count < _text.Length && SingleMatch(_text[s + count], p, classEnd))
        {
            count++;
        }

        for (var i = count; i >= 0; i--)
        {
            if (Match(s + i, classEnd + 1) is { } end)
            {
                return end;
            }
        }

        return null;
    }

    /// <summary>The lazy repetition the - modifier requests, shortest first.</summary>
    private int? MinExpand(int s, int p, int classEnd)
    {
        while (true)
        {
            // Tries the rest of the pattern before consuming each extra character, so the shortest
            // run that lets the rest match wins.
            if (Match(s, classEnd + 1) is { } end)
            {
                return end;
            }

            if (s < _text.Length && SingleMatch(_text[s], p, classEnd))
            {
                s++;
            }
            else
            {
                return null;
            }
        }
    }

    /// <summary>%bxy: the balanced run starting at x, matching its x and y.</summary>
    private int? Balance(int s, int p)
    {
        if (p + 1 >= _pattern.Length)
        {
            throw Malformed("missing arguments to '%b'");
        }

        if (s >= _text.Length || _text[s] != _pattern[p])
        {
            return null;
        }

        var opener = _pattern[p];
        var closer = _pattern[p + 1];
        var balance = 1;
        // Tracks nesting depth. With %b() on "(a(b))c", the balance rises to 2 at index 2, reaches
        // zero at index 5, and the method returns 6.
        for (var i = s + 1; i < _text.Length; i++)
        {
            if (_text[i] == closer)
            {
                if (--balance == 0)
                {
                    return i + 1;
                }
            }
            else if (_text[i] == opener)
            {
                balance++;
            }
        }

        return null;
    }

    /// <summary>End of the single item starting at p: one char, %x, or a [set].</summary>
    private int ClassEnd(int p)
    {
        // Returns the index just past the item. For a '%' escape that is two characters; for a set
        // it is one past the closing ']'.
        var c = _pattern[p++];
        if (c == '%')
        {
            if (p >= _pattern.Length)
            {
                throw Malformed("ends with '%'");
            }

            return p + 1;
        }

        if (c == '[')
        {
            if (p < _pattern.Length && _pattern[p] == '^')
            {
                p++;
            }

            // The first character after '[' or '[^' is consumed before checking for ']', so in
            // "[]]" the first ']' is a member. A '%' inside the set also skips the character after
            // it.
            do
            {
                if (p >= _pattern.Length)
                {
                    throw Malformed("missing ']'");
                }

                c = _pattern[p++];
                if (c == '%')
                {
                    p++;
                }
            }
            while (p >= _pattern.Length || _pattern[p] != ']');

            return p + 1;
        }

        return p;
    }

    /// <summary>
    /// Passes MatchSet the index of the set's closing ']' (end - 1).
    /// </summary>
    private bool SingleMatch(char c, int p, int end) => _pattern[p] switch
    {
        '.' => true,
        '%' => ClassMatch(c, _pattern[p + 1]),
        '[' => MatchSet(c, p, end - 1),
        _ => _pattern[p] == c,
    };

    private bool MatchSet(char c, int p, int end)
    {
        var inverted = false;
        // p arrives on '[' and end on the closing ']'; the loop reads only the characters between
        // them.
        p++;
        if (_pattern[p] == '^')
        {
            inverted = true;
            p++;
        }

        do
        {
            if (_pattern[p] == '%' && p + 1 < end)
            {
                p++;
                if (ClassMatch(c, _pattern[p]))
                {
                    return !inverted;
                }

                p++;
            }
            else if (p + 2 < end && _pattern[p + 1] == '-')
            {
                if (_pattern[p] <= c && c <= _pattern[p + 2])
                {
                    return !inverted;
                }

                p += 3;
            }
            else
            {
                if (_pattern[p] == c)
                {
                    return !inverted;
                }

                p++;
            }
        }
        while (p < end);

        // Nothing in the set matched, so the result is true only for an inverted set.
        return inverted;
    }

    /// <summary>
    /// A class letter: lowercase names the class, uppercase its complement,
    /// and any other character stands for itself. Characters of 0x80 or
    /// above are in none of the lowercase classes.
    /// </summary>
    private static bool ClassMatch(char c, char cl)
    {
        // Only ASCII characters can belong to a lowercase class; null marks an unknown letter,
        // which then matches itself literally.
        bool? result = char.ToLowerInvariant(cl) switch
        {
            'a' => c < 0x80 && char.IsAsciiLetter(c),
            'c' => c < 0x80 && (c < ' ' || c == 0x7F),
            'd' => c < 0x80 && char.IsAsciiDigit(c),
            'g' => c < 0x80 && c > ' ' && c < 0x7F,
            'l' => c < 0x80 && char.IsAsciiLetterLower(c),
            'p' => c < 0x80 && c > ' ' && c < 0x7F && !char.IsAsciiLetterOrDigit(c),
            's' => c < 0x80 && (c is ' ' or '\t' or '\n' or '\v' or '\f' or '\r'),
            'u' => c < 0x80 && char.IsAsciiLetterUpper(c),
            'w' => c < 0x80 && char.IsAsciiLetterOrDigit(c),
            'x' => c < 0x80 && char.IsAsciiHexDigit(c),
            _ => null,
        };

        if (result is null)
        {
            return cl == c;
        }

        // An uppercase class letter gives the complement; for example, %D matches every character
        // that %d rejects, including those of 0x80 and above.
        return char.IsUpper(cl) ? !result.Value : result.Value;
    }
}
