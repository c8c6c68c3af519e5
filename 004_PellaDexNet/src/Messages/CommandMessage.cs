namespace PellaDex.Net.Messages;

/// <summary>A player command, written in the savegame format.</summary>
public sealed record CommandMessage(byte[] Command) : NetMessage;
