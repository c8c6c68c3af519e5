namespace PellaDex.Net;

/// <summary>
/// What the network layer says to the player.
/// </summary>
public static class NetText
{
    /// <summary>A host's refusal of a connection's version.</summary>
    public const string WrongVersion = "The server runs another version of the game.";

    /// <summary>A host's refusal of a connection whose mods differ from its own.</summary>
    public const string WrongMods = "The server runs another set of mods.";

    /// <summary>A connection when its host has no seat left.</summary>
    public const string GameFull = "The game has no free seat.";

    /// <summary>A message whose length says it is past what this end would ever send.</summary>
    public const string MessageTooLarge = "A message from the other end was too large.";

    /// <summary>A message whose type this version does not know.</summary>
    public const string UnknownMessage = "The other end sent a message this version does not know.";

    /// <summary>A lobby's refusal of a connection's version.</summary>
    public const string WrongLobbyVersion = "The lobby runs another version of the game.";

    /// <summary>A lobby's refusal of a name, whether empty or past its length.</summary>
    public const string BadName = "Names are 1 to 24 characters.";

    /// <summary>A lobby's refusal of a name already in it.</summary>
    public const string NameTaken = "That name is already in the lobby.";

    /// <summary>A lobby's refusal of a room that is not, or is not now, in it.</summary>
    public const string NoSuchRoom = "That room is gone.";

    /// <summary>A lobby's refusal of a wrong room password.</summary>
    public const string WrongPassword = "Wrong password.";

    /// <summary>A lobby's refusal of a room with no seat left in it.</summary>
    public const string RoomFull = "That room is full.";

    /// <summary>A lobby's refusal of a room whose game has started already.</summary>
    public const string RoomInGame = "That room's game has started.";

    /// <summary>A lobby's refusal of a joiner whose mods differ from the room's own.</summary>
    public const string RoomMods = "That room plays another set of mods.";

    /// <summary>
    /// A lobby's refusal to start a room's game while someone in it is not ready.
    /// </summary>
    public const string NotAllReady = "Not everyone is ready.";
    /// <summary>
    /// A lobby's refusal to start while someone in the room still lacks its mods.
    /// </summary>
    public const string ModsNotSynced = "Not everyone has the room's mods yet.";

    /// <summary>A room closing down, as the lobby says to everyone in it.</summary>
    public const string HostLeft = "The host left.";

    /// <summary>When nothing answered at an address.</summary>
    public const string NoAnswer = "Nothing answered at that address.";
}
