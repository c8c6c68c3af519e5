using System.Diagnostics;
using PellaDex.Ai;
using PellaDex.Ui;
using PellaDex.Net.Lobby;
using PellaDex.Net.Server;
using PellaDex.Sim;
using PellaDex.Sim.Setup;
using PellaDex.Sim.Time;

namespace PellaDex.Host.Headless;

/// <summary>
///     A lobby server: the server joins the lobby, a room goes up on it,
///     and when the room says go the game runs here exactly as <c>--serve</c>
///     runs it — the same <see cref="GameServer"/>, the players coming in
///     through the room's relay tickets. The game starts when enough players
///     are in and ready, and the recording still comes out.
/// </summary>
static class DedicatedServer
{
    const int StepMilliseconds = 5;
    const int WaitForLobby = 10000;
    const int EmptyGrace = 60000;

    /// <summary>
    /// Returns 2 for an unusable lobby address, 1 when the lobby refuses, drops or is cancelled
    /// before the game starts, and 0 once a game has run.
    /// </summary>
    public static int Run(HostOptions options, GameTables tables, TextWriter log, CancellationToken stop, StringTable? strings = null, PellaDex.Modding.ModHost? mods = null)
    {
        string? address = options.Dedicated;
        if (address is null || !LobbyAddress.TryParse(address, out LobbyAddress resolved))
        {
            log.WriteLine($"--dedicated wants a lobby address, host or host:port, not \"{options.Dedicated}\"");
            return 2;
        }
        mods ??= PellaDex.Modding.ModHost.None;
        using var lobby = new LobbyClient(resolved, options.ServerName, mods.Fingerprint);
        lobby.PackageFor = key => { var m = mods.Mods.FirstOrDefault(m => m.Key.ToString() == key); return m is null ? null : PellaDex.Modding.ModPackage.Pack(m.Folder); };
        var clock = Stopwatch.StartNew();
        // Until also ends on a refusal or a dropped connection, so Member is checked again; a zero
        // Member means the lobby never took the server in.
        if (!Until(() => lobby.Member > 0 || lobby.Refusal is not null || !lobby.Connected, lobby, clock, WaitForLobby, stop) || lobby.Member == 0)
        {
            log.WriteLine($"The lobby did not take the server in: {lobby.Refusal ?? "no answer"}");
            return 1;
        }
        lobby.CreateRoom(options.RoomName ?? options.ServerName + "'s game", options.RoomPassword, 8);
        Until(() => lobby.Room is not null, lobby, clock, WaitForLobby, stop);
        lobby.SetSettings(new RoomSettings(options.Stars, options.Opponents, options.Difficulty));
        log.WriteLine($"Room \"{lobby.Room?.Name}\" is open; the game starts when {options.MinPlayers} or more players are in and ready.");

        // StartGame is sent once for each time everyone is ready; clearing the flag when someone
        // unreadies lets a later all-ready send it again.
        bool readySince = false;
        while (lobby.Starting is null)
        {
            if (stop.IsCancellationRequested || !lobby.Connected) return 1;
            lobby.Pump();
            var mine = lobby.Members.Skip(1).ToList();                 // 0 is us
            bool enough = mine.Count >= options.MinPlayers;
            if (!readySince && enough && mine.All(m => m.Ready)) { lobby.StartGame(); readySince = true; }
            // A room that fell apart while we were waiting starts over.
            else if (readySince && !mine.All(m => m.Ready)) readySince = false;
            Thread.Sleep(20);
        }
        // Members are read again now that the start is fixed; the first one is the server itself
        // and gets no seat.
        var (game, setup) = MakeGame(options, tables, lobby.Members.Skip(1).ToList(), clock, strings);
        mods.NewGame(game);
        var recording = options.ReplayOutGiven ? game.StartRecording() : null;
        // The game clock starts at the stopwatch's current reading, so the times later passed to
        // Tick continue from it.
        using var server = new GameServer(game, new GameClock(clock.ElapsedMilliseconds), seat: -1, "");
        foreach (var ticket in lobby.Starting.Tickets) server.Accept(lobby.OpenRelay(ticket, true));
        log.WriteLine($"The game has started: {game.Players.Count(p => !p.IsAi)} players, {game.Universe.Stars.Count} stars.");
        // The empty-room grace counts from the start and is never reset: for the first 60000 ms
        // nobody needs to be seated, and after that the first tick with no one seated ends the
        // game.
        long empty = clock.ElapsedMilliseconds;
        while (!stop.IsCancellationRequested)
        {
            long now = clock.ElapsedMilliseconds;
            server.Tick(now);
            lobby.Pump();
            if (game.Over) { log.WriteLine($"The game is over at tick {game.Tick}."); break; }
            if (now - empty > EmptyGrace && !server.Seated.Any()) { log.WriteLine("Every player has left; stopping."); break; }
            Thread.Sleep(StepMilliseconds);
        }
        if (recording is not null)
        {
            HeadlessRunner.FromRecording(setup, tables, recording).Save(options.ReplayOut);
            log.WriteLine($"Replay written to {options.ReplayOut} ({recording.Hashes.Count} steps).");
        }
        return 0;
    }

    /// <summary>
    ///     The game the room called for: the humans the members picked with,
    ///     the room's settings, AI for the rest. A pick is (flag, color,
    ///     species) indices into the assets' rosters; a member who picked
    ///     nothing gets their seat's index.
    /// </summary>
    internal static (Game Game, GameSetup Setup) MakeGame(
        HostOptions options, GameTables tables, IReadOnlyList<RoomMember> members, Stopwatch clock, StringTable? strings = null)
    {
        var humans = members.Select((m, i) =>
        {
            string name = m.Name;
            // A negative pick means none and falls back to the seat index; a real pick wraps, so
            // flag 31 becomes 1 and color 17 becomes 1.
            int flag = m.Choice.Flag >= 0 ? m.Choice.Flag % 30 : i;
            int color = m.Choice.Color >= 0 ? m.Choice.Color % 16 : i;
            // A custom species is read only when a string table is given, and it wins over the
            // species index.
            var custom = strings is null ? null : SeatSpecies.Unpack(m.Choice.Custom, strings);
            var picked = custom is null ? null : GameTablesLoader.ToSpecies(custom);
            // The index wraps over the roster: pick 7 with 5 species gives species 2.
            var species = picked ?? tables.Species[(m.Choice.Species >= 0 ? m.Choice.Species : i) % tables.Species.Count];
            return new HumanPlayerSetup(name, flag, color, species);
        }).ToList();
        // The seed mixes two clock readings and stays in 0 to 24999; both readings are
        // non-negative, so the cast never wraps. The opponents count passed on is the AI opponents
        // plus the humans.
        var setup = new GameSetup(
            Seed: (uint)((clock.ElapsedTicks ^ Environment.TickCount64) % 25000),
            StarCount: options.Stars,
            TotalPlayers: options.Opponents + humans.Count,
            options.Difficulty,
            humans);
        return (NewGame.Create(setup, tables, new ComputerPlayer()), setup);
    }

    static bool Until(Func<bool> done, LobbyClient lobby, Stopwatch clock, int wait, CancellationToken stop)
    {
        // The deadline runs from this call, and done is checked once more after the loop, so a
        // condition met right at the deadline still counts.
        long deadline = clock.ElapsedMilliseconds + wait;
        while (!done() && clock.ElapsedMilliseconds < deadline && !stop.IsCancellationRequested)
        { lobby.Pump(); Thread.Sleep(20); }
        return done();
    }
}
