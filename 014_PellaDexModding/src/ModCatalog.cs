namespace PellaDex.Modding;

/// <summary>The mods in the mods folders: each a folder of its own holding a
/// <see cref="ModManifest.FileName"/>.</summary>
public static class ModCatalog
{
	/// <summary>Every mod found, in folder order and then by folder name. A manifest that cannot be
	/// read goes to <paramref name="errors"/> and is left out, and so does every copy of an id but
	/// its newest version. With <paramref name="keepOlder"/> every version is kept — a game asks
	/// for the exact one it was played with — and only a second copy of the same content is left
	/// out.</summary>
	public static IReadOnlyList<ModInfo> Find(IReadOnlyList<string> folders, List<string> errors, bool keepOlder = false)
	{
		var found = new List<ModInfo>();
		// A mods folder that is not there holds no mods; it is not an error.
		foreach (string folder in folders.Where(Directory.Exists))
			foreach (string dir in Directory.GetDirectories(folder).Order(StringComparer.Ordinal))
			{
				string file = Path.Combine(dir, ModManifest.FileName);
				if (!File.Exists(file))
					continue;

				ModInfo mod;
				try
				{
					mod = new ModInfo(ModManifest.Parse(File.ReadAllText(file)), dir);
				}
				catch (Exception e)
				{
					errors.Add(string.Format(Strings.Unreadable, dir, e.Message));
					continue;
				}

				string id = mod.Manifest.Id;
				var taken = found.FirstOrDefault(m => m.Manifest.Id.Equals(id, StringComparison.OrdinalIgnoreCase)
					&& (!keepOlder || m.Key == mod.Key));
				if (taken is null)
					found.Add(mod);
				else if (!keepOlder && Newer(mod.Manifest.Version, taken.Manifest.Version))
				{
					// The newer one takes the older one's place.
					errors.Add(string.Format(Strings.Duplicate, taken.Folder, id));
					found[found.IndexOf(taken)] = mod;
				}
				else
					errors.Add(string.Format(Strings.Duplicate, dir, id));
			}

		return found;
	}

	/// <summary>Versions compare number by number ("1.10" after "1.9"); ones that are not
	/// numbers compare as text.</summary>
	static bool Newer(string version, string than) =>
		Version.TryParse(version.Contains('.') ? version : version + ".0", out var a)
		&& Version.TryParse(than.Contains('.') ? than : than + ".0", out var b)
			? a > b
			: string.CompareOrdinal(version, than) > 0;
}
