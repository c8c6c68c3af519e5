namespace PellaDex.Lua.Runtime;

/// <summary>
/// The type of a Lua value, as returned by <c>type(x)</c>.
/// </summary>
public enum LuaType
{
    /// <summary>The absence of a value.</summary>
    Nil,

    /// <summary>Either <c>true</c> or <c>false</c>.</summary>
    Boolean,

    /// <summary>A number; whether it is integral is a separate question, see <see cref="LuaValue.IsInteger"/>.</summary>
    Number,

    /// <summary>A string.</summary>
    String,

    /// <summary>A table.</summary>
    Table,

    /// <summary>A function, whether written in Lua or supplied by the host.</summary>
    Function,

    /// <summary>
    /// A reference to an object owned by the host application.
    /// <para>
    /// Scripts can hold and pass these around but cannot inspect them except through operations the
    /// host has chosen to make available.
    /// </para>
    /// </summary>
    UserData,
}
