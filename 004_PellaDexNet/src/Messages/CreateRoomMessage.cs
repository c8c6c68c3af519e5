/*
 * A network message carrying a new room's name, password and player limit.
 */
namespace PellaDex.Net.Messages;

/// <summary>
/// As a record, two instances are equal when all three fields match.
/// </summary>
public sealed record CreateRoomMessage(string Name, string Password, int MaxPlayers) : NetMessage;
