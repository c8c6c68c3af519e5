using PellaDex.StandIn;

namespace PellaDex.Tests.Import;

/// <summary>A stand-in game folder in the original formats (stubs/StandInData), written once for a test
/// class and removed after it, with a fresh output folder for each test that asks.</summary>
public sealed class StandInGame : IDisposable
{
	public StandInGame()
	{
		Root = Path.Combine(Path.GetTempPath(), "pelladex-import-" + Guid.NewGuid().ToString("N"));
		Ffmpeg = PellaDex.StandIn.Program.FindFfmpeg();
		Folder = Path.Combine(Root, PellaDex.Data.Install.GameInstall.FolderName);
		OriginalFolder.Write(Folder, Ffmpeg);
	}

	public string Root { get; }

	/// <summary>The game folder.</summary>
	public string Folder { get; }

	/// <summary>Debian's ffmpeg, found on the PATH; null when it is not installed.</summary>
	public string? Ffmpeg { get; }

	/// <summary>A new empty folder beside the game's.</summary>
	public string NewFolder(string name)
	{
		string path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8]);
		Directory.CreateDirectory(path);
		return path;
	}

	public void Dispose() => Directory.Delete(Root, true);
}
