namespace PellaDex.Lua.Runtime;

/// <summary>The result of compiling one function body. Each upvalue entry says
/// whether the value comes from the enclosing frame's locals or its captures.</summary>
internal sealed class FunctionProto(string name, string chunk, int line)
{
    public string Name { get; } = name;
    public string Chunk { get; } = chunk;
    public int Line { get; } = line;
    public int Parameters { get; set; }
    public bool IsVararg { get; set; }
    public int Slots { get; set; }
    /// <summary>
    /// IsBox true means Index is a slot in the enclosing frame's Locals; false means an index into
    /// its captures.
    /// </summary>
    public List<(bool IsBox, int Index)> Upvalues { get; } = new();
    public Stat Body { get; set; } = _ => Signal.Normal;
}
