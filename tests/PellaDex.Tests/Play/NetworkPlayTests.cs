using System.Net;
using PellaDex.Host;
using PellaDex.Host.Headless;
using PellaDex.Sim.Commands;
using PellaDex.Tests.Net;
using PellaDex.Ui;
using PellaDex.Ui.Forms;
using PellaDex.Ui.Network;
using PellaDex.Ui.Screens;
using static PellaDex.Tests.Play.Table;

namespace PellaDex.Tests.Play;

/// <summary>Two game instances meet at a pelladex-lobby through the multiplayer screens and play one game.</summary>
public class NetworkPlayTests
{
    /// <summary>One by address, one found on the LAN; a room, chat, seats and species, ready, START:
    /// the host's game is served and the guest's joins it through the relay.</summary>
    [Fact]
    public void TwoPlayersMeetInARoomAndStartOneGame()
    {
        var (lobby, port) = LobbyProcess.Started();
        using var _ = lobby;
        UiApp ann = App("Ann"), bob = App("Bob");
        try
        {
            Connect(ann, $"127.0.0.1:{port}");
            // The LAN panel asks this machine's lobby too, as LanScanAlso has it.
            bob.LanScanAlso.Clear();
            bob.LanScanAlso.Add(new IPEndPoint(IPAddress.Loopback, port));
            bob.LobbyChoice = LobbyChoice.Lan;
            bob.Switch(ScreenMode.LobbyConnect);
            var scan = bob.Model<LobbyConnectModel>();
            Until(() => scan.FoundLobbies.Any(l => l.Port == port), bob);
            scan.Picked = scan.FoundLobbies.FindIndex(l => l.Port == port);
            scan.OnConnect();
            Until(() => bob.Mode == ScreenMode.LobbyRooms, bob);

            Meet(ann, bob);
            var annRoom = ann.Model<LobbyRoomModel>();
            var bobRoom = bob.Model<LobbyRoomModel>();
            bobRoom.Say = "hello Ann";
            bobRoom.OnSay();
            Until(() => annRoom.Chat.Contains("Bob: hello Ann"), ann, bob);
            bobRoom.SpeciesIndex = 2;
            bobRoom.Flag = 7;
            string species = bobRoom.Species[2];
            Until(() => annRoom.Members.Any(m => m.StartsWith("Bob") && m.EndsWith(species)), ann, bob);
            Assert.False(annRoom.CanStart);

            Start(ann, bob);
            Assert.Equal(ScreenMode.MainControl, bob.Mode);
            var game = ann.Session!.Game;
            var seat = bob.Session!.Local;
            Assert.Equal(("Bob", false, 6), (seat.Name, seat.IsAi, seat.Flag));
            Assert.Equal(species, game.Players.Single(p => p.Name == "Bob").Species.Name);
            Assert.Equal(game.Players.Count, bob.Session.Game.Players.Count);
            Assert.IsType<HostLink>(ann.Session.Link);
            Assert.IsType<ClientLink>(bob.Session.Link);
        }
        finally { Close(ann, bob); }
    }

    /// <summary>A lobby's refusal (a name already there, any case) stays on the connect panel with its
    /// reason, and no lobby is kept; an address that will not parse is said so and connects nowhere.</summary>
    [Fact]
    public void ARefusedConnectionSaysWhyOnTheConnectPanel()
    {
        var (lobby, port) = LobbyProcess.Started();
        using var _ = lobby;
        UiApp ann = App("Ann"), twin = App("ANN");
        try
        {
            Connect(ann, $"127.0.0.1:{port}");
            twin.Switch(ScreenMode.LobbyConnect);
            var connect = twin.Model<LobbyConnectModel>();
            connect.Address = "127.0.0.1:port";
            connect.OnConnect();
            Assert.Equal("That is not an address.", connect.Status);
            Assert.Null(twin.Lobby);
            connect.Address = $"127.0.0.1:{port}";
            connect.OnConnect();
            Until(() => twin.Lobby is null, ann, twin);
            Assert.Equal(PellaDex.Net.NetText.NameTaken, connect.Status);
            Assert.Equal(ScreenMode.LobbyConnect, twin.Mode);
        }
        finally { Close(ann, twin); }
    }

    /// <summary>The started game is one game: the guest's command reaches the host and the state
    /// follows on the guest, chat and a pause vote go both ways, and a guest leaving is reported.</summary>
    [Fact]
    public void HostAndGuestPlayTheSameGame()
    {
        var (lobby, port) = LobbyProcess.Started();
        using var _ = lobby;
        UiApp ann = App("Ann"), bob = App("Bob");
        try
        {
            Connect(ann, $"127.0.0.1:{port}");
            Connect(bob, $"127.0.0.1:{port}");
            Meet(ann, bob);
            Start(ann, bob);
            var server = ((HostLink)ann.Session!.Link!).Server;
            var guest = bob.Session!;

            var command = new AllocationCommand(guest.Local.Index, 1, 40);
            guest.Send(command);
            Until(() => server.Log.Any(l => l.Command == command), ann, bob);
            long tick = ann.Session.Game.Tick;
            Until(() => guest.Game.Tick > tick, ann, bob);
            Assert.Equal(0, ((ClientLink)guest.Link!).Client.Desyncs);

            guest.Link!.Say("hi all");
            ann.Session.Link!.Say("welcome");
            Until(() => Said(ann, "Bob: hi all") && Said(bob, "Ann: welcome"), ann, bob);

            // The host's speed set to zero, where zero pauses, asks the guest, who agrees.
            ann.Preferences.Set("SpeedZeroPauses", 1);
            ann.Preferences.Set("GameSpeed", 0);
            Assert.True(server.Voting);
            Until(() => bob.Popup is ConfirmPopup, ann, bob);
            bob.Key(UiKey.Return, false, 0);
            Until(() => !server.Voting, ann, bob);
            Assert.Equal(0, server.Clock.Speed);

            ((ClientLink)guest.Link).Client.Dispose();
            // Whether the host's end sees a clean leave or a dropped line, the news names Bob.
            Until(() => Enumerable.Range(1, 3).Any(why => Said(ann, "Bob" + ann.Assets.Strings.Get(new(86, why)))), ann);
        }
        finally { Close(ann, bob); }
    }

    /// <summary>The host plays a mod the guest lacks: the guest asks the lobby for it, the host's
    /// package comes through, is installed in the guest's mods folder, and the game starts with it.</summary>
    [Fact]
    public void AGuestMissingTheHostsModGetsItAndTheGameStartsWithIt()
    {
        string root = Directory.CreateTempSubdirectory("pelladex-play-").FullName;
        var (lobby, port) = LobbyProcess.Started();
        using var _ = lobby;
        string mod = Path.Combine(root, "ann", "mods", "hello");
        Directory.CreateDirectory(mod);
        File.WriteAllText(Path.Combine(mod, "mod.toml"), "id = \"hello\"\nversion = \"1.2\"\nscript = \"main.lua\"\n");
        File.WriteAllText(Path.Combine(mod, "main.lua"), "mod.log('hello from', mod.id)");
        UiApp ann = Modded("Ann", Path.Combine(root, "ann"), "hello"), bob = Modded("Bob", Path.Combine(root, "bob"));
        try
        {
            string key = ann.ModFingerprint;
            Assert.StartsWith("hello@1.2#", key);
            Assert.Equal("", bob.ModFingerprint);
            Connect(ann, $"127.0.0.1:{port}");
            Connect(bob, $"127.0.0.1:{port}");
            Meet(ann, bob);
            Until(() => bob.ModFingerprint == key, ann, bob);
            Assert.True(File.Exists(Path.Combine(root, "bob", "mods", "hello-1.2-" + key.Split('#')[1], "main.lua")));
            Start(ann, bob);
            Assert.Equal(key, bob.LoadedModSet);
            Assert.Equal(key, bob.ModFingerprint);
        }
        finally
        {
            Close(ann, bob);
            Directory.Delete(root, true);
        }
    }

    /// <summary>A dedicated server (--dedicated) opens a room on the lobby; a player joins it from
    /// the game's menus, readies, and plays the game the server runs.</summary>
    [Fact]
    public void ADedicatedServersRoomIsJoinedFromTheMenus()
    {
        var (lobby, port) = LobbyProcess.Started();
        using var _ = lobby;
        var options = HostOptions.Parse(["--dedicated", $"127.0.0.1:{port}", "--name", "Hub", "--min-players", "1"], TextWriter.Null)!;
        using var stop = new CancellationTokenSource();
        var log = new StringWriter();
        int code = -1;
        var server = new Thread(() => code = DedicatedServer.Run(options, Launcher.Tables, TextWriter.Synchronized(log), stop.Token));
        server.Start();
        UiApp bob = App("Bob");
        try
        {
            Connect(bob, $"127.0.0.1:{port}");
            Until(() => bob.Model<LobbyRoomsModel>().Rooms.Any(r => r.Room.Host == "Hub"), bob);
            var rooms = bob.Model<LobbyRoomsModel>();
            rooms.Picked = rooms.Rooms.ToList().FindIndex(r => r.Room.Host == "Hub");
            rooms.OnJoin();
            Until(() => bob.Mode == ScreenMode.LobbyRoom, bob);
            bob.Model<LobbyRoomModel>().Ready = true;
            Until(() => bob.Session is not null, bob);
            Assert.Equal("Bob", bob.Session!.Local.Name);
            long tick = bob.Session.Game.Tick;
            Until(() => bob.Session.Game.Tick > tick, bob);
        }
        finally
        {
            Close(bob);
            stop.Cancel();
            server.Join(LobbyProcess.Wait);
        }
        Assert.Equal(0, code);
        Assert.Contains("The game has started: 1 players", log.ToString());
    }

    /// <summary>The LAN search also asks the peers Tailscale's command lists: with stubs/tailscale first
    /// on PATH, naming this machine, the lobby here is found through it alone.</summary>
    [Fact]
    public void LanScanFindsTheLobbyThroughTailscalePeers()
    {
        var (lobby, port) = LobbyProcess.Started();
        using var _ = lobby;
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo(), "stubs", "tailscale") + Path.PathSeparator + path);
        try
        {
            Assert.Contains(IPAddress.Loopback, PellaDex.Net.Lan.TailscalePeers.Find());
            using var scan = new PellaDex.Net.Lan.LanScan(port, []);
            scan.Send();
            LobbyProcess.Until(() => scan.Found.Any(l => l.Address == $"127.0.0.1:{port}"));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    static string Repo([System.Runtime.CompilerServices.CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", ".."));

    static bool Said(UiApp app, string text) => app.Log.History.Concat(app.Log.Waiting).Any(n => n?.Text == text);
}
