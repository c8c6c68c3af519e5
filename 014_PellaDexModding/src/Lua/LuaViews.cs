/*
 * Wraps live simulation objects (the game, players, ship designs, planets and techs) as Lua
 * userdata. Their metatables answer each field read by looking at the host object at that moment
 * and refuse every write. Meta builds one metatable per kind in the constructor, pairing a
 * per-kind field lookup with a throwing __newindex. The game's table also returns three function
 * values and a store handle. The handle's get, set and remove reach the mod's per-game store
 * through the ModContext, turning values into text on the way in and back into Lua values on the
 * way out.
 */
using System.Globalization;
using PellaDex.Lua.Runtime;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;

namespace PellaDex.Modding.Lua;

/// <summary>
/// The metatables a script's game is wrapped in: the reading side of
/// <c>docs/modding/lua.md</c>, every field of which is read from the live objects, and
/// none of which a script can change. The store is the one place a mod may write — its
/// own.
/// </summary>
internal sealed class LuaViews
{
    private readonly LuaState _state;
    private readonly ModContext _context;
    private readonly LuaTable _gameMeta, _playerMeta, _shipMeta, _planetMeta, _techMeta, _storeMeta;
    /// <summary>
    /// Built once, so every read of game.tell, game.give_money or game.player returns the same
    /// function value.
    /// </summary>
    private readonly LuaValue _tell, _giveMoney, _playerByIndex;

    public LuaViews(LuaState state, ModContext context)
    {
        _state = state;
        _context = context;
        _playerMeta = Meta("player", (o, key) => o is Player p ? key switch
        {
            "index" => (LuaValue)p.Index,
            "name" => p.Name,
            "money" => p.Money,
            "human" => !p.IsAi,
            "eliminated" => p.Eliminated,
            _ => LuaValue.Nil,
        } : LuaValue.Nil);
        _shipMeta = Meta("ship", (o, key) => o is Design d ? key switch
        {
            "name" => d.Name,
            "type" => (LuaValue)(long)d.Type,
            "structure" => (long)d.Structure,
            "max_structure" => (long)d.MaxStructure,
            _ => LuaValue.Nil,
        } : LuaValue.Nil);
        _planetMeta = Meta("planet", (o, key) => o is Planet p ? key switch
        {
            "name" => p.Name,
            "class" => (LuaValue)(long)p.Class,
            _ => LuaValue.Nil,
        } : LuaValue.Nil);
        _techMeta = Meta("tech", (o, key) => o is TechInfo t ? key switch
        {
            "id" => (LuaValue)(long)t.Id,
            "kind" => (LuaValue)(long)t.Kind,
            _ => LuaValue.Nil,
        } : LuaValue.Nil);

        _tell = LuaState.Function("tell", (s, a) =>
        {
            // Scripts call game:tell(player, text), so argument 0 is the game and argument 1 the
            // player. The message is the display form of argument 2, or empty text when it is
            // absent.
            GameOf(a, 0, "tell").Tell(PlayerOf(a, 1, "tell"), a.Length > 2 ? _state.ToDisplay(a[2]) : "");
            return [];
        });
        _giveMoney = LuaState.Function("give_money", (_, a) =>
        {
            // Checks that the call was made with ':' on a game. The amount (argument 2) is checked
            // before the player (argument 1), so a call missing both reports the amount.
            GameOf(a, 0, "give_money");
            double amount = NumberOf(a, 2, "give_money");
            Sim.Game.GiveMoney(PlayerOf(a, 1, "give_money"), amount);
            return [];
        });
        _playerByIndex = LuaState.Function("player", (_, a) =>
        {
            var game = GameOf(a, 0, "player");
            // Counts from zero, unlike the 1-based players table. With three players,
            // game:player(2) is the third and game:player(3) is nil, as is any non-integer or
            // missing index.
            long i = a.Length > 1 && a[1].IsInteger ? a[1].AsInteger : -1;
            return [i >= 0 && i < game.Players.Count ? Player(game.Players[(int)i]) : LuaValue.Nil];
        });

        _storeMeta = StoreMeta();

        // Reading game.store wraps a fresh StoreHandle each time. The store itself is looked up by
        // game on every get, set or remove.
        _gameMeta = Meta("game", (o, key) => o is Sim.Game g ? key switch
        {
            "tick" => (LuaValue)g.Tick,
            "players" => Players(g),
            "store" => LuaValue.Of(new LuaUserData(new StoreHandle(g), _storeMeta)),
            "tell" => _tell,
            "give_money" => _giveMoney,
            "player" => _playerByIndex,
            _ => LuaValue.Nil,
        } : LuaValue.Nil);
    }

    /// <summary>
    /// Unlike the other wrappers, this one does not turn a null into nil.
    /// </summary>
    public LuaValue Game(Sim.Game game) => LuaValue.Of(new LuaUserData(game, _gameMeta));

    public LuaValue Player(Player? player) =>
        player is null ? LuaValue.Nil : LuaValue.Of(new LuaUserData(player, _playerMeta));

    public LuaValue Ship(Design? ship) =>
        ship is null ? LuaValue.Nil : LuaValue.Of(new LuaUserData(ship, _shipMeta));

    public LuaValue Planet(Planet? planet) =>
        planet is null ? LuaValue.Nil : LuaValue.Of(new LuaUserData(planet, _planetMeta));

    public LuaValue Tech(TechInfo? tech) =>
        tech is null ? LuaValue.Nil : LuaValue.Of(new LuaUserData(tech, _techMeta));

    private LuaValue Players(Sim.Game game)
    {
        // A new table is built on every read of game.players, a snapshot of the list at that
        // moment: players[1] is game.Players[0].
        var players = new LuaTable();
        for (int i = 0; i < game.Players.Count; i++)
            players.Set(i + 1L, Player(game.Players[i]));
        return players;
    }

    private static LuaTable Meta(string kind, Func<object, string, LuaValue> field)
    {
        var meta = new LuaTable();
        meta.Set("__name", kind);
        // Lua passes the userdata and the key. A non-string key or a non-userdata receiver reads
        // as nil, so players can't be indexed by number on a player object.
        meta.Set("__index", LuaState.Function(kind, (_, a) =>
            [ a.Length > 1 && a[0].AsUserData is { } data && a[1].IsString ? field(data.Host, a[1].AsString) : LuaValue.Nil ]));
        // Fires for any assignment to the wrapper, including keys it does not have.
        meta.Set("__newindex", LuaState.Function(kind, (_, _) =>
            throw new LuaException($"a {kind} cannot be changed from a script (docs/modding/lua.md)")));
        return meta;
    }

    private LuaTable StoreMeta()
    {
        var get = LuaState.Function("get", (_, a) =>
        {
            var handle = Store(a);
            // Store has already required the handle at argument 0, so Skip gives 1 here and the
            // key is argument 1.
            string key = Key(a, Skip(a), "get");
            // Read turns stored text back into values. "true" and "false" become booleans, and
            // text that ParseNumber accepts becomes a number, so a string "42" set by a script
            // reads back as the number 42.
            return [Read(_context.Store(handle.Game).Get(key))];
        });

        var set = LuaState.Function("set", (_, a) =>
        {
            var handle = Store(a);
            int k = Skip(a);
            string key = Key(a, k, "set");
            // A missing value counts as nil and is written as null text. A float such as 0.1 goes
            // through the "R" format with the invariant culture, so its digits and decimal point
            // read back the same on any machine.
            var value = k + 1 < a.Length ? a[k + 1] : LuaValue.Nil;
            // The store keeps text, and what comes back out is what a script put in: a
            // number or a boolean is written the way a script would have read it.
            string? text = value.IsNil ? null : value.Type switch
            {
                LuaType.Boolean => value.IsTruthy ? "true" : "false",
                LuaType.Number or LuaType.String => value.IsFloat ? value.AsFloat.ToString("R", CultureInfo.InvariantCulture) : value.ToString(),
                _ => throw new LuaException($"the store keeps text, numbers and booleans, not a {LuaState.TypeName(value)}"),
            };
            _context.Store(handle.Game).Set(key, text);
            return [];
        });

        var remove = LuaState.Function("remove", (_, a) =>
        {
            var handle = Store(a);
            _context.Store(handle.Game).Remove(Key(a, Skip(a), "remove"));
            return [];
        });

        // The store's lookup ignores the host and only hands out its three functions. The shared
        // __newindex still stops a script from replacing them.
        return Meta("store", (_, key) => key switch
        {
            "get" => get,
            "set" => set,
            "remove" => remove,
            _ => LuaValue.Nil,
        });
    }

    // The key sits where the key is asked for, the handle in front of it when the store
    // is reached through the game.
    internal static int Skip(LuaValue[] a) => a.Length > 0 && a[0].AsUserData?.Host is StoreHandle ? 1 : 0;

    private static string Key(LuaValue[] a, int at, string function)
    {
        // Only strings and numbers are keys; a number key is stored as its text.
        if (at >= a.Length || !a[at].IsString && !a[at].IsNumber)
            throw new LuaException($"bad argument to '{function}' (key expected)");
        return a[at].ToString();
    }

    // What a script reads back: a number comes back a number, a boolean a boolean,
    // everything else the text it was put in.
    private static LuaValue Read(string? text) => text switch
    {
        null => LuaValue.Nil,
        "true" => LuaValue.True,
        "false" => LuaValue.False,
        _ => (LuaValue.ParseNumber(text) is { IsNil: false } number ? number : LuaValue.Of(text)),
    };

    private static Sim.Game GameOf(LuaValue[] a, int i, string function)
    {
        // When the function is called with '.' instead of ':', argument 0 is not the game, and the
        // message shows the ':' form.
        if (i >= a.Length || a[i].AsUserData?.Host is not Sim.Game game)
            throw new LuaException($"call '{function}' on the game with ':' (game:{function}(...))");
        return game;
    }

    private static Sim.Players.Player PlayerOf(LuaValue[] a, int i, string function)
    {
        // The argument number counts the game as #0, so a bad player in game:tell(x) is reported
        // as #1.
        if (i >= a.Length || a[i].AsUserData?.Host is not Sim.Players.Player player)
            throw new LuaException($"bad argument #{i} to '{function}' (player expected)");
        return player;
    }

    /// <summary>
    /// A separate type, so Skip and Store can tell the store's handle apart from the game userdata
    /// it wraps.
    /// </summary>
    private sealed record StoreHandle(Sim.Game Game);

    private static StoreHandle Store(LuaValue[] a) =>
        a.Length != 0 && a[0].AsUserData?.Host is StoreHandle handle
            ? handle
            : throw new LuaException("call the store's functions with ':' (game.store:get(key))");

    private static double NumberOf(LuaValue[] a, int i, string function)
    {
        // Integers pass this check as well as floats, and the value is handed on as a double.
        if (i >= a.Length || !a[i].IsNumber)
            throw new LuaException($"bad argument #{i} to '{function}' (number expected)");
        return a[i].AsFloat;
    }
}
