namespace PellaDex.Lua.Runtime;

/// <summary>The result of executing a statement.</summary>
internal enum Signal
{
    /// <summary>
    /// A statement returns Break or Return instead of Normal to report that control leaves it
    /// early.
    /// </summary>
    Normal,
    Break,
    Return,
}

/// <summary>A compiled expression producing a single <see cref="LuaValue"/>.</summary>
internal delegate LuaValue Expr(Frame frame);

/// <summary>A compiled expression that can produce more than one <see cref="LuaValue"/>.</summary>
internal delegate LuaValue[] MultiExpr(Frame frame);

/// <summary>A compiled statement.</summary>
internal delegate Signal Stat(Frame frame);
