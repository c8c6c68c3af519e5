using PellaDex.Data.Toml;
using PellaDex.Sim;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;
using PellaDex.Sim.Setup;

namespace PellaDex.Modding;

/// <summary>
/// What a mod is handed when it loads: its own identity and folder, and the places it registers
/// what it does. Nothing here touches a game until <see cref="ModHost"/> gathers the lists and
/// attaches them.
/// </summary>
public sealed class ModContext
{
	readonly List<Func<GameTables, GameTables>> _tableChanges = [];
	readonly List<Action<Game>> _newGameActions = [];
	readonly List<Action<Game, string?>> _loadedGameActions = [];
	readonly List<Action<Game, ModEvent>> _eventHandlers = [];
	readonly List<Action<Game>> _stepActions = [];
	readonly List<Func<Game, Fleet, ISpaceObject, bool>> _battleHandlers = [];
	readonly List<Func<Game, Colony, ColonyRating?>> _ratings = [];
	readonly List<Func<Game, Fleet, ISpaceObject, double?>> _attackOdds = [];
	readonly List<string> _logLines = [];

	public ModContext(ModInfo mod)
	{
		Mod = mod;
	}

	/// <summary>The mod this context belongs to.</summary>
	public ModInfo Mod { get; }

	public IReadOnlyList<Func<GameTables, GameTables>> TableChanges => _tableChanges;
	public IReadOnlyList<Action<Game>> NewGameActions => _newGameActions;
	/// <summary>Each gets the game and the version of this mod the save names, null when it names none.</summary>
	public IReadOnlyList<Action<Game, string?>> LoadedGameActions => _loadedGameActions;
	public IReadOnlyList<Action<Game, ModEvent>> EventHandlers => _eventHandlers;
	public IReadOnlyList<Action<Game>> StepActions => _stepActions;
	public IReadOnlyList<Func<Game, Fleet, ISpaceObject, bool>> BattleHandlers => _battleHandlers;
	public IReadOnlyList<Func<Game, Colony, ColonyRating?>> Ratings => _ratings;
	public IReadOnlyList<Func<Game, Fleet, ISpaceObject, double?>> AttackOdds => _attackOdds;
	public IReadOnlyList<string> LogLines => _logLines;

	/// <summary>A line for the mod messages the host shows, marked with the mod's id.</summary>
	public void Log(string line) => _logLines.Add($"[{Mod.Manifest.Id}] {line}");

	/// <summary>A TOML file of the mod's folder; a file that is not there reads as an empty table,
	/// so every setting keeps its default.</summary>
	public IReadOnlyDictionary<string, object> ReadToml(string name)
	{
		string path = ModFiles.Resolve(Mod.Folder, name)
			?? throw new ArgumentException($"'{name}' is outside the mod's folder", nameof(name));
		return File.Exists(path) ? TomlReader.Parse(File.ReadAllText(path)) : new Dictionary<string, object>();
	}

	/// <summary>This mod's own memory in <paramref name="game"/>, saved with it.</summary>
	public ModStore Store(Game game) => new(game, Mod.Manifest.Id);

	/// <summary>This mod's random stream in <paramref name="game"/>, saved with it.</summary>
	public ModRandom Random(Game game) => new(game, Mod.Manifest.Id);

	/// <summary>Changes the game's tables once they are loaded, before any game is made from them.</summary>
	public void ChangeTables(Func<GameTables, GameTables> change) => _tableChanges.Add(change);

	public void OnNewGame(Action<Game> action) => _newGameActions.Add(action);

	public void OnLoadedGame(Action<Game, string?> action) => _loadedGameActions.Add(action);

	public void OnStep(Action<Game> action) => _stepActions.Add(action);

	/// <summary>Takes over a fight: true when the mod fights it, and the game's own battle is not started.</summary>
	public void OnBattle(Func<Game, Fleet, ISpaceObject, bool> handler) => _battleHandlers.Add(handler);

	/// <summary>Rates a colony's attack and defence; null leaves it to the next mod.</summary>
	public void OnColonyRating(Func<Game, Colony, ColonyRating?> rating) => _ratings.Add(rating);

	/// <summary>A fleet's odds against a target, 0 to 1; null leaves it to the next mod.</summary>
	public void OnAttackOdds(Func<Game, Fleet, ISpaceObject, double?> odds) => _attackOdds.Add(odds);

	public void OnTechLearned(Action<Game, Player, TechInfo> action) =>
		On(ModEventKind.TechLearned, (g, e) => action(g, e.Player, e.Tech));

	/// <summary>The ship, and the planet it was built at.</summary>
	public void OnShipBuilt(Action<Game, Design, Planet?> action) =>
		On(ModEventKind.ShipBuilt, (g, e) => action(g, e.Ship, e.Place as Planet));

	/// <summary>The ship, its owner, and who destroyed it (null when no one did).</summary>
	public void OnShipDestroyed(Action<Game, Design, Player?, Player?> action) =>
		On(ModEventKind.ShipDestroyed, (g, e) => action(g, e.Ship, e.Player, e.Other));

	public void OnColonyFounded(Action<Game, Player, Planet?> action) =>
		On(ModEventKind.ColonyFounded, (g, e) => action(g, e.Player, e.Place as Planet));

	/// <summary>The player it went to, the one it came from, and the planet.</summary>
	public void OnColonyChangedHands(Action<Game, Player, Player?, Planet?> action) =>
		On(ModEventKind.ColonyChangedHands, (g, e) => action(g, e.Player, e.Other, e.Place as Planet));

	public void OnColonyDestroyed(Action<Game, Player, Planet?> action) =>
		On(ModEventKind.ColonyDestroyed, (g, e) => action(g, e.Player, e.Place as Planet));

	/// <summary>The player whose treaty changed, toward whom, the treaty state (a <see cref="Treaty"/>
	/// slot) and its new value.</summary>
	public void OnTreatyChanged(Action<Game, Player, Player?, int, int> action) =>
		On(ModEventKind.TreatyChanged, (g, e) => action(g, e.Player, e.Other, e.State, e.Value));

	public void OnPlayerEliminated(Action<Game, Player> action) =>
		On(ModEventKind.PlayerEliminated, (g, e) => action(g, e.Player));

	void On(ModEventKind kind, Action<Game, ModEvent> handler) =>
		_eventHandlers.Add((g, e) => { if (e.Kind == kind) handler(g, e); });
}
