/*
 * Turns lobby messages into frame bodies and back. TypeOf picks the tag for an outgoing message,
 * Write puts its fields on a BinaryWriter, and Read rebuilds a message from a reader once the tag
 * is known. Rooms, settings and seat choices go through private helper pairs that both directions
 * share, so each pair must keep one field order. Counts and byte lengths read off the wire are
 * checked against a cap or against the bytes left before anything is allocated, and a bad one
 * throws. Null from TypeOf or Read means the message or tag is not the lobby's.
 */
using PellaDex.Net.Lobby;
using PellaDex.Net.Messages;

namespace PellaDex.Net.Wire;

/// <summary>
/// The lobby plane's half of <see cref="MessageCodec"/>: messages 20 to 38, each written field by field in
/// the order it is read back.
/// </summary>
internal static class LobbyCodec
{
    /// <summary>The message's type, or null when it is none of the lobby's.</summary>
    public static MessageType? TypeOf(NetMessage message) => message switch
    {
        LobbyHelloMessage => MessageType.LobbyHello,
        LobbyWelcomeMessage => MessageType.LobbyWelcome,
        RoomListRequestMessage => MessageType.RoomListRequest,
        RoomListMessage => MessageType.RoomList,
        CreateRoomMessage => MessageType.CreateRoom,
        JoinRoomMessage => MessageType.JoinRoom,
        LeaveRoomMessage => MessageType.LeaveRoom,
        RoomStateMessage => MessageType.RoomState,
        RoomClosedMessage => MessageType.RoomClosed,
        SetReadyMessage => MessageType.SetReady,
        LobbyChatMessage => MessageType.LobbyChat,
        StartGameMessage => MessageType.StartGame,
        GameStartingMessage => MessageType.GameStarting,
        RelayHelloMessage => MessageType.RelayHello,
        RoomSettingsMessage => MessageType.RoomSettings,
        SeatChoiceMessage => MessageType.SeatChoice,
        ModSetMessage => MessageType.ModSet,
        ModRequestMessage => MessageType.ModRequest,
        ModChunkMessage => MessageType.ModChunk,
        _ => null,
    };

    /// <summary>
    /// Writes only the body; the tag comes from TypeOf and is not written here. A message with no
    /// fields, or one that is not the lobby's, writes nothing. Strings use BinaryWriter's own
    /// length-prefixed form, which ReadString reads back.
    /// </summary>
    public static void Write(BinaryWriter w, NetMessage message)
    {
        switch (message)
        {
            case LobbyHelloMessage hello:
                w.Write(hello.Protocol);
                w.Write(hello.Name);
                w.Write(hello.Mods);
                break;
            case LobbyWelcomeMessage welcome:
                w.Write(welcome.Member);
                break;
            case RoomListMessage list:
                // The count comes first so that Many on the reading side knows how many rooms
                // follow, and can refuse a count larger than the bytes left.
                w.Write(list.Rooms.Length);
                foreach (RoomInfo room in list.Rooms) Write(w, room);
                break;
            case CreateRoomMessage create:
                w.Write(create.Name);
                w.Write(create.Password);
                w.Write(create.MaxPlayers);
                break;
            case JoinRoomMessage join:
                // Read back with ReadInt32.
                w.Write(join.Room);
                // A flag first, so no password and an empty one stay apart.
                w.Write(join.Password is not null);
                // The reader takes a string only after a true flag, so null comes back as null and
                // "" as "".
                if (join.Password is not null) w.Write(join.Password);
                break;
            case RoomStateMessage state:
                Write(w, state.Room);
                // Read back through Many with ReadMember, so the per-member order below must match
                // ReadMember.
                w.Write(state.Members.Length);
                foreach (RoomMember member in state.Members)
                {
                    w.Write(member.Member);
                    w.Write(member.Name);
                    w.Write(member.Ready);
                    Write(w, member.Choice);
                    // This goes after the choice because ReadMember sets Mods in an initializer,
                    // and that runs only after the constructor's arguments have been read.
                    w.Write(member.Mods);
                }
                break;
            case RoomClosedMessage closed:
                w.Write(closed.Reason);
                break;
            case SetReadyMessage ready:
                w.Write(ready.Ready);
                break;
            case LobbyChatMessage chat:
                w.Write(chat.From);
                w.Write(chat.Text);
                break;
            case GameStartingMessage starting:
                w.Write(starting.Host);
                w.Write(starting.Tickets.Length);
                // Each ticket is an int and then a string, in the order of the lambda Read builds
                // RelayTicket with.
                foreach (RelayTicket ticket in starting.Tickets)
                {
                    w.Write(ticket.Member);
                    w.Write(ticket.Token);
                }
                break;
            case RelayHelloMessage relay:
                // Read back as ReadString and then ReadBoolean.
                w.Write(relay.Token);
                w.Write(relay.Host);
                break;
            case RoomSettingsMessage settings:
                Write(w, settings.Settings);
                break;
            case SeatChoiceMessage choice:
                Write(w, choice.Choice);
                break;
            case ModSetMessage set:
                w.Write(set.Mods);
                break;
            case ModRequestMessage request:
                w.Write(request.Key);
                break;
            case ModChunkMessage chunk:
                w.Write(chunk.Key);
                // Total and Offset are read back as two 64-bit values.
                w.Write(chunk.Total);
                w.Write(chunk.Offset);
                // BinaryWriter.Write(byte[]) writes no length of its own, so this prefix is what
                // Bytes reads to know how many bytes follow. The reader refuses more than
                // ModChunkMessage.MaxData.
                w.Write(chunk.Data.Length);
                w.Write(chunk.Data);
                break;
            // The three that carry nothing: RoomListRequest, LeaveRoom, StartGame.
        }
    }

    /// <summary>The message of a lobby type, or null when the type is none of the lobby's.</summary>
    public static NetMessage? Read(MessageType type, BinaryReader r) => type switch
    {
        MessageType.LobbyHello => new LobbyHelloMessage(r.ReadInt32(), r.ReadString(), r.ReadString()),
        MessageType.LobbyWelcome => new LobbyWelcomeMessage(r.ReadInt32()),
        MessageType.RoomListRequest => new RoomListRequestMessage(),
        MessageType.RoomList => new RoomListMessage(Many(r, ReadRoom)),
        MessageType.CreateRoom => new CreateRoomMessage(r.ReadString(), r.ReadString(), r.ReadInt32()),
        MessageType.JoinRoom => new JoinRoomMessage(r.ReadInt32(), r.ReadBoolean() ? r.ReadString() : null),
        MessageType.LeaveRoom => new LeaveRoomMessage(),
        MessageType.RoomState => new RoomStateMessage(ReadRoom(r), Many(r, ReadMember)),
        MessageType.RoomClosed => new RoomClosedMessage(r.ReadString()),
        MessageType.SetReady => new SetReadyMessage(r.ReadBoolean()),
        MessageType.LobbyChat => new LobbyChatMessage(r.ReadString(), r.ReadString()),
        MessageType.StartGame => new StartGameMessage(),
        MessageType.GameStarting => new GameStartingMessage(r.ReadInt32(), Many(r, t => new RelayTicket(t.ReadInt32(), t.ReadString()))),
        MessageType.RelayHello => new RelayHelloMessage(r.ReadString(), r.ReadBoolean()),
        MessageType.RoomSettings => new RoomSettingsMessage(ReadSettings(r)),
        MessageType.SeatChoice => new SeatChoiceMessage(ReadChoice(r)),
        MessageType.ModSet => new ModSetMessage(r.ReadString()),
        MessageType.ModRequest => new ModRequestMessage(r.ReadString()),
        MessageType.ModChunk => new ModChunkMessage(r.ReadString(), r.ReadInt64(), r.ReadInt64(), Bytes(r, ModChunkMessage.MaxData)),
        _ => null,
    };

    /// <summary>
    /// The field order matches the constructor arguments in ReadRoom, with the settings last.
    /// </summary>
    private static void Write(BinaryWriter w, RoomInfo room)
    {
        w.Write(room.Id);
        w.Write(room.Name);
        w.Write(room.Host);
        w.Write(room.Players);
        w.Write(room.MaxPlayers);
        w.Write(room.Locked);
        w.Write(room.InGame);
        w.Write(room.Mods);
        Write(w, room.Settings);
    }

    /// <summary>
    /// Three ints, read back by ReadSettings in the same order.
    /// </summary>
    private static void Write(BinaryWriter w, RoomSettings settings)
    {
        w.Write(settings.Stars);
        w.Write(settings.Opponents);
        w.Write(settings.Difficulty);
    }

    private static void Write(BinaryWriter w, SeatChoice choice)
    {
        w.Write(choice.Species);
        w.Write(choice.Flag);
        w.Write(choice.Color);
        // -1 stands for no custom row, as against an empty one.
        w.Write(choice.Custom?.Length ?? -1);
        // The bytes go raw after their length. ReadChoice refuses a length past
        // SeatChoice.MaxCustom.
        if (choice.Custom is not null) w.Write(choice.Custom);
    }

    /// <summary>
    /// C# evaluates arguments left to right, so the reads happen in the order the fields were
    /// written.
    /// </summary>
    private static RoomInfo ReadRoom(BinaryReader r) => new(r.ReadInt32(), r.ReadString(), r.ReadString(), r.ReadInt32(),
        r.ReadInt32(), r.ReadBoolean(), r.ReadBoolean(), r.ReadString(), ReadSettings(r));

    private static RoomSettings ReadSettings(BinaryReader r) => new(r.ReadInt32(), r.ReadInt32(), r.ReadInt32());

    private static RoomMember ReadMember(BinaryReader r) =>
        new(r.ReadInt32(), r.ReadString(), r.ReadBoolean(), ReadChoice(r)) { Mods = r.ReadString() };

    private static SeatChoice ReadChoice(BinaryReader r)
    {
        int species = r.ReadInt32(), flag = r.ReadInt32(), color = r.ReadInt32();
        // A length of -1 gives null, 0 gives an empty array, and 3 reads three bytes. Any negative
        // length counts as no custom row.
        byte[]? custom = r.ReadInt32() is var length and >= 0 ? Exactly(r, length, SeatChoice.MaxCustom) : null;
        return new SeatChoice(species, flag, color, custom);
    }

    /// <summary>
    /// Reads an int length prefix, then takes exactly that many bytes under the cap.
    /// </summary>
    private static byte[] Bytes(BinaryReader r, int max) => Exactly(r, r.ReadInt32(), max);

    /// <summary>A length past the cap, or past what the body still holds, is refused before it is allocated.</summary>
    private static byte[] Exactly(BinaryReader r, int length, int max)
    {
        // With a cap of 10, a length of 11 or of -2 throws before any buffer is made.
        if (length < 0 || length > max) throw new InvalidDataException(NetText.MessageTooLarge);
        // ReadBytes returns a shorter array at the end of the stream instead of throwing, so the
        // length check on the next line is what detects a body cut short.
        byte[] bytes = r.ReadBytes(length);
        if (bytes.Length != length) throw new EndOfStreamException();
        return bytes;
    }

    /// <summary>
    /// Every element takes at least one byte, so a count past the bytes left is refused before the array is
    /// made.
    /// </summary>
    private static T[] Many<T>(BinaryReader r, Func<BinaryReader, T> one)
    {
        int count = r.ReadInt32();
        // Example: a count of 10 with 4 bytes left is refused. This reads BaseStream.Length and
        // Position, so the reader must sit on a stream that supports both.
        if (count < 0 || count > r.BaseStream.Length - r.BaseStream.Position) throw new InvalidDataException(NetText.MessageTooLarge);
        T[] all = new T[count];
        for (int i = 0; i < count; i++) all[i] = one(r);
        return all;
    }
}
