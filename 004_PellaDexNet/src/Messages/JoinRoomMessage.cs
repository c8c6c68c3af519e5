namespace PellaDex.Net.Messages
{
    // Client → server: join this room, with its password if it has one.
    public sealed record JoinRoomMessage(int Room, string? Password) : NetMessage;
}
