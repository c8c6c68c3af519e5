/*
 * Scans the whole source into a token list in one pass. Read skips an optional leading '#' line,
 * then alternates SkipSpaceAndComments and Next until the text runs out, and ends the list with an
 * End token. Every helper moves the shared cursor _at, and _line counts the newlines consumed, so
 * each token records the line where it starts. Helpers that step over newlines themselves (long
 * strings, \z, an escaped newline) must add to _line. Errors are LuaExceptions that already carry
 * the chunk and line and are marked Placed.
 */
using System.Globalization;
using PellaDex.Lua.Runtime;

namespace PellaDex.Lua.Syntax;

/// <summary>Turns source text into the full list of tokens up front.</summary>
internal sealed class Lexer
{
    /// <summary>
    /// Ordinal, case-sensitive lookup: "End" or "NIL" is not in the table and becomes a Name token.
    /// </summary>
    private static readonly Dictionary<string, TokenKind> _keywords = new(StringComparer.Ordinal)
    {
        ["and"] = TokenKind.And, ["break"] = TokenKind.Break,
        ["do"] = TokenKind.Do, ["else"] = TokenKind.Else, ["elseif"] = TokenKind.ElseIf,
        ["end"] = TokenKind.EndKeyword, ["false"] = TokenKind.False, ["for"] = TokenKind.For,
        ["function"] = TokenKind.Function, ["goto"] = TokenKind.Goto, ["if"] = TokenKind.If,
        ["in"] = TokenKind.In, ["local"] = TokenKind.Local, ["nil"] = TokenKind.Nil,
        ["not"] = TokenKind.Not, ["or"] = TokenKind.Or, ["repeat"] = TokenKind.Repeat,
        ["return"] = TokenKind.Return, ["then"] = TokenKind.Then, ["true"] = TokenKind.True,
        ["until"] = TokenKind.Until, ["while"] = TokenKind.While,
    };

    private readonly string _source;
    private readonly string _chunk;
    private int _at;
    private int _line;

    public Lexer(string source, string chunk)
    {
        this._source = source;
        this._chunk = chunk;
        _line = 1;
    }

    public List<Token> Read()
    {
        var tokens = new List<Token>();
        if (this._source.StartsWith('#')) // skip a shebang line
            while (_at < this._source.Length && this._source[_at] != '\n')
                _at++;
        while (true)
        {
            SkipSpaceAndComments();
            if (this._at >= this._source.Length) break;
            tokens.Add(Next());
        }
        // The End token takes the line where scanning stopped, so an error about an unexpected end
        // of input points at the last line.
        tokens.Add(new Token(TokenKind.End, _line));
        return tokens;
    }

    /// <summary>
    /// Returns '\0' past the end, so lookahead tests simply fail there instead of indexing out of
    /// range.
    /// </summary>
    private char Peek(int ahead = 0) => _at + ahead < this._source.Length ? this._source[_at + ahead] : '\0';

    private LuaException Error(string message) => new($"{this._chunk}:{_line}: {message}") { Placed = true };

    private void SkipSpaceAndComments()
    {
        while (_at < this._source.Length)
        {
            char c = this._source[_at];
            if (c == '\n') { _line++; _at++; continue; }
            if (c is ' ' or '\t' or '\r' or '\f' or '\v') { _at++; continue; }
            if (c == '-' && Peek(1) == '-')
            {
                _at += 2;
                // "--[[" or "--[==[" opens a block comment that LongString consumes; "--[x" is
                // only a line comment.
                if (Peek() == '[' && LongBracketLevel() is { } level)
                {
                    LongString(level);
                    continue;
                }
                while (_at < this._source.Length && this._source[_at] != '\n') _at++;
                continue;
            }
            break;
        }
    }

    private Token Next()
    {
        char c = this._source[_at];
        // Captured before scanning, so a multi-line string token reports the line where it opened.
        int line = this._line;

        if (char.IsAsciiLetter(c) || c == '_')
        {
            int start = this._at;
            while (_at < this._source.Length && (char.IsAsciiLetterOrDigit(this._source[_at]) || this._source[_at] == '_')) this._at++;
            string word = this._source[start.._at];
            return _keywords.TryGetValue(word, out var keyword) ? new Token(keyword, line, Text: word) : new Token(TokenKind.Name, line, Text: word);
        }

        // ".5" starts a numeral, but "." followed by anything else goes to the symbol switch
        // below.
        if (char.IsAsciiDigit(c) || (c == '.' && char.IsAsciiDigit(Peek(1))))
            return Numeral();

        switch (c)
        {
            case '"' or '\'':
                return new Token(TokenKind.String, line, ShortString(c));
            // A '[' that does not open a long bracket falls through and becomes OpenBracket.
            case '[' when LongBracketLevel() is { } level:
                return new Token(TokenKind.String, line, LongString(level));
        }

        // The first character is consumed here, so Two and Three look one character past it.
        _at++;
        TokenKind Two(char second, TokenKind both, TokenKind one)
        {
            if (Peek() == second) { _at++; return both; }
            return one;
        }
        TokenKind Three()
        {
            _at += 2;
            return TokenKind.Ellipsis;
        }

        // For "...", the first '.' is consumed, both Peeks see '.', and Three skips the other two
        // to give Ellipsis; ".." gives Concat, a lone '.' gives Dot.
        TokenKind kind = c switch
        {
            '+' => TokenKind.Plus,
            '-' => TokenKind.Minus,
            '*' => TokenKind.Star,
            '/' => Two('/', TokenKind.DoubleSlash, TokenKind.Slash),
            '%' => TokenKind.Percent,
            '^' => TokenKind.Caret,
            '#' => TokenKind.Hash,
            '&' => TokenKind.Ampersand,
            '~' => Two('=', TokenKind.NotEqual, TokenKind.Tilde),
            '|' => TokenKind.Pipe,
            '<' => Peek() == '<' ? Two('<', TokenKind.ShiftLeft, TokenKind.Less) : Two('=', TokenKind.LessEqual, TokenKind.Less),
            '>' => Peek() == '>' ? Two('>', TokenKind.ShiftRight, TokenKind.Greater) : Two('=', TokenKind.GreaterEqual, TokenKind.Greater),
            '=' => Two('=', TokenKind.Equal, TokenKind.Assign),
            '(' => TokenKind.OpenParen,
            ')' => TokenKind.CloseParen,
            '{' => TokenKind.OpenBrace,
            '}' => TokenKind.CloseBrace,
            '[' => TokenKind.OpenBracket,
            ']' => TokenKind.CloseBracket,
            ';' => TokenKind.Semicolon,
            ':' => Two(':', TokenKind.DoubleColon, TokenKind.Colon),
            ',' => TokenKind.Comma,
            '.' => Peek() == '.' ? Peek(1) == '.' ? Three() : Two('.', TokenKind.Concat, TokenKind.Dot) : TokenKind.Dot,
            _ => throw Error($"unexpected symbol near '{c}'"),
        };
        return new Token(kind, line);
    }

    private Token Numeral()
    {
        int line = this._line;
        int from = _at;
        // Hex is chosen only by a "0x" or "0X" prefix, which is skipped before the loop.
        bool hex = Peek() == '0' && Peek(1) is 'x' or 'X';
        if (hex) this._at += 2;
        while (_at < this._source.Length)
        {
            char ch = this._source[_at];
            bool exponent = hex ? ch is 'p' or 'P' : ch is 'e' or 'E';
            // A sign right after the exponent letter is taken with it: "1e-5" stays one numeral.
            // In hex only 'p' counts, so "0xe-1" ends at '-'.
            if (exponent && Peek(1) is '+' or '-') { _at += 2; continue; }
            // Letters and dots are taken greedily, so text like "3x" or "1.2.3" reaches
            // Numbers.Parse whole and is rejected below if the result is neither an integer nor a
            // float.
            if (char.IsAsciiLetterOrDigit(ch) || ch == '.') { _at++; continue; }
            break;
        }
        string text = this._source[from.._at];

        // Only the part after "0x" is searched, so the prefix's 'x' is never mistaken for anything
        // else.
        if (hex && text.AsSpan(2).IndexOfAny(".pP") >= 0)
            throw Error($"hexadecimal floats are not supported near '{text}'");

        LuaValue value = Numbers.Parse(text);
        return value.IsInteger
            ? new Token(TokenKind.Integer, line, Text: text, Integer: value.AsInteger)
            : value.IsFloat
                ? new Token(TokenKind.Float, line, Text: text, Float: value.AsFloat)
                : throw Error($"malformed number near '{text}'");
    }

    private string ShortString(char quote)
    {
        _at++;
        var buf = new System.Text.StringBuilder();
        while (true)
        {
            // A raw newline or the end of input before the closing quote is an error; only an
            // escaped newline may continue a short string.
            if (_at >= this._source.Length || this._source[_at] == '\n') throw Error("unfinished string");
            char c = this._source[_at++];
            if (c == quote) return buf.ToString();
            if (c != '\\') { buf.Append(c); continue; }

            // At the end of input Peek gives '\0', which falls into the default case and reports
            // an invalid escape.
            char esc = Peek();
            _at++;
            switch (esc)
            {
                case 'n': buf.Append('\n'); break;
                case 't': buf.Append('\t'); break;
                case 'r': buf.Append('\r'); break;
                case 'a': buf.Append('\a'); break;
                case 'b': buf.Append('\b'); break;
                case 'f': buf.Append('\f'); break;
                case 'v': buf.Append('\v'); break;
                case '\\': buf.Append('\\'); break;
                case '"': buf.Append('"'); break;
                case '\'': buf.Append('\''); break;
                // A backslash followed by a newline puts a newline into the string and keeps the
                // line count right.
                case '\n': _line++; buf.Append('\n'); break;
                case 'x':
                    if (!char.IsAsciiHexDigit(Peek()) || !char.IsAsciiHexDigit(Peek(1)))
                        throw Error("hexadecimal digit expected");
                    // Exactly two hex digits are read: "\x41" appends char 65.
                    buf.Append((char)int.Parse(this._source.AsSpan(_at, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    _at += 2;
                    break;
                case 'z':
                    // \z drops all following whitespace, newlines included, and counts each
                    // newline.
                    while (_at < this._source.Length && char.IsWhiteSpace(this._source[_at]))
                    {
                        if (this._source[_at] == '\n') _line++;
                        _at++;
                    }
                    break;
                case 'u':
                    if (Peek() != '{') throw Error("missing '{' in \\u{xxxx}");
                    // The first '}' after the cursor ends the escape; the text between the braces
                    // is read as hex, and code points above 0x10FFFF are rejected.
                    int close = this._source.IndexOf('}', _at);
                    if (close < 0 || !int.TryParse(this._source.AsSpan(_at + 1, close - _at - 1), NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture, out int cp) || cp > 0x10FFFF)
                        throw Error("UTF-8 value too large or malformed");
                    buf.Append(char.ConvertFromUtf32(cp));
                    _at = close + 1;
                    break;
                default:
                    if (!char.IsAsciiDigit(esc)) throw Error($"invalid escape sequence '\\{esc}'");
                    // The first digit was consumed as esc; up to two more follow. "\65" reads "65"
                    // as 'A', "\0123" reads "012" and leaves '3' as text, "\256" is too large.
                    int digits = 1;
                    while (digits < 3 && char.IsAsciiDigit(Peek()))
                    {
                        _at++;
                        digits++;
                    }
                    int code = int.Parse(this._source.AsSpan(_at - digits, digits), CultureInfo.InvariantCulture);
                    if (code > 255) throw Error("decimal escape too large");
                    buf.Append((char)code);
                    break;
            }
        }
    }

    /// <summary>Returns the '=' count if the text at the cursor opens a long
    /// bracket like [[ or [==[.</summary>
    private int? LongBracketLevel()
    {
        // Expects the cursor on '['. It counts '=' signs and needs a second '[': "[==[" gives 2,
        // "[=x" gives null.
        int level = 0;
        while (Peek(1 + level) == '=') level++;
        return Peek(1 + level) == '[' ? level : null;
    }

    private string LongString(int level)
    {
        // Skips the opener: '[', level '=' signs, '['.
        _at += level + 2;
        if (Peek() == '\r') _at++;
        // A newline right after the opener, with or without a preceding '\r', is dropped from the
        // text but still counted.
        if (Peek() == '\n') { _line++; _at++; }
        string close = "]" + new string('=', level) + "]";
        // Only a closer with the same number of '=' signs ends the string, so "]]" can appear
        // inside a "[=[" string.
        int end = this._source.IndexOf(close, _at, StringComparison.Ordinal);
        if (end < 0) throw Error("unfinished long string or comment");
        string text = this._source[_at..end];
        // Newlines inside the body are counted in one step, since the cursor jumps straight past
        // the closer.
        _line += text.Count(c => c == '\n');
        _at = end + close.Length;
        return text;
    }
}
