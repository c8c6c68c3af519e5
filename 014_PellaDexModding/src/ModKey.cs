using PellaDex.Modding;

namespace PellaDex.Modding;

/// <summary>What a game remembers a mod by: the id, the version, and the content hash.</summary>
public sealed record ModKey(string Id, string Version, string Hash)
{
	/// <summary>How many digits of the hash a key carries.</summary>
	public const int HashDigits = 12;

	public static ModKey Of(ModInfo mod)
	{
		// The hash is cut to at most HashDigits characters; a shorter hash is kept whole.
		return new(mod.Manifest.Id, mod.Manifest.Version,
			mod.Hash[..Math.Min(HashDigits, mod.Hash.Length)]);
	}

	public override string ToString() => $"{Id}@{Version}#{Hash}";

	/// <summary>Reads the mods of a game from its file.</summary>
	public static IReadOnlyList<ModKey> ParseSet(string set)
	{
		var keys = new List<ModKey>();
		// An entry Parse cannot read is dropped, not reported.
		keys.AddRange(set.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Select(Parse).OfType<ModKey>());
		return keys;
	}

	/// <summary>The mods of a game, as written to its file.</summary>
	public static string Join(IEnumerable<ModKey> keys) => string.Join(',', keys);

	public static ModKey? Parse(string text)
	{
		int at = text.IndexOf('@', StringComparison.Ordinal), hash = text.LastIndexOf('#');
		return at > 0 && hash >= at ? new(text[..at], text[(at + 1)..hash], text[(hash + 1)..]) : null;
	}

	/// <summary>Whether a found mod is the one a game was played with — the hash of a
	/// found mod its full form, that of a game's key the short one.</summary>
	public bool Matches(ModInfo mod) =>
		mod.Manifest.Id == Id && mod.Manifest.Version == Version
		&& mod.Hash.StartsWith(Hash, StringComparison.Ordinal);
}
