namespace PellaDex.Net.Wire;

/// <summary>
/// Values are grouped by plane and sender, not by number. Each number is fixed, so a new type takes
/// an unused one.
/// </summary>
public enum MessageType : byte
{
    // The game plane.

    // From a player.
    Hello = 1,
    Command = 4,
    SnapshotRequest = 6,
    Chat = 7,
    SessionNews = 8,
    /// <summary>
    /// Sent by a player in the game plane, though numbered among the lobby's.
    /// </summary>
    ModRequest = 37,

    // From a host.
    Welcome = 2,
    Refused = 3,
    State = 5,

    // The lobby plane.

    // From a player.
    LobbyHello = 20,
    RoomListRequest = 22,
    CreateRoom = 24,
    JoinRoom = 25,
    LeaveRoom = 26,
    SetReady = 29,
    LobbyChat = 30,
    StartGame = 31,
    RelayHello = 33,
    RoomSettings = 34,
    SeatChoice = 35,
    ModChunk = 38,

    // From a lobby.
    LobbyWelcome = 21,
    RoomList = 23,
    RoomState = 27,
    RoomClosed = 28,
    GameStarting = 32,
    ModSet = 36,
}
