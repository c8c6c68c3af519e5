namespace PellaDex.Net.Messages
{
    // Server → client: no.
    public sealed record RefusedMessage(string Reason) : NetMessage;
}
