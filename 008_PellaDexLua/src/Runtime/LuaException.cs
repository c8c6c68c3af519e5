namespace PellaDex.Lua.Runtime;

/// <summary>An exception that outlives the script runtime's borders: a Lua error that reaches a
/// caller that did not catch with <c>pcall</c> travels as this.</summary>
public sealed class LuaException : Exception
{
    public LuaException() : this("error") { }

    public LuaException(string message) : this(LuaValue.Of(message)) { }

    /// <summary>
    /// The inner exception is kept for the host; the script sees only the message as a string
    /// value.
    /// </summary>
    public LuaException(string message, Exception inner) : base(message, inner)
    {
        Value = LuaValue.Of(message);
    }

    /// <summary>
    /// The text shows a string as is and other values through ToString; Value keeps the raw value
    /// for pcall.
    /// </summary>
    public LuaException(LuaValue value) : base(value.IsString ? value.AsString : value.ToString())
    {
        Value = value;
    }

    /// <summary>The value passed to <c>error</c> — usually a message string, but a script may
    /// raise any value, and <c>pcall</c> must hand that value back unchanged.</summary>
    public LuaValue Value { get; }

    // An error already carries Lua's "name:line:" prefix when it is made; re-prefixing it as it
    // passes each boundary would stack a new position on one already true.
    internal bool Placed { get; init; }
}

/// <summary>The fuel limit ran out: the script tried to do more work than it was given.</summary>
public sealed class LuaBudgetException : Exception
{
    public LuaBudgetException() : this("the script ran too long") { }

    public LuaBudgetException(string message) : base(message) { }

    public LuaBudgetException(string message, Exception inner) : base(message, inner) { }
}
