using PellaDex.Lua.Runtime;

namespace PellaDex.Lua.Syntax;

/// <summary>One static scope per function body: maps source names to register
/// slots, and collects captured values as upvalue descriptors.</summary>
internal sealed class FunctionScope
{
    private readonly FunctionScope? _parent;
    private readonly List<(string Name, int Slot)> _locals = new();
    private readonly List<int> _blocks = new();
    private readonly List<string> _upvalueNames = new();

    public FunctionScope(FunctionScope? parent, FunctionProto proto)
    {
        _parent = parent;
        Proto = proto;
    }

    public FunctionProto Proto { get; }
    public int SlotCount { get; private set; }

    /// <summary>
    /// Slots follow declaration order and are reused once a block closes; SlotCount keeps the
    /// high-water mark, so a frame sized from it fits the deepest nesting.
    /// </summary>
    public int Declare(string name)
    {
        int slot = _locals.Count;
        _locals.Add((name, slot));
        SlotCount = Math.Max(SlotCount, _locals.Count);
        return slot;
    }

    public void OpenBlock() => _blocks.Add(_locals.Count);

    public void CloseBlock()
    {
        int start = _blocks[^1];
        _blocks.RemoveAt(_blocks.Count - 1);
        _locals.RemoveRange(start, _locals.Count - start);
    }

    /// <summary>Resolves a name: a local here, an upvalue captured from an
    /// enclosing function, or a global.</summary>
    public (VarKind Kind, int Index) Resolve(string name)
    {
        // Searching from the newest declaration lets an inner local shadow an outer one of the
        // same name.
        for (int i = _locals.Count - 1; i >= 0; i--)
            if (_locals[i].Name == name) return (VarKind.Local, _locals[i].Slot);

        // A name captured once is reused, so each outer variable appears only once in
        // Proto.Upvalues.
        int existing = _upvalueNames.IndexOf(name);
        if (existing >= 0) return (VarKind.Upvalue, existing);

        if (_parent is null) return (VarKind.Global, 0);

        var (kind, index) = _parent.Resolve(name);
        if (kind == VarKind.Global) return (VarKind.Global, 0);

        Proto.Upvalues.Add((kind == VarKind.Local, index));
        _upvalueNames.Add(name);
        return (VarKind.Upvalue, _upvalueNames.Count - 1);
    }
}
