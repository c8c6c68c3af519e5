namespace PellaDex.Net.Messages
{
    // A network message. Mods sync up front: a client reports what it is playing in its HelloMessage,
    // the server states the game's ModSetMessage, and any mod a client lacks arrives as ModChunkMessages.
    public abstract record NetMessage;
}
