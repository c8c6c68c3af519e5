using PellaDex.Host;
using PellaDex.Tests.Host;
using PellaDex.Ui;

namespace PellaDex.Tests.Window;

/// <summary>The host's services the game window joins to the screens (settings, saves, designed
/// species, keys, quitting), on the stand-in data without a window.</summary>
public class WindowServicesTests(HostFolder host) : IClassFixture<HostFolder>
{
	/// <summary>A UiApp as the window builds it, over a fresh player folder beside the data.</summary>
	(UiApp App, ModRuntime Runtime, string Folder) Start(string? folder = null)
	{
		folder ??= Directory.CreateDirectory(host.NewPath("player")).FullName;
		var runtime = ModRuntime.Own(host.Data, [], []);
		var app = new UiApp(runtime.Assets);
		ConfigFile.Load(Path.Combine(folder, ConfigFile.FileName), host.Data, app, TextWriter.Null);
		app.Tables = () => runtime.Launcher.Tables;
		app.SaveGames = new SaveFolder(Path.Combine(folder, SaveFolder.FolderName), runtime.Launcher, TextWriter.Null);
		app.CustomSpeciesStore = new SpeciesFile(Path.Combine(folder, SpeciesFile.FileName), "New race", "Good Guys", TextWriter.Null);
		return (app, runtime, folder);
	}

	[Fact]
	public void SettingsAndEnabledModsAreThereAfterARestart()
	{
		var (app, _, folder) = Start();
		string config = Path.Combine(folder, ConfigFile.FileName);
		app.Preferences.Set(Preferences.GameSpeed, 5);
		app.Preferences.Set(Preferences.PlayMovies, 0);
		app.Preferences.Set(Preferences.WindowWidth, 800);
		app.EnabledMods.Add("bounty");
		ConfigFile.Save(config, app);

		var (again, _, _) = Start(folder);
		Assert.Equal(5, again.Preferences.Get(Preferences.GameSpeed));
		Assert.False(again.Preferences.Flag(Preferences.PlayMovies));
		Assert.Equal(["bounty"], ConfigFile.EnabledMods(config));
		Assert.Equal(800, ConfigFile.EarlyPreferences(config)[Preferences.WindowWidth]);
	}

	[Fact]
	public void ASavedGameLoadsBackWithTheSameState()
	{
		var (app, runtime, folder) = Start();
		var species = app.StockSpecies[0];
		app.GameStarted(runtime.Launcher.Start(new NewGameChoices(77, 20, 2, 3, "Ada", 1, 2, species)), 0);
		for (long now = 0; now <= 3000; now += 50)
			app.Tick(now).ToList();
		Assert.True(app.Session.Game.Tick > 0);
		ulong hash = app.Session.Game.Hash();
		Assert.True(app.SaveGame("Alpha"));

		var (again, _, _) = Start(folder);
		Assert.Equal(["Alpha"], again.SaveGames.Names());
		Assert.True(again.LoadGame("Alpha", 0));
		Assert.Equal(hash, again.Session.Game.Hash());
		Assert.Equal("Ada", again.Session.Game.Players[0].Name);
	}

	[Fact]
	public void ADesignedSpeciesIsThereAfterARestart()
	{
		var (app, _, folder) = Start();
		var designed = app.StockSpecies[1] with { Name = "Glimmerfolk" };
		app.CustomSpecies.Add(designed);
		app.SaveCustomSpecies();

		var (again, _, _) = Start(folder);
		var kept = Assert.Single(again.CustomSpecies);
		Assert.Equal("Glimmerfolk", kept.Name);
		Assert.Equal(designed.Points(), kept.Points());
	}

	/// <summary>--key and SDL's keys give the screens' commands; Escape is a command and a key at once.</summary>
	[Fact]
	public void KeysGiveTheScreensCommands()
	{
		var options = HostOptions.Parse(["--key", "Escape", "--key", "Ctrl+F1", "--key", "F3", "--click", "10,20"], TextWriter.Null)!;
		Assert.Equal([UiCommand.GameOptions, UiCommand.QuickSave, UiCommand.Research, null], options.Script.Select(s => s.Command));
		Assert.Equal((10, 20), (options.Script[3].X, options.Script[3].Y));
		Assert.Null(HostOptions.Parse(["--key", "Ctrl+Escape"], TextWriter.Null));
		Assert.Equal(UiKey.Escape, KeyMap.ToUiKey(27));
		Assert.Equal(UiCommand.Quit, KeyMap.ToCommand('x', 0x0100));
		Assert.Null(KeyMap.ToCommand('x', 0x0040));
	}

	/// <summary>Quit asks for the credits first; a movie that can't play (no file, or no ffmpeg
	/// libraries at the majors the decoder needs) is passed over, and the quit follows.</summary>
	[Fact]
	public void QuitAsksForTheCreditsAndAMovieThatCannotPlayIsPassedOver()
	{
		var (app, runtime, folder) = Start();
		app.QuitGame();
		Assert.Equal([HostRequestKind.PlayMovie, HostRequestKind.Quit], app.Tick(0).Select(r => r.Kind));

		Assert.True(MoviePlayer.Play(null!, Path.Combine(folder, "none.mp4"), runtime.Mixer, null));
		string movie = Path.Combine(folder, "credits.mp4");
		File.WriteAllBytes(movie, new byte[64]);
		Assert.True(MoviePlayer.Play(null!, movie, runtime.Mixer, null));
	}
}
