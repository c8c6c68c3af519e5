namespace PellaDex.Modding;

/// <summary>The files of a mod's own folder — the only ones its code is given by name.</summary>
public static class ModFiles
{
	/// <summary>The full path of <paramref name="name"/> inside <paramref name="folder"/>, or null
	/// for a name that reaches outside it ("../x", an absolute path).</summary>
	public static string? Resolve(string folder, string name)
	{
		// The trailing separator keeps a sibling such as "mods/bounty2" from passing for "mods/bounty".
		string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
		string path = Path.GetFullPath(Path.Combine(root, name));
		return path.StartsWith(root, StringComparison.Ordinal) && path.Length > root.Length ? path : null;
	}
}
