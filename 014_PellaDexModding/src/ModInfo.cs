using System.IO;

namespace PellaDex.Modding;

/// <summary>A mod found in the mods folder, with the folder it is in.</summary>
public sealed record ModInfo(ModManifest Manifest, string Folder)
{
	string? _hash;

	/// <summary>The mod's data folder, if it has one.</summary>
	public string? DataFolder => Directory.Exists(Path.Combine(Folder, ModManifest.DataFolder)) ? Path.Combine(Folder, ModManifest.DataFolder) : null;

	/// <summary>The mod's assembly, from the manifest.</summary>
	public string? AssemblyPath =>
		Manifest.Assembly is { } file ? Path.Combine(Folder, file) : null;

	/// <summary>The hash of the mod's content, worked out once.</summary>
	public string Hash => _hash ??= ModPackage.HashOf(Folder);

	/// <summary>The key a game remembers this mod by — id, version, and content hash.</summary>
	public ModKey Key => ModKey.Of(this);

	/// <summary>
	/// Equality leaves out the cached hash; otherwise two equal mods would differ once only one had
	/// worked its hash out.
	/// </summary>
	public bool Equals(ModInfo? other) =>
		other is not null && Manifest == other.Manifest && Folder == other.Folder;

	public override int GetHashCode() => HashCode.Combine(Manifest, Folder);
}
