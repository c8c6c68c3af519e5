using PellaDex.Data;
using PellaDex.Host;
using PellaDex.Modding;
using PellaDex.StandIn;

namespace PellaDex.Tests.Modding;

[Collection("Mods")]
public class ModDataTests
{
	/// <summary>The mods' data folders lie over the game's imported data, the last-loaded mod
	/// winning, and their content packs change stock techs and hulls and add techs to the tables the
	/// game is played on.</summary>
	[Fact]
	public void ModDataOverridesGameFilesAndItsContentChangesTechsAndHulls()
	{
		using var mods = new ModFolders();
		using var data = new ModFolders();
		DataFolder.Write(data.Root);
		mods.Mod("alpha", ("mod.toml", "id = \"alpha\"\n"), ("data/tables/extra.toml", "alpha"),
			("data/content/alpha.toml", "[[tech]]\nid = 1\nresearch_cost = 777\n[[hull]]\ntype = 2\ncost = 111\n"));
		mods.Mod("beta", ("mod.toml", "id = \"beta\"\n"), ("data/tables/extra.toml", "beta"), ("data/tables/more.toml", "beta"),
			("data/content/beta.toml", "[[tech]]\nkey = \"beta-drive\"\nlike = 1\n[[hull]]\ntype = 2\nname = \"Beta Hull\"\n"));
		var host = ModHost.Load(mods.Root, ["alpha", "beta"]);

		DataFiles files = host.Data(data.Root);
		Assert.Equal("beta", File.ReadAllText(files.Path("tables", "extra.toml")));
		Assert.Equal(Path.Combine(data.Root, "tables", "directions.toml"), files.Path("tables", "directions.toml"));
		Assert.Contains("more.toml", files.FilesUnder("tables").Keys);

		var stock = new GameLauncher(data.Root).Tables;
		var launcher = new GameLauncher(files, host);
		var tables = launcher.Tables;
		Assert.Empty(launcher.ContentErrors);
		Assert.Equal(777, tables.Tech(1).ResearchCost);
		Assert.Equal(stock.Techs.Count + 1, tables.Techs.Count);
		Assert.Equal(stock.Tech(1).Kind, tables.Techs[^1].Kind);
		Assert.Equal(111, tables.Hulls[2].Cost);
		Assert.Equal("Beta Hull", tables.ClassNames[2]);
		Assert.NotEqual(111, stock.Hulls[2].Cost);
	}
}
