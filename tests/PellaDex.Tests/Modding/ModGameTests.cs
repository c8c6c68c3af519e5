using PellaDex.Modding;
using PellaDex.Sim;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;
using PellaDex.Sim.Saving;
using PellaDex.Sim.Setup;
using PellaDex.Tests.Sim;

namespace PellaDex.Tests.Modding;

/// <summary>Mods playing a game, loaded from a mods folder the way the host loads them.</summary>
[Collection("Mods")]
public class ModGameTests
{
	static (Game Game, GameTables Tables) NewGame(ModHost host, int players = 3)
	{
		var tables = TestTables.Loaded;
		var game = PellaDex.Sim.Setup.NewGame.Create(TestTables.Setup(5, tables, players), tables);
		host.NewGame(game);
		return (game, tables);
	}

	static List<Design> Ships(Game game, Player owner) =>
		[.. game.Universe.Stars.SelectMany(s => s.Fleets).Where(f => f.Owner == owner).SelectMany(f => f.Ships)];

	/// <summary>A Lua mod: its hooks hear the game, it reads its TOML and its modules from its
	/// folder, `every` and math.random work in its callbacks, and its store goes with the save.</summary>
	[Fact]
	public void LuaModHearsTheGameAndItsStoreIsSaved()
	{
		using var mods = new ModFolders();
		mods.Mod("counter",
			("mod.toml", "id = \"counter\"\nscript = \"main.lua\"\n"),
			("config.toml", "[losses]\nweight = 3\n"),
			("lib/util.lua", "return { add = function(store, key, n) store:set(key, (store:get(key) or 0) + n) end }"),
			("main.lua", """
				local util = require("lib.util")
				local config = mod.read_toml("config.toml")
				mod.on_new_game(function(game) game.store:set("players", #game.players) end)
				mod.on_ship_destroyed(function(game, ship, owner, by)
					util.add(game.store, "losses." .. owner.index, config.losses.weight)
					mod.log(ship.name, "lost by", owner.name)
				end)
				mod.every(10, function(game)
					util.add(game.store, "rolls", 1)
					game.store:set("roll", math.random(6))
				end)
				"""));
		var host = ModHost.Load(mods.Root, ["counter"]);
		Assert.Empty(host.Errors);
		var (game, tables) = NewGame(host);
		var store = new ModStore(game, "counter");
		Assert.Equal("3", store.Get("players"));

		Design lost = Ships(game, game.Players[1])[0];
		Assert.True(game.DamageShip(lost, 100_000, game.Players[0]));
		Assert.Equal("3", store.Get("losses.1"));
		Assert.Contains($"[counter] {lost.Name} lost by {game.Players[1].Name}", host.Messages);

		for (int i = 0; i < 30; i++) game.Step();
		Assert.InRange(store.GetInt("rolls"), 3, 4);
		Assert.InRange(store.GetInt("roll"), 1, 6);

		// The store, random stream included, comes back with the save, and the mod goes on from it.
		using var file = new MemoryStream();
		SaveFile.Write(file, game, tables, game.Mods);
		file.Position = 0;
		var loaded = Assert.IsType<Game>(SaveFile.Read(file, tables));
		var again = ModHost.Load(mods.Root, ["counter"]);
		again.Resume(loaded);
		Assert.Equal(game.ModState, loaded.ModState);
		for (int i = 0; i < 10; i++)
		{
			game.Step();
			loaded.Step();
		}
		Assert.Equal(store.Get("roll"), new ModStore(loaded, "counter").Get("roll"));
		Assert.Equal(store.GetInt("rolls"), new ModStore(loaded, "counter").GetInt("rolls"));
	}

	/// <summary>A script that never ends is stopped by the interpreter's step limit: the game goes
	/// on, and the trouble is logged and told to the human.</summary>
	[Fact]
	public void RunawayScriptIsStopped()
	{
		using var mods = new ModFolders();
		mods.Mod("loop", ("mod.toml", "id = \"loop\"\nscript = \"loop.lua\"\n"),
			("loop.lua", "mod.on_step(function(game) while true do end end)"));
		var host = ModHost.Load(mods.Root, ["loop"]);
		var (game, _) = NewGame(host);

		// One step: the limit is ten million of the interpreter's steps, a few seconds.
		game.Step();

		Assert.Equal(1, game.Tick);
		Assert.Contains("ran too long", Assert.Single(host.Messages));
		var told = game.TakeNotices(game.Players[0]).Where(n => n.Kind == NoticeKind.ModMessage).ToList();
		Assert.Contains("Mod \"loop\" hit an error", Assert.Single(told).Text);
	}

	/// <summary>Bounty: a ship destroyed by another player pays that player by its hull, counts the
	/// kill and tells them; a ship lost to its own owner or to no one pays nothing.</summary>
	[Fact]
	public void BountyPaysTheKiller()
	{
		using var mods = new ModFolders();
		mods.CopyBuilt("bounty");
		var host = ModHost.Load(mods.Root, ["bounty"]);
		Assert.Empty(host.Errors);
		var (game, _) = NewGame(host);
		Player killer = game.Players[0], victim = game.Players[1];
		List<Design> ships = Ships(game, victim);
		double money = killer.Money, theirs = victim.Money;

		game.DamageShip(ships[0], 100_000, victim);
		game.DamageShip(ships[1], 100_000);
		Assert.Equal((money, theirs), (killer.Money, victim.Money));

		game.DamageShip(ships[2], 100_000, killer);
		double prize = killer.Money - money, perHull = 50.0 * (ships[2].Type + 1);
		Assert.True(prize == perHull || prize == 2 * perHull, $"paid {prize}");
		Assert.Equal(1, new ModStore(game, "bounty").GetInt("kills.0"));
		var told = Assert.Single(game.TakeNotices(killer), n => n.Kind == NoticeKind.ModMessage);
		Assert.StartsWith($"Bounty: {prize} credits", told.Text);
		Assert.EndsWith("(1 kills)", told.Text);
	}

	/// <summary>SimpleCombat takes over the game's battles: fleets at war fight round by round and
	/// are reported as fighting, a fleet besieging a colony fires on its orbitals, and the mod rates
	/// colonies and attack odds.</summary>
	[Fact]
	public void SimpleCombatTakesOverBattlesAndRates()
	{
		using var mods = new ModFolders();
		mods.CopyBuilt("simple-combat");
		var host = ModHost.Load(mods.Root, ["simple-combat"]);
		Assert.Empty(host.Errors);
		var (game, _) = NewGame(host);
		Player defender = game.Players[0], a = game.Players[1], b = game.Players[2];
		Colony colony = game.Universe.Stars.SelectMany(s => s.Planets).First(p => p.Colony?.Owner == defender).Colony!;
		Planet home = colony.Planet;
		Star star = game.Universe.Stars[colony.Star];
		Fleet Armed(Player p)
		{
			Fleet fleet = game.CreateFleet(p, star, home);
			for (int i = 0; i < 3; i++)
				fleet.AddShip(game.NewShip(p.Designs[3]!), game.Tables.Tech);
			return fleet;
		}
		Fleet first = Armed(a), second = Armed(b);
		double Hull(params Fleet[] fleets) => fleets.SelectMany(f => f.Ships).Sum(s => s.Structure);
		double before = Hull(first, second);

		game.StartFleetBattle(first, second);
		Assert.True(Game.AtWar(a, b));
		Assert.Contains(game.Fights(star), f => f.Fleet == first && f.Target == second);
		for (int i = 0; i < 5; i++) game.Step();
		Assert.True(Hull(first, second) < before);

		// A siege: the fleet at war with the colony's owner fires on its defenders and orbitals.
		foreach (int kind in new[] { 17, 10 })
			game.GiveTech(defender, game.Tables.OfKind(kind).First());
		game.AddStructure(colony, game.Tables.OfKind(7).First());
		game.AddStructure(colony, game.Tables.OfKind(10).First());
		List<Structure> orbitals = [.. colony.Structures.Where(s => s.Tech.Kind is >= 7 and <= 10)];
		foreach (Structure built in orbitals)
			(built.HitPoints, built.UnderWork) = (built.MaxHitPoints, false);
		// Defence counts the orbitals' and minefields' hit points; attack, the orbitals' guns.
		ColonyRating rating = game.RateColony!(game, colony)!;
		Assert.Equal((int)Math.Round(orbitals.Sum(o => o.HitPoints)), rating.Defense);
		Assert.True(rating.Attack > 0);
		Assert.InRange(game.RateAttack!(game, first, home)!.Value, 0.01, 0.99);
		Assert.InRange(game.RateAttack!(game, first, second)!.Value, 0.01, 0.99);

		var events = StepEvents.None;
		game.StartPlanetBattle(first, home, ref events);
		Assert.True(Game.AtWar(a, defender));
		double Defence() => Hull([.. star.Fleets.Where(f => f.Owner == defender)]) + orbitals.Sum(o => o.HitPoints);
		double held = Defence();
		Assert.Contains(game.Fights(star), f => f.Fleet == first && f.Target == home);
		for (int i = 0; i < 25; i++) game.Step();
		Assert.True(Defence() < held / 2);
		Assert.True(game.RateColony!(game, colony)!.Defense < rating.Defense);
	}
}
