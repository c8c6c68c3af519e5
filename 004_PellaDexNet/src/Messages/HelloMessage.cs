namespace PellaDex.Net.Messages
{
    // Client → server: open the conversation, naming the protocol version and the mods the player has loaded.
    public sealed record HelloMessage(int Protocol, string Name, string Mods) : NetMessage;
}
