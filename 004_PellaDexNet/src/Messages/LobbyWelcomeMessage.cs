namespace PellaDex.Net.Messages
{
    // The server's reply to a lobby connection: the member number it was given.
    public sealed record LobbyWelcomeMessage(int Member) : NetMessage;
}
