namespace PellaDex.Lua.Syntax;

/// <summary>One token. Only the payload the <see cref="Kind"/> names is
/// meaningful; numerals carry their value so the parser need not reparse.</summary>
internal readonly record struct Token(
    TokenKind Kind,
    int Line,
    string Text = "",
    long Integer = 0,
    double Float = 0);
