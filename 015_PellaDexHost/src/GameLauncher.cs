/*
 * Loads the game tables on first use and builds games from menu or lobby choices. Both start paths
 * create the game through NewGame.Create with a ComputerPlayer, then hand it to the mods before
 * returning it. Loading reads two TOML files, passes them to GameTablesLoader along with
 * ContentErrors, then lets the mods change the result.
 */
using PellaDex.Ai;
using PellaDex.Audio;
using PellaDex.Data;
using PellaDex.Data.Tables;
using PellaDex.Host.Headless;
using PellaDex.Modding;
using PellaDex.Sim;
using PellaDex.Sim.Setup;
using PellaDex.Ui;

namespace PellaDex.Host;

/// <summary>Loads the game's tables once, starts games from the menu's choices, and keeps the
/// errors the tables' loading reports.</summary>
internal sealed class GameLauncher
{
    readonly DataFiles _files;
    readonly ModHost _mods;
    GameTables? _tables;

    public GameLauncher(DataFiles files, ModHost mods)
    {
        _files = files;
        _mods = mods;
        // Filled only by Load, so it stays empty until Tables is first read.
        ContentErrors = new List<string>();
    }

    public GameLauncher(string dataFolder) : this(new DataFiles(dataFolder), ModHost.None) { }

    /// <summary>The launcher's mods.</summary>
    public ModHost Mods => _mods;

    /// <summary>
    /// Cached after the first successful Load; if Load throws, nothing is stored and the next read
    /// tries again.
    /// </summary>
    public GameTables Tables => _tables ??= Load();
    public List<string> ContentErrors { get; }

    public Game Start(NewGameChoices choices)
    {
        var player = new HumanPlayerSetup(choices.Name, choices.Flag, choices.FleetColor,
            GameTablesLoader.ToSpecies(choices.Species));
        // The player count includes the one human: 3 opponents give 4 players.
        var game = NewGame.Create(
            new GameSetup(choices.Seed, choices.Stars, choices.Opponents + 1, choices.Difficulty, new[] { player }),
            Tables, new ComputerPlayer());
        _mods.NewGame(game);
        return game;
    }

    /// <summary>A shared-seed game for the lobby host: the invited humans in place, computer
    /// opponents besides.</summary>
    public Game StartNetwork(NetworkChoices choices)
    {
        var invited = choices.Humans.Select(h => new HumanPlayerSetup(h.Name, h.Flag, h.FleetColor,
            GameTablesLoader.ToSpecies(h.Species))).ToList();
        // Every invited human counts as a player: 2 opponents and 3 humans give 5.
        var game = NewGame.Create(
            new GameSetup(choices.Seed, choices.Stars, choices.Opponents + invited.Count, choices.Difficulty, invited),
            Tables, new ComputerPlayer());
        _mods.NewGame(game);
        return game;
    }

    GameTables Load()
    {
        var directions = DirectionTables.FromToml(File.ReadAllText(_files.Path("tables", "directions.toml")));
        var sprites = SpriteRows.FromToml(File.ReadAllText(_files.Path("tables", "combat-sprites.toml")));
        return _mods.ChangeTables(GameTablesLoader.Load(_files, directions, sprites, ContentErrors));
    }
}
