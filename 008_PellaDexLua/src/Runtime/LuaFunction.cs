namespace PellaDex.Lua.Runtime;

/// <summary>A callable value: a builtin written in C# or a Lua closure.</summary>
public abstract class LuaFunction
{
    public abstract string Name { get; }

    /// <summary>Runs the function with the raw argument array.</summary>
    internal abstract LuaValue[] Invoke(LuaState state, LuaValue[] args);
}

/// <summary>A builtin implemented in C#. The body receives the state and the
/// raw argument array.</summary>
public sealed class LuaBuiltin(string name, Func<LuaState, LuaValue[], LuaValue[]> body) : LuaFunction
{
    public override string Name { get; } = name;

    internal override LuaValue[] Invoke(LuaState state, LuaValue[] args) => body(state, args);
}

/// <summary>A Lua function paired with its captured cells.</summary>
internal sealed class LuaClosure(FunctionProto proto, Box[] upvalues) : LuaFunction
{
    public override string Name => proto.Name;
    internal FunctionProto Proto => proto;

    internal override LuaValue[] Invoke(LuaState state, LuaValue[] args)
    {
        // Only arguments beyond the declared parameters become varargs, and only for vararg
        // functions.
        LuaValue[] varargs = proto.IsVararg && args.Length > proto.Parameters
            ? args[proto.Parameters..] : Array.Empty<LuaValue>();
        var frame = new Frame(state, upvalues, proto.Slots, varargs);
        for (int i = 0; i < proto.Parameters; i++)
            frame.Locals[i] = new Box(i < args.Length ? args[i] : LuaValue.Nil);

        // Chunk and line are restored in finally, so the caller reports its own position even
        // after an error.
        string chunk = state.Chunk;
        int line = state.Line;
        state.Chunk = proto.Chunk;
        try
        {
            // Values come back only on a Return signal; running off the end yields none.
            return proto.Body(frame) == Signal.Return ? frame.Returned : Array.Empty<LuaValue>();
        }
        finally
        {
            state.Chunk = chunk;
            state.Line = line;
        }
    }
}
