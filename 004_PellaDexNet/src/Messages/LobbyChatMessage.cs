namespace PellaDex.Net.Messages
{
    // Lobby client → server.
    public sealed record LobbyChatMessage(string From, string Text) : NetMessage;
}
