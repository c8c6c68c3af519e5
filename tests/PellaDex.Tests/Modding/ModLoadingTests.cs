using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using PellaDex.Modding;

namespace PellaDex.Tests.Modding;

[Collection("Mods")]
public class ModLoadingTests
{
	/// <summary>The mods the game turns on by id (`--mods bounty,...`, the game's enabled mods): a
	/// missing, unreadable or doubled mod is reported and the rest load.</summary>
	[Fact]
	public void ModsAreFoundAndLoadedByIdWithTroubleReported()
	{
		using var mods = new ModFolders();
		mods.CopyBuilt("bounty");
		mods.Mod("hello", ("mod.toml", "id = \"hello\"\nscript = \"main.lua\"\n"), ("main.lua", "mod.log('hi from', mod.id)"));
		mods.Mod("hello-copy", ("mod.toml", "id = \"Hello\"\n"));
		mods.Mod("broken", ("mod.toml", "name = \"no id here\"\n"));
		mods.Mod("not-a-mod", ("readme.txt", "no manifest"));

		var host = ModHost.Load(mods.Root, ["bounty", "hello", "gone"]);

		Assert.Equal(["bounty", "hello"], host.Mods.Select(m => m.Manifest.Id));
		Assert.Equal(3, host.Errors.Count);
		Assert.Contains(host.Errors, e => e.Contains("broken") && e.Contains("has no id"));
		Assert.Contains(host.Errors, e => e.Contains("hello-copy") && e.Contains("already taken"));
		Assert.Contains(host.Errors, e => e.Contains("\"gone\" is turned on but not in the mods folder"));
		Assert.Equal(["[hello] hi from hello"], host.Messages);
		host.Unload();
	}

	/// <summary>A game's mods by exact key (id@version#hash), as a network game or a save asks:
	/// every version found is a candidate, the newest alone by id.</summary>
	[Fact]
	public void ModsLoadByExactKeyAndByIdTheNewest()
	{
		using var mods = new ModFolders();
		mods.Mod("rules-1", ("mod.toml", "id = \"rules\"\nversion = \"1.9\"\n"), ("data/a.txt", "old"));
		mods.Mod("rules-2", ("mod.toml", "id = \"rules\"\nversion = \"1.10\"\n"), ("data/a.txt", "new"));
		var byId = ModHost.Load(mods.Root, ["rules"]);
		Assert.Equal("1.10", Assert.Single(byId.Mods).Manifest.Version);
		Assert.Contains(byId.Errors, e => e.Contains("rules-1"));

		ModKey key = ModKey.Parse(byId.Fingerprint)!;
		ModKey older = ModKey.Of(new ModInfo(ModManifest.Parse("id = \"rules\"\nversion = \"1.9\""), Path.Combine(mods.Root, "rules-1")));
		var wrong = key with { Hash = "000000000000" };
		var exact = ModHost.Load([mods.Root], [older, wrong], out var missing);

		Assert.Equal(Path.Combine(mods.Root, "rules-1"), Assert.Single(exact.Mods).Folder);
		Assert.Equal([wrong], missing);
		Assert.Empty(exact.Errors);
		Assert.Equal(older.ToString(), exact.Fingerprint);
	}

	/// <summary>A C# mod's assembly loads into a collectible context of its own, shares the game's
	/// types, and is let go on Unload.</summary>
	[Fact]
	public void CSharpModLoadsInItsOwnContextAndUnloads()
	{
		using var mods = new ModFolders();
		mods.CopyBuilt("bounty");
		var context = LoadAndUnload(mods.Root);
		for (int i = 0; context.IsAlive && i < 20; i++)
		{
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}
		Assert.False(context.IsAlive);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	static WeakReference LoadAndUnload(string folder)
	{
		var earlier = Bounties();
		var host = ModHost.Load(folder, ["bounty"]);
		Assert.Empty(host.Errors);
		var bounty = Bounties().Except(earlier).Single();
		var context = AssemblyLoadContext.GetLoadContext(bounty)!;
		Assert.True(context.IsCollectible);
		Assert.NotSame(AssemblyLoadContext.Default, context);
		// The mod's IMod is the game's own, not a second copy.
		Assert.Contains(typeof(IMod), bounty.GetExportedTypes().SelectMany(t => t.GetInterfaces()));
		host.Unload();
		return new WeakReference(context);
	}

	static List<System.Reflection.Assembly> Bounties() =>
		[.. AssemblyLoadContext.All.SelectMany(c => c.Assemblies).Where(a => a.GetName().Name == "Bounty")];

	/// <summary>A mod travels as a package (a save's or a network game's copy) and unpacks to the same
	/// content hash, so the exact key finds it.</summary>
	[Fact]
	public void PackageUnpacksToTheSameHash()
	{
		using var mods = new ModFolders();
		using var received = new ModFolders();
		mods.CopyBuilt("bounty");
		mods.Mod("bounty", ("data/tables/extra.toml", "x = 1\n"));
		var host = ModHost.Load(mods.Root, ["bounty"]);
		ModInfo bounty = host.Mods.Single();

		byte[] package = ModPackage.Pack(bounty.Folder);
		Assert.Equal(package, ModPackage.Pack(bounty.Folder));
		string folder = Path.Combine(received.Root, bounty.Key.Hash);
		string otherHash = (bounty.Hash[0] == '0' ? "1" : "0") + bounty.Hash[1..];
		Assert.False(ModPackage.Unpack(package, folder + "-bad", otherHash));
		Assert.False(Directory.Exists(folder + "-bad"));
		Assert.True(ModPackage.Unpack(package, folder, bounty.Hash));

		var again = ModHost.Load([received.Root], [bounty.Key], out var missing);
		Assert.Empty(missing);
		Assert.Equal(bounty.Hash, again.Mods.Single().Hash);
		host.Unload();
		again.Unload();
	}

	/// <summary>A mod whose code cannot start is reported and left out of the game, its fingerprint
	/// included: a script not in its folder, a script that fails, one reaching outside its folder or
	/// reading a broken TOML file, an assembly that is not one.</summary>
	[Fact]
	public void ModsThatCannotStartAreLeftOut()
	{
		using var mods = new ModFolders();
		File.WriteAllText(Path.Combine(mods.Root, "secret.toml"), "x = 1\n");
		mods.Mod("none", ("mod.toml", "id = \"none\"\nscript = \"gone.lua\"\n"));
		mods.Mod("fails", ("mod.toml", "id = \"fails\"\nscript = \"main.lua\"\n"), ("main.lua", "error('no luck')"));
		mods.Mod("escapes", ("mod.toml", "id = \"escapes\"\nscript = \"main.lua\"\n"), ("main.lua", "mod.read_toml('../secret.toml')"));
		mods.Mod("bad-toml", ("mod.toml", "id = \"bad-toml\"\nscript = \"main.lua\"\n"), ("main.lua", "mod.read_toml('bad.toml')"), ("bad.toml", "x = [1,"));
		mods.Mod("junk", ("mod.toml", "id = \"junk\"\nassembly = \"Junk.dll\"\n"), ("Junk.dll", "not an assembly"));
		mods.Mod("fine", ("mod.toml", "id = \"fine\"\nscript = \"main.lua\"\n"), ("main.lua", "mod.log(mod.read_text('gone.txt') == nil)"));

		var host = ModHost.Load(mods.Root, ["none", "fails", "escapes", "bad-toml", "junk", "fine"]);

		Assert.Equal(["fine"], host.Mods.Select(m => m.Manifest.Id));
		Assert.StartsWith("fine@", host.Fingerprint);
		Assert.Equal(["[fine] true"], host.Messages);
		Assert.Equal(5, host.Errors.Count);
		Assert.Contains("its script gone.lua is not in its folder", host.Errors[0]);
		Assert.Contains("no luck", host.Errors[1]);
		Assert.Contains("outside the mod's folder", host.Errors[2]);
		Assert.StartsWith("Mod \"bad-toml\": its script failed", host.Errors[3]);
		Assert.Contains("Junk.dll could not be loaded", host.Errors[4]);
		host.Unload();
	}
}
