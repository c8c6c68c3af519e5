using PellaDex.Host;
using PellaDex.Tests.Modding;

namespace PellaDex.Tests.Host;

/// <summary>A player's folder for the host's tests: the stand-in data (stubs/StandInData) in data/, the built
/// mods in mods/; written once for a test class and removed after it.</summary>
public sealed class HostFolder : IDisposable
{
	public HostFolder()
	{
		Home = Path.Combine(Path.GetTempPath(), "pelladex-host-" + Guid.NewGuid().ToString("N"));
		Root = Path.Combine(Home, "PellaDex", "PellaDex");
		PellaDex.StandIn.DataFolder.Write(Data);
		foreach (string id in new[] { "bounty", "simple-combat" })
		{
			string dir = Directory.CreateDirectory(Path.Combine(Root, Program.ModsFolderName, id)).FullName;
			foreach (string file in Directory.GetFiles(Path.Combine(ModFolders.Built, id)))
				File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
		}
	}

	/// <summary>XDG_DATA_HOME for the game's executable, whose preference path is <see cref="Root"/>.</summary>
	public string Home { get; }

	/// <summary>The player's folder.</summary>
	public string Root { get; }

	public string Data => Path.Combine(Root, Program.DataFolderName);

	/// <summary>Main's dispatch on these arguments, with what it printed.</summary>
	public (int Code, string Output) Run(params string[] args)
	{
		var errors = new StringWriter();
		var options = HostOptions.Parse(args, errors);
		Assert.True(options is not null, errors.ToString());
		var log = new StringWriter();
		int code = Program.Run(options, Root, log);
		return (code, log.ToString());
	}

	/// <summary>A path for a test's own file, under the folder.</summary>
	public string NewPath(string name) => Path.Combine(Root, Guid.NewGuid().ToString("N")[..8] + "-" + name);

	public void Dispose() => Directory.Delete(Home, true);
}
