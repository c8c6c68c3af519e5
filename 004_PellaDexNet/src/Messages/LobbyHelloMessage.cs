namespace PellaDex.Net.Messages
{
    // Lobby client → server: name, protocol and mod set, sent on join.
    public sealed record LobbyHelloMessage(int Protocol, string Name, string Mods) : NetMessage;
}
