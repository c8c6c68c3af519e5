namespace PellaDex.Lua.Runtime;

/// <summary>A host object presented to a script; its behaviour comes entirely from <see cref="Metatable"/>.</summary>
public sealed class LuaUserData(object host, LuaTable metatable)
{
    /// <summary>The .NET object this value stands for.</summary>
    public object Host { get; } = host;
    /// <summary>
    /// Set once at construction, with no setter.
    /// </summary>
    public LuaTable Metatable { get; } = metatable;
}
