/*
 * Runs Lua source through LuaState: Load compiles text under a chunk name, Run executes the
 * result, and each print call is passed as one line to the Output delegate. Runtime errors surface
 * as LuaException, with a message that starts with the chunk name and the line number.
 */
using PellaDex.Lua.Runtime;

namespace PellaDex.Tests.Lua;

public class LuaChunkTests
{
    /// <summary>A chunk run the way ModHost runs a mod script: Load, then Run, print going to Output.</summary>
    [Fact]
    public void ChunkPrintsWhatLua54Prints()
    {
        // Worked values: 10 / 4 gives 2.5, 7 // 2 floors to 3, and 2^10 prints as 1024.0 because ^
        // always yields a float. math.floor(-3.5) gives -4, gsub prints its replacement count 2 as
        // an extra value, the counter's third call prints 3, and pcall's message carries the
        // "test.lua:19:" prefix.
        const string script = """
            local t = {3, 1, 2}
            table.sort(t)
            print(table.concat(t, ","), #t, string.format("%5.2f|%d|%s", math.pi, 42, "x"))
            print(("hello"):upper(), string.rep("ab", 3, "-"), ("a,b,c"):gsub(",", ";"))
            print(10 / 4, 7 // 2, 2^10, math.max(3, 9, 1), math.floor(-3.5), 1e15, 0.1)
            local function counter()
              local n = 0
              return function() n = n + 1; return n end
            end
            local c = counter(); c(); c()
            print(c())
            local keys = {}
            local k = "b"
            keys[k] = 5
            print(keys.b, keys["b"])
            local acc = {total = 0}
            function acc:add(v) self.total = self.total + v; return self end
            print(acc:add(2):add(3).total)
            local ok, err = pcall(function() error("bad value " .. 3) end)
            print(ok, err)
            print(string.format("%#08x", 255), string.rep("", 2^31) == "")
            """;
        var lines = new List<string>();
        // Output has to be set before Run, or the print lines are not captured in lines.
        var state = new LuaState { Output = lines.Add };
        state.Run(state.Load(script, "test.lua"));
        Assert.Equal(new[]
        {
            "1,2,3\t3\t 3.14|42|x",
            "HELLO\tab-ab-ab\ta;b;c\t2",
            "2.5\t3\t1024.0\t9\t-4\t1e+15\t0.1",
            "3",
            "5\t5",
            "5",
            "false\ttest.lua:19: bad value 3",
            "0x0000ff\ttrue",
        }, lines);
    }

    [Fact]
    public void RuntimeErrorNamesItsLine()
    {
        var state = new LuaState();
        var ex = Assert.Throws<LuaException>(() => state.Run(state.Load("local a = 1\nlocal b = a + {}\n", "mod.lua")));
        Assert.StartsWith("mod.lua:2:", ex.Message);
    }

    [Fact]
    public void CallableTableThatCallsItselfIsALuaError()
    {
        var state = new LuaState();
        // __call is the table itself, so calling t calls t again without end. The test expects a
        // catchable LuaException that names a stack overflow.
        var ex = Assert.Throws<LuaException>(() => state.DoString("local t = setmetatable({}, {})\ngetmetatable(t).__call = t\nt()\n"));
        Assert.Contains("stack overflow", ex.Message);
    }
}
