namespace PellaDex.Net.Transport;

/// <summary>
/// A stream that begins with bytes already taken off the wire and continues with the stream they were taken
/// from, so the part of an HTTP request that has been read can be handed to something else as though nothing
/// had been read at all.
/// </summary>
public sealed class PrefixedStream(byte[] prefix, Stream inner) : Stream
{
    /// <summary>
    /// Counts the prefix bytes handed out. Once it reaches prefix.Length, every read goes to inner.
    /// </summary>
    private int _taken;

    public override bool CanRead => true;
    public override bool CanWrite => inner.CanWrite;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override int ReadTimeout { get => inner.ReadTimeout; set => inner.ReadTimeout = value; }
    public override bool CanTimeout => inner.CanTimeout;

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        // A read never mixes prefix and inner bytes. Callers already accept short reads, and the
        // next call continues from inner.
        if (_taken < prefix.Length)
        {
            int from = Math.Min(buffer.Length, prefix.Length - _taken);
            prefix.AsSpan(_taken, from).CopyTo(buffer);
            _taken += from;
            return from;
        }
        return inner.Read(buffer);
    }

    /// <summary>
    /// Writes skip the prefix, which only replays what was read.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);

    public override void Write(ReadOnlySpan<byte> buffer) => inner.Write(buffer);

    public override void Flush() => inner.Flush();

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    /// <summary>
    /// Disposing this disposes inner, so whoever takes the PrefixedStream owns the connection.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }
}
