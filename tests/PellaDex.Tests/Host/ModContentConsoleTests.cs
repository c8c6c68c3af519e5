using System.Text.RegularExpressions;
using PellaDex.Host;

namespace PellaDex.Tests.Host;

/// <summary>The mods' content packs in the console modes and at the start, on the stand-in data.</summary>
public class ModContentConsoleTests(HostFolder host) : IClassFixture<HostFolder>
{
	string Mod(string id, string content)
	{
		string dir = Directory.CreateDirectory(Path.Combine(host.Root, Program.ModsFolderName, id, "data", "content")).FullName;
		File.WriteAllText(Path.Combine(host.Root, Program.ModsFolderName, id, "mod.toml"), $"id = \"{id}\"\n");
		File.WriteAllText(Path.Combine(dir, "x.toml"), content);
		return Path.Combine(dir, "x.toml");
	}

	/// <summary>A content pack's tech changes a headless game, and its broken entry is said by --headless and --soak.</summary>
	[Fact]
	public void AModsContentPackPlaysInTheConsoleModes()
	{
		string file = Mod("packed", "[[tech]]\nkey = \"warp\"\nlike = 1\n[[tech]]\nid = 999\n");
		string broken = $"{file}, tech 2: there is no tech 999";
		string[] headless = ["--headless", "5", "--seed", "7", "--replay-out", host.NewPath("r.toml"), "--mods", "packed"];
		var (code, output) = host.Run(headless);
		Assert.Equal(0, code);
		Assert.StartsWith(broken + "\n", output);
		Assert.StartsWith(broken + "\n", host.Run("--soak", "1", "--mods", "packed").Output);

		File.Delete(file);
		string without = host.Run(headless).Output;
		Assert.NotEqual(Regex.Match(without, "hash ([0-9a-f]+)").Value, Regex.Match(output, "hash ([0-9a-f]+)").Value);
	}

	/// <summary>A content tech with no text of its own and no existing tech to look like is said and left out; the
	/// window's and --dedicated's start goes on with the good ones.</summary>
	[Fact]
	public void AContentTechWithoutTextIsLeftOut()
	{
		string file = Mod("textless", "[[tech]]\nkey = \"good\"\nlike = 1\n[[tech]]\nkey = \"bare\"\nclass = \"weapon\"\n"
			+ "[[tech]]\nkey = \"named\"\nclass = \"ecm\"\nname = \"Named\"\ndescription = \"Fine.\"\n");
		int stock = new GameLauncher(host.Data).Tables.Techs.Count;

		var runtime = ModRuntime.Own(host.Data, [Path.Combine(host.Root, Program.ModsFolderName)], ["textless"]);

		Assert.Contains(runtime.Problems, p => p.StartsWith($"{file}, tech 2: ", StringComparison.Ordinal));
		Assert.Equal(stock + 2, runtime.Launcher.Tables.Techs.Count);
		Assert.Equal("Named", runtime.Assets.Strings.Get(new(100000 + stock + 2, 0)));
	}
}
