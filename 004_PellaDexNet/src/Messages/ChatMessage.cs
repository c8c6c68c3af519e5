namespace PellaDex.Net.Messages;

/// <summary>
///     One line of table talk, numbered by the seat that wrote it, the host's included.
/// </summary>
public sealed record ChatMessage(int From, string Text) : NetMessage;
