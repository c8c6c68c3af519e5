/*
 * Tests the installer path on a game folder that the shared StandInGame fixture writes once:
 * InstallerWriter packs the folder's items at a chosen compression, and then
 * InstallerCheck.Identify, GogInstaller.Open and Extract, and InstallerImport.Run are run on the
 * result. Each test asks the fixture for new folders, so installers and extracted files from
 * different tests never share a path. The tests cover telling installer kinds apart, a
 * byte-for-byte round trip at each compression, refusing a damaged file, and an import that is
 * refused and leaves its parent folder empty.
 */
using PellaDex.Data.Import;
using PellaDex.Data.Install;
using PellaDex.Data.Installer;
using PellaDex.StandIn;

namespace PellaDex.Tests.Import;

/// <summary>GOG's offline installer, as the stand-in installer (stubs/StandInData) lays it out.</summary>
public sealed class InstallerTests(StandInGame game) : IClassFixture<StandInGame>
{
	/// <summary>
	/// Each call writes into a folder of its own, so a test can build more than one installer
	/// without overwriting an earlier one.
	/// </summary>
	private string Installer(int compression, string name = "setup_stand_in.exe")
	{
		string path = Path.Combine(game.NewFolder("installer"), name);
		InstallerWriter.Write(path, InstallerWriter.ItemsOf(game.Folder), compression);
		return path;
	}

	[Fact]
	public void Identify_tells_the_offline_installer_the_galaxy_stub_and_anything_else_apart()
	{
		string folder = game.NewFolder("identify");
		string stub = Path.Combine(folder, "galaxy.exe");
		InstallerWriter.WriteGalaxyStub(stub);
		string text = Path.Combine(folder, "readme.txt");
		File.WriteAllText(text, "not an installer");

		Assert.Equal(InstallerKind.Offline, InstallerCheck.Identify(Installer(InstallerWriter.Stored)));
		Assert.Equal(InstallerKind.GalaxyStub, InstallerCheck.Identify(stub));
		// An executable without the loader's table, and a file that is no executable.
		Assert.Equal(InstallerKind.Unknown, InstallerCheck.Identify(Path.Combine(game.Folder, OriginalFolder.Executable)));
		Assert.Equal(InstallerKind.Unknown, InstallerCheck.Identify(text));
		// A path that does not exist is reported as Unknown rather than throwing.
		Assert.Equal(InstallerKind.Unknown, InstallerCheck.Identify(Path.Combine(folder, "gone.exe")));
		// Open refuses the stub on its own, so a caller that skips Identify still gets an error
		// that names the Galaxy installer.
		var error = Assert.Throws<InvalidDataException>(() => GogInstaller.Open(stub));
		Assert.Contains("Galaxy installer", error.Message);
	}

	[Theory]
	[InlineData(InstallerWriter.Stored)]
	[InlineData(InstallerWriter.Lzma)]
	[InlineData(InstallerWriter.Lzma2)]
	public void The_installer_gives_back_the_games_files_as_they_were(int compression)
	{
		var gog = GogInstaller.Open(Installer(compression));
		string output = game.NewFolder("extracted");
		var progress = new List<double>();

		gog.Extract(output, new Progress(progress));

		// The expected list uses paths relative to the game folder, with forward slashes, in
		// ordinal order, so gog.Files must come back in exactly that form and order.
		var files = Directory.GetFiles(game.Folder, "*", SearchOption.AllDirectories)
			.Select(f => Path.GetRelativePath(game.Folder, f).Replace('\\', '/')).Order(StringComparer.Ordinal).ToList();
		// The __support file, the one outside {app} and the one not flagged as the user's stay out.
		Assert.Equal(files, gog.Files);
		foreach (string file in files)
			Assert.Equal(File.ReadAllBytes(Path.Combine(game.Folder, file)), File.ReadAllBytes(Path.Combine(output, file)));
		// The last value reported must be exactly 1.0, so progress has to reach completion by the
		// time Extract returns.
		Assert.Equal(1.0, progress[^1]);
	}

	[Fact]
	public void A_file_that_does_not_match_its_checksum_is_refused()
	{
		string path = Installer(InstallerWriter.Stored);
		var bytes = File.ReadAllBytes(path);
		// Stored, a file's bytes stand in the installer as they are.
		var sound = File.ReadAllBytes(Path.Combine(game.Folder, "Sound", "MISC", "CHNGWIN.WAV"));
		// IndexOf finds the first place the WAV's bytes appear, and XOR with 0xFF always changes
		// the byte, so a byte in the middle of that file's data is damaged for certain.
		bytes[bytes.AsSpan().IndexOf(sound) + sound.Length / 2] ^= 0xFF;
		File.WriteAllBytes(path, bytes);

		// Open still succeeds on the damaged installer; the damage is only found when Extract
		// checks the file against its checksum.
		var error = Assert.Throws<InvalidDataException>(() => GogInstaller.Open(path).Extract(game.NewFolder("damaged")));

		Assert.Contains("does not match its checksum", error.Message);
	}

	[Fact]
	public void Importing_from_the_stand_in_installer_is_refused_by_the_install_check()
	{
		string parent = game.NewFolder("from-installer");
		string output = Path.Combine(parent, "data");
		var log = new StringWriter();

		// game.Ffmpeg can be null when ffmpeg is not installed, and the import still has to run
		// far enough to log "Unpacking" before it refuses.
		bool imported = InstallerImport.Run(Installer(InstallerWriter.Lzma2), output, game.Ffmpeg, log);

		Assert.False(imported);
		Assert.Contains("Unpacking", log.ToString());
		Assert.Contains("is not the GOG build", log.ToString());
		// Neither the output nor the unpacked files are left behind.
		Assert.Empty(Directory.GetFileSystemEntries(parent));
	}

	/// <summary>
	/// Reports are recorded at once, in order, so progress[^1] can be read as soon as Extract
	/// returns.
	/// </summary>
	private sealed class Progress(List<double> seen) : IProgress<double>
	{
		public void Report(double value) => seen.Add(value);
	}
}
