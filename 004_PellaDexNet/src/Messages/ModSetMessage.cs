namespace PellaDex.Net.Messages
{
    // Server → client: the game's authoritative mod set.
    public sealed record ModSetMessage(string Mods) : NetMessage;
}
