using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using PellaDex.Net.Messages;
using PellaDex.Net.Transport;
using PellaDex.Net.Wire;

namespace PellaDex.Net;

/// <summary>
/// One line to the other end, in messages. A thread of its own reads frames into a queue, so whoever owns
/// the connection only ever takes what has arrived and never waits on the line.
/// </summary>
public sealed class Connection : IDisposable
{
    /// <summary>How long a closing line waits, in milliseconds, for the other end to hang up first.</summary>
    private const int Linger = 2000;

    private readonly Stream _stream;
    private readonly TcpClient? _client;
    private readonly ConcurrentQueue<NetMessage> _inbox = new();
    private readonly Lock _writing = new();
    private volatile bool _ended;
    private volatile bool _disposed;
    private int _closed;

    public Connection(Stream stream) : this(stream, null, null)
    {
    }

    /// <summary>
    /// A line whose first message was already read off it by whoever sorted the arrival; that message comes
    /// out first.
    /// </summary>
    public Connection(Stream stream, TcpClient? client, NetMessage? first)
    {
        _stream = stream;
        _client = client;
        if (first is not null) _inbox.Enqueue(first);
        new Thread(ReadLoop) { IsBackground = true, Name = "PellaDex connection" }.Start();
    }

    /// <summary>A player who dialled the host's own port.</summary>
    public static Connection Accept(TcpClient client)
    {
        client.NoDelay = true;
        return new Connection(client.GetStream(), client, null);
    }

    /// <summary>
    /// True once the line has ended and everything that came before the end has been taken, or once this
    /// side let go of it.
    /// </summary>
    public bool Closed => _disposed || (_ended && _inbox.IsEmpty);

    /// <summary>What broke the line; null while it holds, and when either end closed it cleanly.</summary>
    public Exception? Error { get; private set; }

    /// <summary>Sends one message. A line that has gone takes it silently: <see cref="Closed"/> tells.</summary>
    public void Send(NetMessage message)
    {
        (MessageType type, byte[] body) = MessageCodec.Encode(message);
        using Lock.Scope scope = _writing.EnterScope();
        if (_disposed || _ended) return;
        try
        {
            Frames.Write(_stream, type, body);
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
        {
            Error ??= e;
            _ended = true;
            Close();
        }
    }

    /// <summary>The next message that arrived, without waiting for one.</summary>
    public bool TryReceive([MaybeNullWhen(false)] out NetMessage message) => _inbox.TryDequeue(out message);

    /// <summary>
    /// Lets go of the line. A TCP line only stops sending at once, so what was just sent (a refusal, say)
    /// still arrives; the socket closes when the other end hangs up or after <see cref="Linger"/>.
    /// </summary>
    public void Dispose()
    {
        using (_writing.EnterScope())
        {
            if (_disposed) return;
            _disposed = true;
        }

        Socket? socket = _stream is BinaryWebSocketStream ? null : _client?.Client ?? (_stream as NetworkStream)?.Socket;
        if (socket is null)
        {
            Close();
            return;
        }

        try
        {
            socket.Shutdown(SocketShutdown.Send);
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException)
        {
        }
        Task.Delay(Linger).ContinueWith(_ => Close());
    }

    private void ReadLoop()
    {
        try
        {
            while (Frames.Read(_stream) is { } frame) _inbox.Enqueue(MessageCodec.Decode(frame.Type, frame.Payload));
        }
        catch (Exception e)
        {
            // A line this side closed breaks its own read; that is no fault of the line's.
            if (!_disposed) Error ??= e;
        }

        _ended = true;
        Close();
    }

    private void Close()
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        _stream.Dispose();
        _client?.Dispose();
    }
}
