using PellaDex.Data;
using PellaDex.Data.Content;
using PellaDex.Modding;
using PellaDex.Data.Tables;
using PellaDex.Data.Tables.Tech;
using PellaDex.Tests.Data;

namespace PellaDex.Tests.Modding;

[Collection("Mods")]
public class ModDataTests
{
	/// <summary>The mods' data folders lie over the game's, the last-loaded mod winning, and their
	/// content packs change stock techs and hulls and add new techs.</summary>
	[Fact]
	public void ModDataOverridesGameFilesAndItsContentChangesTechsAndHulls()
	{
		using var mods = new ModFolders();
		using var data = new ModFolders();
		data.Mod("tables", ("directions.toml", "base"), ("kept.toml", "base"));
		mods.Mod("alpha", ("mod.toml", "id = \"alpha\"\n"), ("data/tables/directions.toml", "alpha"),
			("data/content/alpha.toml", "[[tech]]\nid = 1\nname = \"Alpha Drive\"\n[[hull]]\ntype = 2\ncost = 111\n"));
		mods.Mod("beta", ("mod.toml", "id = \"beta\"\n"), ("data/tables/directions.toml", "beta"), ("data/tables/new.toml", "beta"),
			("data/content/beta.toml", "[[tech]]\nkey = \"beta-drive\"\nlike = 1\nname = \"Beta Drive\"\n[[hull]]\ntype = 2\nname = \"Beta Hull\"\n"));
		var host = ModHost.Load(mods.Root, ["alpha", "beta"]);

		DataFiles files = host.Data(data.Root);
		Assert.Equal("beta", File.ReadAllText(files.Path("tables", "directions.toml")));
		Assert.Equal("base", File.ReadAllText(files.Path("tables", "kept.toml")));
		Assert.Equal(["directions.toml", "kept.toml", "new.toml"], files.FilesUnder("tables").Keys.Order());

		var errors = new List<string>();
		// The stock: a star drive, and six hulls.
		TechRecord drive = TechRecord.Parse(ReaderTests.TechBaseBytes(6001, 1).I32(3).U8(2).ToArray());
		Hull[] hulls = [.. Enumerable.Range(0, 6).Select(t => new Hull(Hull.FirstId + t, 10 * t, t, 100 * t))];
		var pack = ContentPack.Load(files, [drive], hulls, errors);
		Assert.Empty(errors);
		Assert.Equal("Alpha Drive", pack.Techs.Single(t => t.Id == 1).Name);
		var added = pack.Techs.Single(t => t.Name == "Beta Drive");
		Assert.True(added.Id > 1);
		Assert.Equal(1, added.Look);
		var hull = Assert.Single(pack.Hulls);
		Assert.Equal((2, "Beta Hull", 111), (hull.Type, hull.Name, hull.Record.Cost));
	}
}
