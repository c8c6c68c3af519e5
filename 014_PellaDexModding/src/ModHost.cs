using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using PellaDex.Data;
using PellaDex.Modding.Lua;
using PellaDex.Sim;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;
using PellaDex.Sim.Setup;

namespace PellaDex.Modding;

/// <summary>The mods a game is being played with — the ones found in the mods folder and
/// switched on in the mods screen — with their code loaded and their contributions
/// gathered.</summary>
public sealed partial class ModHost
{
	/// <summary>The mods of this game, data-only and scripted both — the ones that went
	/// into an assembly among them.</summary>
	public IReadOnlyList<ModInfo> Mods { get; }

	readonly List<string> _errors;
	readonly List<ModContext> _contexts = [];
	readonly List<AssemblyLoadContext> _loadContexts = [];

	ModHost(IReadOnlyList<ModInfo> mods, List<string> errors)
	{
		Mods = mods;
		_errors = errors;
	}

	/// <summary>What went wrong while loading — a broken manifest, an assembly that will
	/// not load, a mod that failed on startup.</summary>
	public IReadOnlyList<string> Errors => _errors;

	/// <summary>The mods of this game, one short string — what a game stores for them, to
	/// notice a game made with mods that are not here on the build it comes back on.</summary>
	public string Fingerprint => ModKey.Join(Mods.Select(m => m.Key));

	/// <summary>Finds the mods in <paramref name="modsFolder"/>, and loads the enabled
	/// ones — by id, the version found on this build — with whatever a mod carries.</summary>
	public static ModHost Load(string modsFolder, IReadOnlyList<string> enabled)
	{
		return Load([modsFolder], enabled);
	}

	/// <summary>As the other load, from several mods folders.</summary>
	public static ModHost Load(IReadOnlyList<string> modsFolders, IReadOnlyList<string> enabled)
	{
		var errors = new List<string>();
		var all = ModCatalog.Find(modsFolders, errors);
		var mods = new List<ModInfo>();
		foreach(string id in enabled)
		{
			var mod = all.FirstOrDefault(m =>
				m.Manifest.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
			if(mod is not null)
				mods.Add(mod);
			else
				errors.Add($@"Mod ""{id}"" is turned on but not in the mods folder.");
		}

		return Start(mods, errors);
	}

	/// <summary>Loads the mods of a game exactly as it ran — the versions named in
	/// <paramref name="set"/>. A mod the game names that is not on this machine comes
	/// back in <paramref name="missing"/> — the game still loads without it.</summary>
	public static ModHost Load(IReadOnlyList<string> modsFolders, IReadOnlyList<ModKey> set,
		out IReadOnlyList<ModKey> missing)
	{
		var errors = new List<string>();
		var all = ModCatalog.Find(modsFolders, errors, keepOlder: true);
		var mods = new List<ModInfo>();
		var gone = new List<ModKey>();
		foreach(var key in set)
		{
			var mod = all.FirstOrDefault(key.Matches);
			if(mod is not null)
				mods.Add(mod);
			else
				gone.Add(key);
		}

		missing = gone;
		return Start(mods, errors);
	}

	/// <summary>
	/// The list handed in becomes Mods itself, so a mod whose code fails to start is removed from
	/// Mods and from Fingerprint. The loop runs over a copy because it removes from that list.
	/// </summary>
	static ModHost Start(List<ModInfo> mods, List<string> errors)
	{
		var host = new ModHost(mods, errors);
		foreach(var mod in mods.ToList())
			if(!host.LoadCode(mod))
				mods.Remove(mod);

		return host;
	}

	/// <summary>Unloads the assemblies of the mods, so a new set can be loaded in their
	/// place. To be called only once nothing of theirs runs.</summary>
	public void Unload()
	{
		_contexts.Clear();
		foreach(var context in _loadContexts)
			context.Unload();

		_loadContexts.Clear();
	}

	/// <summary>The data folders, of the mods first — a mod file instead of a game file,
	/// the game's file otherwise.</summary>
	public DataFiles Data(string baseFolder)
	{
		return new DataFiles(baseFolder,
			Mods.Reverse().Select(m => m.DataFolder).OfType<string>());
	}

	/// <summary>The settings of a game after the mods have changed the rules of it.</summary>
	/// <remarks>Only code-mods can change rules — a data-only mod only adds things.</remarks>
	public GameTables ChangeTables(GameTables tables)
	{
		// Each change gets the tables the previous one returned, in the order of the mods. With no
		// changes the tables come back as they were.
		return _contexts.SelectMany(c => c.TableChanges)
			.Aggregate(tables, (t, change) => change(t));
	}

	/// <summary>Lets the mods of a new game prepare it, and records the mods it is
	/// played with.</summary>
	public void NewGame(Game game)
	{
		// The keys are recorded before the mods' new-game actions run, so those actions already
		// see this game's mod list.
		game.Mods.Clear();
		game.Mods.AddRange(Mods.Select(m => m.Manifest.Key));
		foreach(var act in _contexts.SelectMany(c => c.NewGameActions))
			act(game);

		// And let the mods hear the game.
		Attach(game);
	}

	/// <summary>What the mods have logged.</summary>
	public IReadOnlyList<string> Messages
	{
		get
		{
			var lines = new List<string>();
			lines.AddRange(_contexts.SelectMany(c => c.LogLines));
			return lines;
		}
	}

	/// <summary>Lets the mods of a saved game find it again — the mods the save names,
	/// which may be other versions than the ones that play it, and say where it is worth
	/// telling of ways this save's mods are not the ones it names.</summary>
	public void Resume(Game game)
	{
		var saved = game.Mods.Select(SplitKey).ToList();
		var notices = new List<string>();
		foreach(var context in _contexts)
		{
			var manifest = context.Mod.Manifest;
			// When no saved key has this id, played is the default tuple, so played.id is null and
			// the handlers are passed a null version.
			var played = saved.FirstOrDefault(s => s.id.Equals(manifest.Id,
				StringComparison.OrdinalIgnoreCase));
			if(played.id is null)
				notices.Add($"The mod {manifest.Name} was not in this game when it was saved; it joins it now.");
			else if(played.version != manifest.Version)
				notices.Add($"The mod {manifest.Name} was version {played.version} when this game was saved; it is now {manifest.Version}.");

			foreach(var handler in context.LoadedGameActions)
				handler(game, played.version);
		}

		// The saved mods that are not here now: the game goes on without them, but keeps
		// their names, so they find their saved state when they are turned on again.
		var missing = saved.Where(s => !Mods.Any(m =>
			m.Manifest.Id.Equals(s.id, StringComparison.OrdinalIgnoreCase))).ToList();
		foreach(var gone in missing)
			notices.Add($@"This game was played with the mod {gone.key
				}, which is not turned on. The game goes on without it, and keeps its saved state for when it is turned on again.");

		// The saved mods that are missing now are kept after the present ones, so their keys
		// outlive this session.
		game.Mods.Clear();
		game.Mods.AddRange(Mods.Select(m => m.Manifest.Key));
		game.Mods.AddRange(missing.Select(m => m.key));

		// And the human players are told.
		foreach(var player in game.Players.Where(p => !p.IsAi))
			foreach(var notice in notices)
				game.Tell(player, notice);

		Attach(game);
	}

	static (string? id, string? version, string key) SplitKey(string key)
	{
		int at = key.LastIndexOf('@');
		return at >= 0 ? (key[..at], key[(at + 1)..], key) : (key, null, key);
	}

	/// <summary>Re-registers where the mods' code hears the game — after a game is
	/// restored, whose handlers are its own.</summary>
	public void Attach(Game game)
	{
		foreach(var handler in _contexts.SelectMany(c => c.EventHandlers))
			game.Happened += handler;

		foreach(var action in _contexts.SelectMany(c => c.StepActions))
			game.Stepped += action;

		var battles = _contexts.SelectMany(c => c.BattleHandlers).ToList();
		// These are set only when some mod offers one, so otherwise the game's own delegate stays.
		// Any stops at the first handler that returns true, and the later ones are not asked.
		if(battles.Count > 0)
			game.TakeOverBattle = (g, attacker, target) =>
				battles.Any(h => h(g, attacker, target));

		var ratings = _contexts.SelectMany(c => c.Ratings).ToList();
		if(ratings.Count > 0)
			game.RateColony = (g, colony) =>
				ratings.Select(r => r(g, colony)).FirstOrDefault(r => r is not null);

		var odds = _contexts.SelectMany(c => c.AttackOdds).ToList();
		if(odds.Count > 0)
			game.RateAttack = (g, fleet, target) =>
				odds.Select(o => o(g, fleet, target)).FirstOrDefault(o => o is not null);
	}

	/// <summary>Loads the mods that carry code — their script, or their assembly — and
	/// gathers their contributions; <c>false</c> when the mod does not start, with the trouble
	/// reported — the mod is then skipped, the game playing without it.</summary>
	bool LoadCode(ModInfo mod)
	{
		// A script goes before an assembly: a manifest naming both only runs the script.
		if(mod.Manifest.Script is { } file)
		{
			var context = new ModContext(mod);
			if(!LuaModScript.Load(mod, file, context, _errors))
				return false;

			_contexts.Add(context);
			return true;
		}

		string? path = mod.AssemblyPath;
		if(path is null)
		{
			_contexts.Add(new ModContext(mod)); // data-only
			return true;
		}

		string id = mod.Manifest.Id;
		try
		{
			var context = new ModLoadContext(path);
			// This is listed before the load is tried, so Unload also unloads a context whose mod
			// failed.
			_loadContexts.Add(context);
			var assembly = context.Load(Path.GetFullPath(path));
			var types = assembly.GetExportedTypes()
				.Where(t => typeof(IMod).IsAssignableFrom(t) && t is { IsAbstract: false, IsInterface: false })
				.ToList();
			if(types.Count == 0)
			{
				_errors.Add($@"Mod ""{id}"": its assembly has no public class implementing IMod.");
				return false;
			}

			// All the mod's IMod classes share one context. If one of them throws, the context is
			// not kept, and none of the mod's contributions count.
			var modContext = new ModContext(mod);
			foreach(var t in types)
				((IMod)Activator.CreateInstance(t)!).Load(modContext);

			_contexts.Add(modContext);
			return true;
		}
		catch(Exception e) when(e is IOException or BadImageFormatException
			or ReflectionTypeLoadException or MissingMethodException or TypeLoadException)
		{
			_errors.Add($@"Mod ""{id}"": its assembly {path} could not be loaded: {e.Message}");
			return false;
		}
		catch(Exception e)
		{
			// A constructor that throws reaches here wrapped in TargetInvocationException, so its
			// inner message is the one reported.
			_errors.Add($@"Mod ""{id}"" failed while loading: {
				(e as TargetInvocationException)?.InnerException?.Message ?? e.Message}");
			return false;
		}
	}

	/// <summary>A mod's own context — its dependencies beside its assembly.</summary>
	sealed partial class ModLoadContext : AssemblyLoadContext
	{
		readonly AssemblyDependencyResolver _resolver;

		public Assembly Load(string path)
		{
			// From a copy of the file in memory, so the file itself is not held open.
			using var stream = new MemoryStream(File.ReadAllBytes(path));
			return LoadFromStream(stream);
		}

		protected override Assembly? Load(AssemblyName name)
		{
			// The game, the platform — already loaded.
			string? n = name.Name;
			// Returning null leaves these names to the default context, so a mod shares the game's
			// types. A second copy of IMod would make IsAssignableFrom fail for every mod class.
			if(n is not null && (n.StartsWith("PellaDex.", StringComparison.Ordinal)
					|| n.StartsWith("System", StringComparison.Ordinal)
					|| n.StartsWith("Microsoft.", StringComparison.Ordinal)
					|| n is "netstandard" or "mscorlib"))
				return null;

			string? path = _resolver.ResolveAssemblyToPath(name);
			return path is null ? null : Load(path);
		}
	}

	/// <summary>The mods with neither a script nor an assembly of their own.</summary>
	public static ModHost None { get; } = new([], []);
}
