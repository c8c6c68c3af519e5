namespace PellaDex.Net.Messages
{
    // Either way, first thing: who you are, and whether you will host.
    public sealed record RelayHelloMessage(string Token, bool Host) : NetMessage;
}
