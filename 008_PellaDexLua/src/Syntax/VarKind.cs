namespace PellaDex.Lua.Syntax;

/// <summary>How a resolved variable is stored.</summary>
internal enum VarKind
{
    /// <summary>A local variable: a slot in the current <see cref="Runtime.Frame"/>.</summary>
    Local,

    /// <summary>A variable that belongs to an enclosing function.</summary>
    Upvalue,

    /// <summary>A global, held in the environment table.</summary>
    Global,
}
