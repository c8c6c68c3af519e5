namespace PellaDex.Lua.Syntax;

/// <summary>The kinds of lexical token.</summary>
internal enum TokenKind
{
    /// <summary>The end of the input.</summary>
    End,

    /// <summary>An identifier.</summary>
    Name,

    /// <summary>An integer literal.</summary>
    Integer,

    /// <summary>A floating-point literal.</summary>
    Float,

    /// <summary>A string literal.</summary>
    String,

    // Keywords.
    And,
    Break,
    Do,
    Else,
    ElseIf,
    /// <summary>
    /// The end keyword is EndKeyword because End already names the end of input, and an enum cannot
    /// hold two members with the same name.
    /// </summary>
    EndKeyword,
    False,
    For,
    Function,
    Goto,
    If,
    In,
    Local,
    Nil,
    Not,
    Or,
    Repeat,
    Return,
    Then,
    True,
    Until,
    While,

    // Symbols.
    Plus,
    Minus,
    Star,
    Slash,
    DoubleSlash,
    Percent,
    Caret,
    Hash,
    Ampersand,
    Tilde,
    Pipe,
    ShiftLeft,
    ShiftRight,
    Equal,
    NotEqual,
    LessEqual,
    GreaterEqual,
    Less,
    Greater,
    Assign,
    OpenParen,
    CloseParen,
    OpenBrace,
    CloseBrace,
    OpenBracket,
    CloseBracket,
    DoubleColon,
    Semicolon,
    Colon,
    Comma,
    Dot,
    Concat,
    Ellipsis,
}
