using System.Runtime.Loader;

namespace PellaDex.Modding;

public sealed partial class ModHost
{
	sealed partial class ModLoadContext : AssemblyLoadContext
	{
		/// <summary>A collectible context for the assembly at <paramref name="path"/>, so
		/// <see cref="ModHost.Unload"/> lets it go.</summary>
		public ModLoadContext(string path) : base(Path.GetFileNameWithoutExtension(path), isCollectible: true)
		{
			_resolver = new AssemblyDependencyResolver(Path.GetFullPath(path));
		}
	}
}
