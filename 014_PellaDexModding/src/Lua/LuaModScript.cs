using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PellaDex.Lua.Runtime;
using PellaDex.Sim;
using PellaDex.Sim.Players;

namespace PellaDex.Modding.Lua;

/// <summary>
/// Runs one mod's Lua script: a sandboxed interpreter with this mod's functions laid over it. The
/// script talks to the game only through what it registers — there is no other way in.
/// </summary>
internal sealed class LuaModScript
{
    private readonly ModInfo _mod;
    private readonly ModContext _context;
    private readonly LuaViews _views;
    private readonly LuaState _state = new LuaState();
    private readonly LuaTable _loaded = new LuaTable();
    private readonly HashSet<string> _told = new HashSet<string>();

    /// <summary>The game whose step is running now; the math library draws from its stream.</summary>
    private Game? _game;

    private LuaModScript(ModInfo mod, ModContext context)
    {
        _mod = mod;
        _context = context;
        _views = new LuaViews(_state, context);
        _state.Output = context.Log;
        // Set before any script code runs, so every math.random call goes through the current
        // game.
        _state.Random = new GameRandom(this);
        _state.Globals.Set("mod", ModTable());
        _state.Globals.Set("require", LuaState.Function("require", Require));
    }

    /// <summary>Loads a Lua script and gives it its hooks; false, with the reason, when it cannot.</summary>
    public static bool Load(ModInfo mod, string scriptFile, ModContext context, List<string> errors)
    {
        string name = mod.Manifest.Id;
        string? script = ModFiles.Resolve(mod.Folder, scriptFile);
        if (script == null || !File.Exists(script))
        {
            errors.Add($"Mod \"{name}\": its script {scriptFile} is not in its folder.");
            return false;
        }

        try
        {
            var lua = new LuaModScript(mod, context);
            // The script runs once with no arguments, and its hooks are registered during this
            // run.
            lua._state.Run(lua._state.Load(File.ReadAllText(script), scriptFile), new LuaValue[0]);
            return true;
        }
        // FormatException: a TOML file of the mod's that read_toml cannot read.
        catch (Exception e) when (e is LuaException or LuaBudgetException or IOException or UnauthorizedAccessException or FormatException)
        {
            errors.Add($"Mod \"{name}\": its script failed: {e.Message}");
            return false;
        }
    }

    /// <summary>The <c>mod</c> table: this mod's identity, its registrations, and read-only access
    /// to its own files.</summary>
    private LuaTable ModTable()
    {
        var table = new LuaTable();
        table.Set("id", _mod.Manifest.Id);
        table.Set("version", _mod.Manifest.Version);
        Add(table, "log", Log);
        Add(table, "read_text", (a) =>
        {
            string? file = ModFile(a, "read_text");
            // A file inside the folder that does not exist gives nil, while a name outside the
            // folder raises an error.
            return new[] { file != null && File.Exists(file) ? LuaValue.Of(File.ReadAllText(file)) : LuaValue.Nil };
        });
        Add(table, "read_toml", (a) =>
        {
            string name = Name(a, "read_toml");
            // This check only refuses names outside the folder; the context then reads the file by
            // the name it was given.
            if (ModFiles.Resolve(_mod.Folder, name) == null)
            {
                throw new LuaException($"'{name}' is outside the mod's folder");
            }
            return new[] { LuaToml.ToLua(_context.ReadToml(name)) };
        });
        Add(table, "on_new_game", (a) => Hook(a, "on_new_game",
            f => _context.OnNewGame(game => Call(game, f, _views.Game(game)))));
        Add(table, "on_step", (a) => Hook(a, "on_step",
            f => _context.OnStep(game => Call(game, f, _views.Game(game)))));
        Add(table, "on_load", (a) => Hook(a, "on_load",
            f => _context.OnLoadedGame((game, saved) => Call(game, f, _views.Game(game), LuaValue.Of(saved)))));
        Add(table, "every", (a) =>
        {
            // Requiring a positive whole number keeps the modulo below from dividing by zero; 2.5,
            // 0 and -1 are all rejected.
            if (a.Length == 0 || !a[0].IsInteger || a[0].AsInteger <= 0)
            {
                throw new LuaException("bad argument #1 to 'every' (a whole number of ticks above 0 expected)");
            }
            long ticks = a[0].AsInteger;
            LuaFunction? f = a.Length > 1 ? a[1].AsFunction : null;
            if (f == null)
            {
                throw new LuaException("bad argument #2 to 'every' (function expected)");
            }
            _context.OnStep(game =>
            {
                // Fires on every tick that is a multiple of the interval. With every(3), that is
                // ticks 3, 6, 9 and so on, and also tick 0 if a step runs on it.
                if (game.Tick % ticks == 0)
                {
                    Call(game, f, _views.Game(game));
                }
            });
            return Array.Empty<LuaValue>();
        });
        Add(table, "on_tech_learned", (a) => Hook(a, "on_tech_learned",
            f => _context.OnTechLearned((game, player, tech) =>
                Call(game, f, _views.Game(game), _views.Player(player), _views.Tech(tech)))));
        Add(table, "on_ship_built", (a) => Hook(a, "on_ship_built",
            f => _context.OnShipBuilt((game, design, planet) =>
                Call(game, f, _views.Game(game), _views.Ship(design), _views.Planet(planet)))));
        Add(table, "on_ship_destroyed", (a) => Hook(a, "on_ship_destroyed",
            f => _context.OnShipDestroyed((game, design, owner, by) =>
                Call(game, f, _views.Game(game), _views.Ship(design), _views.Player(owner), _views.Player(by)))));
        Add(table, "on_colony_founded", (a) => Hook(a, "on_colony_founded",
            f => _context.OnColonyFounded((game, player, planet) =>
                Call(game, f, _views.Game(game), _views.Player(player), _views.Planet(planet)))));
        Add(table, "on_colony_changed_hands", (a) => Hook(a, "on_colony_changed_hands",
            f => _context.OnColonyChangedHands((game, to, from, planet) =>
                Call(game, f, _views.Game(game), _views.Player(to), _views.Player(from), _views.Planet(planet)))));
        Add(table, "on_colony_destroyed", (a) => Hook(a, "on_colony_destroyed",
            f => _context.OnColonyDestroyed((game, player, planet) =>
                Call(game, f, _views.Game(game), _views.Player(player), _views.Planet(planet)))));
        Add(table, "on_treaty_changed", (a) => Hook(a, "on_treaty_changed",
            f => _context.OnTreatyChanged((game, from, toward, slot, value) =>
                Call(game, f, _views.Game(game), _views.Player(from), _views.Player(toward),
                    LuaValue.Of((long)slot), LuaValue.Of((long)value)))));
        Add(table, "on_player_eliminated", (a) => Hook(a, "on_player_eliminated",
            f => _context.OnPlayerEliminated((game, player) => Call(game, f, _views.Game(game), _views.Player(player)))));
        return table;
    }

    /// <summary>Puts a function of this mod's own into a table under the given name.</summary>
    private static void Add(LuaTable table, string name, Func<LuaValue[], LuaValue[]> body) =>
        table.Set(name, LuaState.Function(name, (_, args) => body(args)));

    /// <summary>The shared half of every hook registration: checks the function argument, then hands
    /// it to <paramref name="register"/>.</summary>
    private static LuaValue[] Hook(LuaValue[] args, string name, Action<LuaFunction> register)
    {
        LuaFunction? function = args.Length > 0 ? args[0].AsFunction : null;
        if (function == null)
        {
            throw new LuaException($"bad argument #1 to '{name}' (function expected)");
        }
        register(function);
        return Array.Empty<LuaValue>();
    }

    /// <summary>Runs a script function on a game, making that game the one the math library draws
    /// from; a script that misbehaves is skipped and reported to that game's own players.</summary>
    private void Call(Game game, LuaFunction function, params LuaValue[] args)
    {
        // Remember the game that was current, so a call made from inside another call's step gives
        // the outer game back when it ends. Once the outermost call ends, this is null again.
        Game? previous = _game;
        _game = game;
        try
        {
            _state.Run(function, args);
        }
        catch (Exception e) when (e is LuaException or LuaBudgetException or FormatException)
        {
            // One report per distinct error, not one per step.
            string report = $"Mod \"{_mod.Manifest.Name}\" hit an error and skipped that step: {e.Message}";
            // The key is the full report text, so the same error recurs silently but an error with
            // a different message is reported again. Nothing clears this set, so the rule lasts as
            // long as the script does.
            if (_told.Add(report))
            {
                _context.Log(e.Message);
                // Only human players get the message; AI players are skipped.
                foreach (Player human in game.Players.Where(p => !p.IsAi))
                {
                    game.Tell(human, report);
                }
            }
        }
        finally
        {
            // Runs even when the script throws, so a failing call never leaves math.random drawing
            // from the wrong game's stream.
            _game = previous;
        }
    }

    /// <summary>
    /// require("module.name") loads a sibling file of the script from the mod's folder and runs it;
    /// the module's value is kept, so each module runs once.
    /// </summary>
    private LuaValue[] Require(LuaState state, LuaValue[] args)
    {
        string name = Name(args, "require");
        LuaValue loaded = _loaded.Get(name);
        if (!loaded.IsNil)
        {
            return new[] { loaded };
        }
        // Dots become folder separators: "ai.util" resolves to "ai/util.lua".
        string path = name.Replace('.', '/') + ".lua";
        string? module = ModFiles.Resolve(_mod.Folder, path);
        if (module == null || !File.Exists(module))
        {
            throw new LuaException($"module '{name}' not found ({path} in the mod's folder)");
        }
        // The module runs with its own name as its one argument, and only its first return value
        // is kept.
        LuaValue fresh = LuaState.First(state.Call(LuaValue.Of(state.Load(File.ReadAllText(module), path)),
            new[] { LuaValue.Of(name) }));
        // A module that returns nothing is stored as true, so the nil check above sees it as
        // loaded and it does not run a second time.
        LuaValue stored = fresh.IsNil ? LuaValue.True : fresh;
        _loaded.Set(name, stored);
        return new[] { stored };
    }

    /// <summary>The one string argument these functions all take.</summary>
    private static string Name(LuaValue[] args, string function)
    {
        if (args.Length == 0 || !args[0].IsString)
        {
            throw new LuaException($"bad argument #1 to '{function}' (string expected)");
        }
        return args[0].AsString;
    }

    /// <summary>The file a name asks for, inside the mod's own folder, or an error saying it cannot.</summary>
    private string ModFile(LuaValue[] args, string function)
    {
        string name = Name(args, function);
        return ModFiles.Resolve(_mod.Folder, name)
            ?? throw new LuaException($"'{name}' is outside the mod's folder");
    }

    private LuaValue[] Log(LuaValue[] args)
    {
        // Arguments are joined with single spaces, each shown the way the interpreter displays it.
        _context.Log(string.Join(' ', args.Select(_state.ToDisplay)));
        return Array.Empty<LuaValue>();
    }

    /// <summary>The math library's source: the stream of the game whose step is running.</summary>
    private sealed class GameRandom : ILuaRandom
    {
        private LuaModScript _script;

        public GameRandom(LuaModScript script) => _script = script;

        private ModRandom Stream
        {
            get
            {
                Game? game = _script._game;
                // Null outside Call, including while the script's top level runs in Load, so
                // math.random there throws instead of drawing from no game's stream.
                if (game == null)
                {
                    throw new LuaException("math.random is only available while a game runs (docs/modding/lua.md)");
                }
                return _script._context.Random(game);
            }
        }

        public long Next(long max)
        {
            // The game stream takes an int, so a larger bound is refused rather than cut down. For
            // example, 2^31 is rejected.
            if (max > int.MaxValue)
            {
                throw new LuaException("math.random's range is too large");
            }
            return Stream.Next((int)max);
        }

        public double NextDouble() => Stream.NextDouble();
    }
}

/// <summary>
/// A TOML value (docs/data/data.md) as a Lua value, so a mod reads its own data where the rest of
/// the game reads its: a table becomes a table keyed by the TOML keys in sorted order, an array
/// an integer-keyed table, and the three scalars the Lua scalars.
/// </summary>
internal static class LuaToml
{
    /// <summary>
    /// The order of the cases matters. A string and a dictionary are both IEnumerable, so they must
    /// be matched before the list case.
    /// </summary>
    public static LuaValue ToLua(object? value) => value switch
    {
        null => LuaValue.Nil,
        string s => LuaValue.Of(s),
        long l => LuaValue.Of(l),
        double d => LuaValue.Of(d),
        bool b => LuaValue.Of(b),
        IReadOnlyDictionary<string, object?> table => Table(table),
        System.Collections.IEnumerable list => List(list),
        _ => LuaValue.Of(value.ToString()!),
    };

    private static LuaValue Table(IReadOnlyDictionary<string, object?> table)
    {
        var lua = new LuaTable();
        // Sorting keeps a mod's pairs() independent of the source's key order.
        foreach ((string key, object? item) in table.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            lua.Set(key, ToLua(item));
        }
        return LuaValue.Of(lua);
    }

    private static LuaValue List(System.Collections.IEnumerable list)
    {
        var lua = new LuaTable();
        long i = 1;
        foreach (object? item in list)
        {
            // Keys start at 1, following Lua arrays, so ipairs and # see every item.
            lua.Set(i++, ToLua(item));
        }
        return LuaValue.Of(lua);
    }
}
