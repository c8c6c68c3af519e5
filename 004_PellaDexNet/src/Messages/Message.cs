/*
 * Sealed record types, all deriving from NetMessage, carry lobby traffic (room lists, settings,
 * membership, seats, readiness, start, closing) and game-state sync between peers.
 */
namespace PellaDex.Net.Messages
{
    using PellaDex.Net.Lobby;
    using PellaDex.Net.State;
    using PellaDex.Sim;

    public sealed record RoomClosedMessage(string Reason) : NetMessage;

    public sealed record RoomListMessage(RoomInfo[] Rooms) : NetMessage;

    /// <summary>
    /// This request, like SnapshotRequestMessage and StartGameMessage, declares no fields of its
    /// own, so its type alone carries the meaning.
    /// </summary>
    public sealed record RoomListRequestMessage() : NetMessage;

    public sealed record RoomSettingsMessage(RoomSettings Settings) : NetMessage;

    public sealed record RoomStateMessage(RoomInfo Room, RoomMember[] Members) : NetMessage;

    public sealed record SeatChoiceMessage(SeatChoice Choice) : NetMessage;

    public sealed record SessionNewsMessage(SessionNews Kind, int Player, int Value) : NetMessage;

    public sealed record SetReadyMessage(bool Ready) : NetMessage;

    public sealed record SnapshotRequestMessage() : NetMessage;

    public sealed record StartGameMessage() : NetMessage;

    /// <summary>
    /// Length is stored as its own field, separate from Payload, so nothing here forces it to equal
    /// the array's size.
    /// </summary>
    public sealed record StateMessage(long Tick, ulong Hash, bool Full, int Length, byte[] Payload, StepEvents Events, NoticeData[] Notices) : NetMessage;

    public sealed record WelcomeMessage(int Player) : NetMessage;
}
