using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;
using PellaDex.Host;
using PellaDex.Host.Headless;
using PellaDex.Net.Client;
using PellaDex.Net.Lobby;
using PellaDex.Tests.Net;

namespace PellaDex.Tests.Host;

/// <summary>The game's console modes, through Main's dispatch on the stand-in data.</summary>
public class ConsoleModeTests(HostFolder host) : IClassFixture<HostFolder>
{
	static string LastHash(string output) => Regex.Match(output, "last state hash ([0-9a-f]{16})").Groups[1].Value;

	[Fact]
	public void AHeadlessReplayVerifiesAndAChangedHashIsFoundAtItsTick()
	{
		string replay = host.NewPath("r.toml");
		var (code, output) = host.Run("--headless", "40", "--seed", "7", "--replay-out", replay);
		Assert.Equal(0, code);
		string hash = LastHash(output);
		Assert.Equal(hash, Replay.Load(replay).Hashes[^1].ToString("x16"));

		Assert.Equal((0, "Replay matches for all 40 ticks\n"), host.Run("--verify-replay", replay));

		var lines = File.ReadAllLines(replay);
		int at = Array.IndexOf(lines, "hashes = [") + 25;
		lines[at] = "  \"0123456789abcdef\",";
		File.WriteAllLines(replay, lines);
		(code, output) = host.Run("--verify-replay", replay);
		Assert.Equal(1, code);
		Assert.StartsWith("Replay differs at tick 25: expected 0123456789abcdef", output);

		Assert.NotEqual(hash, LastHash(host.Run("--headless", "40", "--seed", "8", "--replay-out", host.NewPath("r8.toml")).Output));
	}

	/// <summary>--mods: the named mods change the game a replay records, and it verifies only with them.</summary>
	[Fact]
	public void TheNamedModsPlayInAHeadlessGame()
	{
		string plain = host.NewPath("plain.toml"), modded = host.NewPath("modded.toml");
		string without = LastHash(host.Run("--headless", "5", "--seed", "7", "--replay-out", plain).Output);
		var (code, output) = host.Run("--headless", "5", "--seed", "7", "--replay-out", modded, "--mods", "bounty,simple-combat");
		Assert.Equal(0, code);
		Assert.NotEqual(without, LastHash(output));
		Assert.Equal(0, host.Run("--verify-replay", modded, "--mods", "bounty,simple-combat").Code);
		Assert.Equal(1, host.Run("--verify-replay", modded).Code);
	}

	/// <summary>The soak's reports, its closing line, and what the mods logged.</summary>
	[Fact]
	public void ASoakReportsAndClosesWithTheModsMessages()
	{
		// A Lua mod in the player's own mods folder, logging as it loads.
		string own = Directory.CreateDirectory(Path.Combine(host.Root, Program.ModsFolderName, "soak-hello")).FullName;
		File.WriteAllText(Path.Combine(own, "mod.toml"), "id = \"soak-hello\"\nscript = \"main.lua\"\n");
		File.WriteAllText(Path.Combine(own, "main.lua"), "mod.log('hi from', mod.id)");

		var (code, output) = host.Run("--soak", "30", "--players", "3", "--mods", "soak-hello");
		Assert.Equal(0, code);
		var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
		Assert.StartsWith("tick 30: ", lines[0]);
		Assert.Equal(3, lines.Count(l => l.StartsWith("  player ", StringComparison.Ordinal)));
		Assert.Equal(["Not over after 30 ticks", "[soak-hello] hi from soak-hello"], lines[^2..]);
	}

	/// <summary>The dedicated server, the built executable: it joins the lobby and opens a room; a Net client joins
	/// and readies, the game starts and reaches the client through the relay; Ctrl+C ends it and the replay is
	/// written.</summary>
	[Fact]
	public void ADedicatedServerHostsALobbyGameAndWritesItsReplay()
	{
		var (lobby, port) = LobbyProcess.Started();
		using var _ = lobby;
		string replay = host.NewPath("dedicated.toml");
		using var server = Executable(host, "--dedicated", $"127.0.0.1:{port}", "--room", "Soak Room", "--min-players", "1",
			"--opponents", "1", "--stars", "12", "--replay-out", replay);
		server.Expect("Room \"Soak Room\" is open");

		using var guest = new LobbyClient("127.0.0.1", port, "Guest");
		LobbyProcess.Until(() => guest.Member > 0, guest);
		guest.RefreshRooms();
		LobbyProcess.Until(() => guest.Rooms.Any(r => r.Name == "Soak Room"), guest);
		guest.JoinRoom(guest.Rooms.First(r => r.Name == "Soak Room").Id, "");
		guest.SetReady(true);
		LobbyProcess.Until(() => guest.Starting is not null, guest);
		Assert.Contains("The game has started: 1 players, 12 stars.", server.Expect("The game has started"));

		using var client = new GameClient(guest.OpenRelay(guest.Starting!.Tickets[0], false), new GameLauncher(host.Data).Tables, "Guest");
		LobbyProcess.Until(() => { client.Pump(); return client.Game is { Tick: > 3 }; }, guest);
		Assert.Equal("Guest", client.Game!.Players[client.Player].Name);

		server.Interrupt();
		Assert.True(server.Process.WaitForExit(LobbyProcess.Wait));
		Assert.Equal(0, server.Process.ExitCode);
		Assert.StartsWith($"Replay written to {replay}", server.Expect("Replay written"));
		Assert.Equal("Guest", Assert.Single(Replay.Load(replay).Humans).Name);
	}

	/// <summary>A lobby address that cannot be read is 2; a lobby that refuses the server (its name is taken) is 1.</summary>
	[Fact]
	public void ADedicatedServerRefusedOrMisaddressedStops()
	{
		Assert.Equal(2, host.Run("--dedicated", "127.0.0.1:99999").Code);

		var (lobby, port) = LobbyProcess.Started();
		using var _ = lobby;
		using var twin = new LobbyClient("127.0.0.1", port, "Taken Name");
		LobbyProcess.Until(() => twin.Member > 0, twin);
		var (code, output) = host.Run("--dedicated", $"127.0.0.1:{port}", "--name", "Taken Name");
		Assert.Equal(1, code);
		Assert.Contains("The lobby did not take the server in: ", output);
	}

	/// <summary>A folder in the original layout that is not the GOG build: what differs is said, nothing is written.</summary>
	[Fact]
	public void AnImportOfAnotherBuildIsRefused()
	{
		string source = host.NewPath("game"), target = host.NewPath("out");
		PellaDex.StandIn.OriginalFolder.Write(source, null);
		var (code, output) = host.Run("--import", source, target);
		Assert.Equal(1, code);
		Assert.StartsWith($"Importing from {source} into {target}\n", output);
		Assert.True(output.Split('\n').Length > 3, output);
		Assert.False(Directory.Exists(target));
	}

	[Fact]
	public void UpscaleRemakesThePicturesAtTwiceTheSize()
	{
		string data = host.NewPath("upscale");
		string from = Path.Combine(host.Data, "art", "ships");
		Directory.CreateDirectory(Path.Combine(data, "art", "ships"));
		var files = Directory.GetFiles(from, "*.png");
		foreach (string file in files)
			File.Copy(file, Path.Combine(data, "art", "ships", Path.GetFileName(file)));

		Assert.Equal((0, $"Pictures remade at 2x: {files.Length}\n"), host.Run("--upscale", data));
		var original = PellaDex.Data.Png.PngReader.Read(File.ReadAllBytes(files[0]));
		var twice = PellaDex.Data.Png.PngReader.Read(File.ReadAllBytes(Path.Combine(data, "art2x", "ships", Path.GetFileName(files[0]))));
		Assert.Equal((original.Width * 2, original.Height * 2), (twice.Width, twice.Height));
	}

	/// <summary>Main's refusals: a bad argument exits 2 with the line saying which, and a console mode without
	/// imported data exits 1 saying where it looked.</summary>
	[Fact]
	public void ABadArgumentOrNoDataStopsTheGame()
	{
		using var bad = Executable(host, "--headless", "many");
		Assert.True(bad.Process.WaitForExit(LobbyProcess.Wait));
		Assert.Equal(2, bad.Process.ExitCode);
		Assert.Equal("Unknown or malformed argument: --headless", bad.Process.StandardError.ReadToEnd().Trim());

		string empty = host.NewPath("empty");
		var options = HostOptions.Parse(["--soak", "10"], TextWriter.Null)!;
		var log = new StringWriter();
		Assert.Equal(1, Program.Run(options, empty, log));
		Assert.Equal(string.Format(Strings.NoData, Path.Combine(empty, Program.DataFolderName)), log.ToString().Trim());
	}

	/// <summary>The game's executable in the test's output, on the host folder's data.</summary>
	static HostProcess Executable(HostFolder host, params string[] args) => new(host, args);

	/// <summary>The built PellaDex.Host, its output read line by line.</summary>
	public sealed class HostProcess : IDisposable
	{
		readonly BlockingCollection<string> _lines = [];

		public HostProcess(HostFolder host, string[] args)
		{
			ProcessStartInfo info = new(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
			{
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
			};
			info.Environment["XDG_DATA_HOME"] = host.Home;
			info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PellaDex.Host.dll"));
			foreach (string arg in args) info.ArgumentList.Add(arg);
			Process = new Process { StartInfo = info };
			Process.OutputDataReceived += (_, e) => { if (e.Data is not null) _lines.Add(e.Data); };
			Process.Start();
			Process.BeginOutputReadLine();
		}

		public Process Process { get; }

		/// <summary>Reads output until a line holding <paramref name="text"/>, and returns that line.</summary>
		public string Expect(string text)
		{
			Stopwatch clock = Stopwatch.StartNew();
			while (_lines.TryTake(out string? line, Math.Max(0, LobbyProcess.Wait - (int)clock.ElapsedMilliseconds)))
				if (line.Contains(text, StringComparison.Ordinal)) return line;
			throw new TimeoutException($"PellaDex.Host never printed \"{text}\"");
		}

		public void Interrupt()
		{
			using Process kill = Process.Start("kill", ["-INT", Process.Id.ToString()]);
			kill.WaitForExit();
		}

		public void Dispose()
		{
			if (!Process.HasExited)
			{
				Process.Kill();
				Process.WaitForExit(LobbyProcess.Wait);
			}
			Process.Dispose();
		}
	}
}
