using PellaDex.Net.Lobby;

namespace PellaDex.Net.Messages;

/// <summary>The game is starting: the host's seat and the relay tickets, sent to each member over their own connection.</summary>
public sealed record GameStartingMessage(int Host, RelayTicket[] Tickets) : NetMessage;
