namespace PellaDex.Tests.Modding;

/// <summary>A mods folder of a test's own, removed when the test ends; and the one the build fills.</summary>
public sealed class ModFolders : IDisposable
{
	public ModFolders()
	{
		Root = Path.Combine(Path.GetTempPath(), "pelladex-mods-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(Root);
	}

	/// <summary>The mods folder.</summary>
	public string Root { get; }

	/// <summary>The mods folder the build puts Bounty and SimpleCombat in: beside the game's executable.</summary>
	public static string Built
	{
		get
		{
			// tests/PellaDex.Tests/bin/<configuration>/<framework>/
			var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
			return Path.GetFullPath(Path.Combine(output.FullName, "../../../../..", "015_PellaDexHost", "bin",
				output.Parent!.Name, output.Name, "mods"));
		}
	}

	/// <summary>A mod folder named <paramref name="folder"/> with the given files.</summary>
	public string Mod(string folder, params (string Name, string Text)[] files)
	{
		string dir = Path.Combine(Root, folder);
		foreach (var (name, text) in files)
		{
			string path = Path.Combine(dir, name);
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			File.WriteAllText(path, text);
		}
		return dir;
	}

	/// <summary>A copy of a built mod (its folder in <see cref="Built"/>) in this mods folder.</summary>
	public string CopyBuilt(string id)
	{
		string dir = Path.Combine(Root, id);
		Directory.CreateDirectory(dir);
		foreach (string file in Directory.GetFiles(Path.Combine(Built, id)))
			File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
		return dir;
	}

	public void Dispose()
	{
		try { Directory.Delete(Root, recursive: true); }
		catch (IOException) { }
		catch (UnauthorizedAccessException) { }
	}
}
