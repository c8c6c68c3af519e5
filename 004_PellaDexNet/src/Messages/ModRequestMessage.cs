namespace PellaDex.Net.Messages
{
    // Asks for the mod with this key.
    public sealed record ModRequestMessage(string Key) : NetMessage;
}
