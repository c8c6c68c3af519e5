/*
 * Encode turns a message into a type tag and a body written field by field with a UTF-8
 * BinaryWriter, and Decode uses the tag to read those fields back in the same order. Messages not
 * handled here go to LobbyCodec, both for their type and for their fields. Reading an unknown type
 * throws InvalidDataException. Byte arrays carry a length prefix, and every length read from the
 * wire is checked before anything is allocated. Each case in Encode must stay in step with its
 * reader in Decode or ReadState, since nothing on the wire marks where one field ends.
 */
using PellaDex.Net.Messages;
using PellaDex.Net.State;

namespace PellaDex.Net.Wire;

/// <summary>
/// Writes one message of the multiplayer protocol, and reads one back, one field at a time, in the same order.
/// A message type this version does not know is refused when it is read.
/// </summary>
public static class MessageCodec
{
    public static (MessageType Type, byte[] Body) Encode(NetMessage message)
    {
        using MemoryStream body = new();
        // leaveOpen keeps the MemoryStream usable after the writer is disposed, and ending the
        // using block flushes the writer before body.ToArray runs.
        using (BinaryWriter w = new(body, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            switch (message)
            {
                case HelloMessage hello:
                    w.Write(hello.Protocol);
                    w.Write(hello.Name);
                    w.Write(hello.Mods);
                    break;
                case WelcomeMessage welcome:
                    w.Write(welcome.Player);
                    break;
                case RefusedMessage refused:
                    w.Write(refused.Reason);
                    break;
                case CommandMessage command:
                    Bytes(w, command.Command);
                    break;
                case StateMessage state:
                    // These seven fields must be written in exactly the order ReadState reads
                    // them, starting with the tick as a 64-bit value and the hash as an unsigned
                    // 64-bit value.
                    w.Write(state.Tick);
                    w.Write(state.Hash);
                    w.Write(state.Full);
                    w.Write(state.Length);
                    Bytes(w, state.Payload);
                    w.Write((int)state.Events);
                    w.Write(state.Notices.Length);
                    // A null Text goes out as an empty string, and Nonempty turns it back into
                    // null, so an empty text and no text arrive the same way.
                    foreach (NoticeData raised in state.Notices)
                    {
                        w.Write((int)raised.Kind);
                        w.Write(raised.Recipient);
                        w.Write(raised.Value);
                        w.Write(raised.Other);
                        w.Write(raised.Place);
                        w.Write(raised.Ship);
                        w.Write(raised.Count);
                        w.Write(raised.Named);
                        w.Write(raised.Text ?? "");
                    }
                    break;
                case SnapshotRequestMessage:
                    break;
                case ChatMessage chat:
                    w.Write(chat.From);
                    w.Write(chat.Text);
                    break;
                case SessionNewsMessage news:
                    w.Write((byte)news.Kind);
                    w.Write(news.Player);
                    w.Write(news.Value);
                    break;
                default:
                    // An unknown message is refused here, before LobbyCodec is asked to write any
                    // of its fields.
                    if (LobbyCodec.TypeOf(message) is null) throw new ArgumentException(message.GetType().Name, nameof(message));
                    LobbyCodec.Write(w, message);
                    break;
            }
        }
        // The tag travels beside the body rather than inside it, and Decode needs the same tag to
        // choose a reader.
        return (TypeOf(message), body.ToArray());
    }

    public static NetMessage Decode(MessageType type, byte[] body)
    {
        using BinaryReader r = new(new MemoryStream(body), System.Text.Encoding.UTF8);
        return type switch
        {
            MessageType.Hello => new HelloMessage(r.ReadInt32(), r.ReadString(), r.ReadString()),
            MessageType.Welcome => new WelcomeMessage(r.ReadInt32()),
            MessageType.Refused => new RefusedMessage(r.ReadString()),
            MessageType.Command => new CommandMessage(Bytes(r)),
            MessageType.State => ReadState(r),
            MessageType.SnapshotRequest => new SnapshotRequestMessage(),
            MessageType.Chat => new ChatMessage(r.ReadInt32(), r.ReadString()),
            MessageType.SessionNews => new SessionNewsMessage((SessionNews)r.ReadByte(), r.ReadInt32(), r.ReadInt32()),
            _ => LobbyCodec.Read(type, r) ?? throw new InvalidDataException("The other end sent a message this version does not know."),
        };
    }

    private static StateMessage ReadState(BinaryReader r)
    {
        long tick = r.ReadInt64();
        ulong hash = r.ReadUInt64();
        bool full = r.ReadBoolean();
        int length = r.ReadInt32();
        byte[] payload = Bytes(r);
        Sim.StepEvents events = (Sim.StepEvents)r.ReadInt32();
        int count = r.ReadInt32();
        // Each notice takes more than one byte, so a count larger than the bytes left cannot be
        // real. With 10 bytes remaining, a count of 1000 throws before a 1000-slot array is made.
        if (count < 0 || count > r.BaseStream.Length - r.BaseStream.Position) throw new InvalidDataException("A message from the other end was too large.");
        NoticeData[] notices = new NoticeData[count];
        for (int i = 0; i < notices.Length; i++)
            notices[i] = new NoticeData((Sim.NoticeKind)r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadBoolean()) { Text = Nonempty(r.ReadString()) };
        return new StateMessage(tick, hash, full, length, payload, events, notices);
    }

    /// <summary>
    /// Pairs with the empty string written for a missing Text.
    /// </summary>
    private static string? Nonempty(string text) => text.Length == 0 ? null : text;

    private static MessageType TypeOf(NetMessage message) => message switch
    {
        HelloMessage => MessageType.Hello,
        WelcomeMessage => MessageType.Welcome,
        RefusedMessage => MessageType.Refused,
        CommandMessage => MessageType.Command,
        StateMessage => MessageType.State,
        SnapshotRequestMessage => MessageType.SnapshotRequest,
        ChatMessage => MessageType.Chat,
        SessionNewsMessage => MessageType.SessionNews,
        _ => LobbyCodec.TypeOf(message) ?? throw new ArgumentException(message.GetType().Name, nameof(message)),
    };

    /// <summary>
    /// Writes an Int32 length followed by the raw bytes, so three bytes take seven on the wire.
    /// </summary>
    private static void Bytes(BinaryWriter w, byte[] bytes)
    {
        w.Write(bytes.Length);
        w.Write(bytes);
    }

    private static byte[] Bytes(BinaryReader r)
    {
        int length = r.ReadInt32();
        // A negative or oversized length is refused before any buffer of that size is allocated.
        if (length < 0 || length > NetProtocol.MaxMessage) throw new InvalidDataException("A message from the other end was too large.");
        return r.ReadBytes(length);
    }
}
