/*
 * Starts the lobby process and checks the counts it prints as a player connects, opens a room and
 * disconnects, and that Ctrl+C ends it with a "stopped" line and exit code 0. It also checks that
 * bad arguments print the usage on standard error and exit with code 2, and that parsing no
 * arguments gives the default port.
 */
using PellaDex.LobbyServer;
using PellaDex.Net;
using PellaDex.Net.Lobby;
using static PellaDex.Tests.Net.LobbyProcess;

namespace PellaDex.Tests.Net;

public class LobbyProcessTests
{
    /// <summary>pelladex-lobby --port N: says where it listens and whether LAN games find it, counts as they change, and its last line on Ctrl+C.</summary>
    [Fact]
    public void TheLobbyListensCountsAndStopsOnCtrlC()
    {
        (LobbyProcess lobby, int port) = Started();
        // Disposing the lobby kills the process if an assertion fails before it exits.
        using (lobby)
        {
            Assert.Contains($"(UDP port {port})", lobby.Expect("pelladex-lobby: games on the LAN find it as"));
            lobby.Expect("pelladex-lobby: 0 players, 0 rooms");
            // Connecting raises the player count to 1 and creating a room raises the room count.
            // Disposing the client brings both counts back to 0, so the room goes when its only
            // member leaves.
            using (LobbyClient player = new("127.0.0.1", port, "Counted"))
            {
                lobby.Expect("pelladex-lobby: 1 players, 0 rooms");
                player.CreateRoom("Counted", "", 2);
                lobby.Expect("pelladex-lobby: 1 players, 1 rooms");
            }
            lobby.Expect("pelladex-lobby: 0 players, 0 rooms");

            lobby.Interrupt();
            lobby.Expect("pelladex-lobby: stopped");
            // The exit code is read only after WaitForExit returns true.
            Assert.True(lobby.Process.WaitForExit(Wait));
            Assert.Equal(0, lobby.Process.ExitCode);
        }
    }

    [Fact]
    public void ABadArgumentGivesTheUsageAndExitCode2()
    {
        // One port that is not a number and one unknown flag; each gets its own process.
        foreach (string[] args in new[] { new[] { "--port", "x" }, ["--verbose"] })
        {
            using LobbyProcess lobby = new(args);
            Assert.True(lobby.Process.WaitForExit(Wait));
            Assert.Equal(2, lobby.Process.ExitCode);
            // Error is read after the exit, so ReadToEnd does not block on a running process.
            Assert.Contains("Usage: pelladex-lobby [--port N]", lobby.Error);
        }
        // The ?. makes a null Options fail the assertion instead of throwing.
        Assert.Equal(NetProtocol.DefaultLobbyPort, LobbyOptions.Parse([]).Options?.Port);
    }
}
