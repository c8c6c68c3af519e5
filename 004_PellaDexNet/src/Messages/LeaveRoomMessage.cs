namespace PellaDex.Net.Messages
{
    // Lobby client → server: leave the room you joined.
    public sealed record LeaveRoomMessage() : NetMessage;
}
