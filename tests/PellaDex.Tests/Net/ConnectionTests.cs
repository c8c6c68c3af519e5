using PellaDex.Net;
using PellaDex.Net.Messages;
using PellaDex.Net.Wire;
using static PellaDex.Tests.Net.LobbyProcess;

namespace PellaDex.Tests.Net;

public class ConnectionTests
{
    static MemoryStream Wire(params NetMessage[] messages)
    {
        MemoryStream wire = new();
        foreach (NetMessage message in messages)
        {
            (MessageType type, byte[] body) = MessageCodec.Encode(message);
            Frames.Write(wire, type, body);
        }
        return wire;
    }

    /// <summary>
    /// What arrived before the line ended still comes out, and only then is the line closed; an end
    /// between frames is a clean one, a frame longer than any message breaks the line.
    /// </summary>
    [Fact]
    public void MessagesBeforeTheEndComeOutAndAnOverlongFrameBreaksTheLine()
    {
        NetMessage[] sent = [new JoinRoomMessage(3, null), new JoinRoomMessage(4, "")];
        MemoryStream clean = Wire(sent);
        clean.Position = 0;
        using Connection line = new(clean);
        List<NetMessage> got = [];
        Until(() => { while (line.TryReceive(out NetMessage? m)) got.Add(m); return line.Closed; });
        Assert.Equal(sent, got);
        Assert.Null(line.Error);

        MemoryStream broken = Wire(new RefusedMessage("first"));
        broken.Write([0xFF, 0xFF, 0xFF, 0x7F, (byte)MessageType.Chat]);
        broken.Position = 0;
        using Connection bad = new(broken);
        NetMessage? first = null;
        Until(() => bad.TryReceive(out first));
        Assert.Equal(new RefusedMessage("first"), first);
        Until(() => bad.Closed);
        Assert.IsType<InvalidDataException>(bad.Error);
    }
}
