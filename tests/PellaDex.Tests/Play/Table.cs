using System.Diagnostics;
using PellaDex.Forms;
using System.Runtime.CompilerServices;
using PellaDex.Host;
using PellaDex.Modding;
using PellaDex.Tests.Net;
using PellaDex.Tests.Ui;
using PellaDex.Ui;
using PellaDex.Ui.Forms;
using PellaDex.Ui.Screens;

namespace PellaDex.Tests.Play;

/// <summary>Game instances without windows on the stand-in data, ticked together the way the game
/// window ticks one and answering its host's requests the way the window does, against a
/// pelladex-lobby on a free port.</summary>
public static class Table
{
    static readonly Lazy<GameLauncher> _launcher = new(() => new GameLauncher(PellaDex.Tests.Ui.StandIn.Folder));
    static readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>The stand-in data's tables, which every instance builds its games from.</summary>
    internal static GameLauncher Launcher => _launcher.Value;

    /// <summary>An instance's own launcher, where its mods give it one.</summary>
    static readonly ConditionalWeakTable<UiApp, Func<GameLauncher>> _launchers = [];

    public static UiApp App(string name)
    {
        var app = PellaDex.Tests.Ui.StandIn.App();
        app.Tables = () => Launcher.Tables;
        app.PlayerName = name;
        return app;
    }

    /// <summary>An instance with a player folder of its own and the mods in its mods folder, wired as the
    /// game window wires LoadMods, PackMod and InstallMod.</summary>
    internal static UiApp Modded(string name, string folder, params string[] enabled)
    {
        var app = App(name);
        string[] modsFolders = [Path.Combine(folder, Program.ModsFolderName)];
        ModRuntime runtime = null!;
        void Use(ModRuntime next, string? set)
        {
            runtime = next;
            app.Tables = () => next.Launcher.Tables;
            app.ModFingerprint = next.Mods.Fingerprint;
            app.LoadedModSet = set;
        }
        app.EnabledMods.AddRange(enabled);
        Use(ModRuntime.Own(PellaDex.Tests.Ui.StandIn.Folder, modsFolders, enabled), null);
        _launchers.Add(app, () => runtime.Launcher);
        app.LoadMods = set =>
        {
            runtime.Mods.Unload();
            if (set is null)
            {
                Use(ModRuntime.Own(PellaDex.Tests.Ui.StandIn.Folder, modsFolders, app.EnabledMods), null);
                return [];
            }
            Use(ModRuntime.ForKeys(PellaDex.Tests.Ui.StandIn.Folder, modsFolders, ModKey.ParseSet(set), out var missing), set);
            return missing.Select(k => k.ToString()).ToList();
        };
        app.PackMod = key => ModCatalog.Find(modsFolders, []).FirstOrDefault(m => m.Key.ToString() == key) is { } mod
            ? ModPackage.Pack(mod.Folder) : null!;
        app.InstallMod = (key, bytes) => ModKey.Parse(key) is { } parsed
            && ModPackage.Unpack(bytes, Path.Combine(folder, Program.ModsFolderName, $"{parsed.Id}-{parsed.Version}-{parsed.Hash}"), parsed.Hash);
        return app;
    }

    /// <summary>The model behind the form of the screen shown.</summary>
    public static T Model<T>(this UiApp app) => (T)((FormScreen)app.Current).Form.DataContext!;

    /// <summary>Ticks every app until <paramref name="done"/> holds, failing after <see cref="LobbyProcess.Wait"/>;
    /// a host's StartNetworkGame is answered as the window answers it.</summary>
    public static void Until(Func<bool> done, params UiApp[] apps)
    {
        long start = _clock.ElapsedMilliseconds;
        while (!done())
        {
            Assert.True(_clock.ElapsedMilliseconds - start < LobbyProcess.Wait, "timed out");
            foreach (var app in apps)
            {
                long now = _clock.ElapsedMilliseconds;
                foreach (var request in app.Tick(now))
                    if (request.Kind == HostRequestKind.StartNetworkGame)
                        app.HostedGameReady((_launchers.TryGetValue(app, out var own) ? own() : Launcher).StartNetwork(request.Network!), now);
            }
            Thread.Sleep(5);
        }
    }

    /// <summary>From the multiplayer menu's private lobby: the address typed, CONNECT, on to the rooms.</summary>
    public static void Connect(UiApp app, string address)
    {
        app.LobbyChoice = LobbyChoice.Private;
        app.Switch(ScreenMode.LobbyConnect);
        var connect = app.Model<LobbyConnectModel>();
        connect.Address = address;
        connect.OnConnect();
        Until(() => app.Mode == ScreenMode.LobbyRooms, app);
    }

    /// <summary>The host makes a room, the guest picks it from the list and joins.</summary>
    public static void Meet(UiApp host, UiApp guest)
    {
        host.Model<LobbyRoomsModel>().OnNewRoom();
        Until(() => host.Mode == ScreenMode.LobbyRoom, host, guest);
        Until(() => guest.Model<LobbyRoomsModel>().Rooms.Any(r => r.Room.Host == host.PlayerName), host, guest);
        var rooms = guest.Model<LobbyRoomsModel>();
        rooms.Picked = rooms.Rooms.ToList().FindIndex(r => r.Room.Host == host.PlayerName);
        rooms.OnJoin();
        Until(() => guest.Mode == ScreenMode.LobbyRoom && host.Model<LobbyRoomModel>().Members.Count == 2, host, guest);
    }

    /// <summary>The guest marks itself ready, the host presses START, and both games begin.</summary>
    public static void Start(UiApp host, UiApp guest)
    {
        guest.Model<LobbyRoomModel>().Ready = true;
        Until(() => host.Model<LobbyRoomModel>().CanStart, host, guest);
        host.Model<LobbyRoomModel>().OnStart();
        Until(() => host.Session is not null && guest.Session is not null, host, guest);
    }

    /// <summary>Leaves nothing connected behind a test.</summary>
    public static void Close(params UiApp[] apps)
    {
        foreach (var app in apps)
        {
            app.Lobby?.Dispose();
            (app.Session?.Link as PellaDex.Ui.Network.ClientLink)?.Client.Dispose();
            (app.Session?.Link as PellaDex.Ui.Network.HostLink)?.Server.Dispose();
        }
    }
}
