/*
 * Plays one game between a GameServer on the host's side and a GameClient on the guest's side,
 * joined through the lobby's relay. Two LobbyClients make a room, get ready and start it. The
 * tickets in Starting then open relay streams: the server accepts the host's side of each ticket,
 * and the client uses the guest's single ticket. The local Play loop ticks the server with the
 * elapsed milliseconds and pumps the client until a condition holds. The test then checks the
 * seat, a command, state following without desync, chat both ways and a pause vote.
 */
using System.Diagnostics;
using PellaDex.Net.Client;
using PellaDex.Net.Lobby;
using PellaDex.Net.Messages;
using PellaDex.Net.Server;
using PellaDex.Sim;
using PellaDex.Sim.Commands;
using PellaDex.Sim.Players;
using PellaDex.Sim.Setup;
using PellaDex.Sim.Time;
using PellaDex.Tests.Sim;
using static PellaDex.Tests.Net.LobbyProcess;

namespace PellaDex.Tests.Net;

/// <summary>
/// The class fixture gives this class its own lobby process, separate from LobbyTests'.
/// </summary>
public class RelayTests(SharedLobby shared) : IClassFixture<SharedLobby>
{
    /// <summary>
    /// A room starts; the host's GameServer and the guest's GameClient meet through the lobby's relay by
    /// ticket, as the game joins them, and play: seat, state, a command, chat and a pause vote.
    /// </summary>
    [Fact]
    public void TheRelayCarriesAGameFromServerToClient()
    {
        // The guest comes through ws://, as a browser-hosted player would, so the relay joins a WebSocket to a TCP line.
        Assert.True(LobbyAddress.TryParse($"ws://127.0.0.1:{shared.Port}/", out LobbyAddress web));
        using LobbyClient host = new("127.0.0.1", shared.Port, "Relay Host"), guest = new(web, "Relay Guest");
        LobbyClient[] both = [host, guest];
        Until(() => host.Member > 0 && guest.Member > 0, both);
        host.CreateRoom("Relay", "", 2);
        Until(() => host.Room is not null, both);
        guest.JoinRoom(host.Room!.Id, "");
        guest.SetReady(true);
        // The list pattern holds only for exactly two members, the second of them ready.
        Until(() => host.Members is [_, { Ready: true }], both);
        host.StartGame();
        Until(() => host.Starting is not null && guest.Starting is not null, both);

        GameTables tables = TestTables.Make();
        Game game = NewGame.Create(new GameSetup(11, 24, 4, 3,
            [new HumanPlayerSetup("Relay Host", 1, 1, tables.Species[0]), new HumanPlayerSetup("Relay Guest", 2, 2, tables.Species[1])]), tables);
        // One clock drives the server's ticks and the Play timeout.
        Stopwatch clock = Stopwatch.StartNew();
        using GameServer server = new(game, new GameClock(0), 0);
        // The host opens its end with true and the guest with false; the one ticket means one
        // Accept.
        foreach (RelayTicket ticket in host.Starting!.Tickets) server.Accept(host.OpenRelay(ticket, true));
        using GameClient client = new(guest.OpenRelay(guest.Starting!.Tickets[0], false), tables, "Relay Guest");
        void Play(Func<bool> done)
        {
            while (!done())
            {
                // Twice the Wait budget, counted from the game's creation for every call to Play.
                Assert.True(clock.ElapsedMilliseconds < 2 * Wait, "timed out");
                server.Tick(clock.ElapsedMilliseconds);
                client.Pump();
                Thread.Sleep(5);
            }
        }

        // The client has a Game once the server's state reaches it through the relay.
        Play(() => client.Game is not null);
        Player seat = game.Players[client.Player];
        // The seat the client got carries the name it gave, "Relay Guest", and is a human seat.
        Assert.Equal(("Relay Guest", false), (seat.Name, seat.IsAi));
        Assert.Equal(client.Player, Assert.Single(server.Seated));

        AllocationCommand command = new(client.Player, 1, 40);
        client.Send(command);
        // The server logs the guest's command once it arrives.
        Play(() => server.Log.Any(l => l.Command == command));
        long tick = game.Tick;
        // Waits until the client's copy passes the server's tick at that moment, so state keeps
        // flowing after the command.
        Play(() => client.Game!.Tick > tick);
        Assert.Equal(0, client.Desyncs);

        client.Say(" well met ");
        server.Say("likewise");
        List<ChatMessage> heard = [];
        Play(() => { heard.AddRange(client.TakeChat()); return heard.Count == 2; });
        // Server chat comes from 0. The guest's own line comes back from the server trimmed, and
        // here it arrives after the host's line.
        Assert.Equal(new[] { new ChatMessage(0, "likewise"), new ChatMessage(client.Player, "well met") }, heard);
        Assert.Equal(heard[1], Assert.Single(server.TakeChat(), c => c.From == client.Player));

        server.RequestPause();
        // Voting is true straight after the request, before any tick.
        Assert.True(server.Voting);
        List<SessionNewsMessage> news = [];
        Play(() => { news.AddRange(client.TakeNews()); return news.Count > 0; });
        Assert.Equal(new SessionNewsMessage(SessionNews.PauseVoteOpened, 0, 1), news[0]);
        // The guest's yes vote closes the vote; afterwards the server is no longer voting and its
        // clock speed is 0.
        client.VotePause(true);
        Play(() => { news.AddRange(client.TakeNews()); return news.Count > 1; });
        Assert.Equal(new SessionNewsMessage(SessionNews.PauseVoteClosed, 0, 1), news[1]);
        Assert.False(server.Voting);
        Assert.Equal(0, server.Clock.Speed);
        // The server has the same closing news in its own queue.
        Assert.Contains(news[1], server.TakeNews());
    }
}
