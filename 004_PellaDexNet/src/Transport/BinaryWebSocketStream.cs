using System.Net.WebSockets;

namespace PellaDex.Net.Transport;

/// <summary>
/// Makes one WebSocket look like the byte stream PellaDex.Net.Transport reads and writes, so the same framing
/// and the same peer code serve a WebSocket connection as serve a plain TCP game. Every write goes out as one
/// binary message; a read may return part of a message, because the framing above already knows how long
/// every message is.
/// </summary>
public sealed class BinaryWebSocketStream : Stream
{
    private readonly WebSocket _socket;
    private readonly Lock _writing = new();
    private bool _disposed;

    public BinaryWebSocketStream(WebSocket socket) => _socket = socket;

    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override bool CanTimeout => true;
    public override int ReadTimeout { get; set; } = -1;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    /// <summary>
    /// A zero-length read returns 0 at once without touching the socket.
    /// </summary>
    public override int Read(Span<byte> buffer)
    {
        if (buffer.Length == 0) return 0;
        // A fresh array is needed because ReceiveAsync cannot take a stack span. It holds at most
        // buffer.Length, so the rest of a longer message stays in the socket for the next Read.
        byte[] frame = new byte[buffer.Length];
        while (true)
        {
            WebSocketReceiveResult result;
            try
            {
                using CancellationTokenSource cancel = ReadTimeout == -1 ? new() : new(ReadTimeout);
                result = _socket.ReceiveAsync(frame, cancel.Token).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or OperationCanceledException)
            {
                // Stream callers expect IOException, so socket errors, disposal and timeouts all
                // surface as one.
                throw new IOException(ex.Message, ex);
            }
            // A close frame reads as end of stream, the same 0 a closed TCP stream returns.
            if (result.MessageType == WebSocketMessageType.Close) return 0;
            // An empty data frame is skipped, since returning 0 here would look like end of
            // stream.
            if (result.Count == 0) continue;
            frame.AsSpan(0, result.Count).CopyTo(buffer);
            return result.Count;
        }
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        // Copied because the span cannot be held across SendAsync.
        byte[] data = buffer.ToArray();
        using Lock.Scope scope = _writing.EnterScope();
        try
        {
            _socket.SendAsync(data, WebSocketMessageType.Binary, endOfMessage: true, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or OperationCanceledException)
        {
            throw new IOException(ex.Message, ex);
        }
    }

    /// <summary>
    /// There is nothing to flush, because every Write has already sent its message.
    /// </summary>
    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            _disposed = true;
            try
            {
                // Only this side is closed, and the wait lasts at most one second, so disposal
                // never hangs on a peer that has stopped answering.
                if (_socket.State == WebSocketState.Open)
                    _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).Wait(1000);
            }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or AggregateException or OperationCanceledException)
            {
                // The other end has already gone; there is nothing left to say.
            }
            _socket.Dispose();
        }
        base.Dispose(disposing);
    }
}
