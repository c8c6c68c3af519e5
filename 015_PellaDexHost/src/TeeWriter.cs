namespace PellaDex.Host;

/// <summary>
/// Writes to two writers at once; a failure of the second never reaches the caller.
/// </summary>
internal sealed class TeeWriter : TextWriter
{
    private TextWriter first;
    private TextWriter second;

    /// <summary>
    /// One lock covers both writers, so text from different threads reaches both in the same order.
    /// </summary>
    private readonly object _gate = new();

    public TeeWriter(TextWriter first, TextWriter second)
    {
        this.first = first;
        this.second = second;
    }

    /// <summary>
    /// The first writer's encoding is reported even if the second uses another.
    /// </summary>
    public override System.Text.Encoding Encoding => first.Encoding;

    public override void Write(char value)
    {
        lock (_gate)
        {
            // Failures of the first writer reach the caller; only the second is guarded.
            first.Write(value);
            Second(w => w.Write(value));
        }
    }

    public override void Write(string? value)
    {
        lock (_gate)
        {
            first.Write(value);
            Second(w => w.Write(value));
        }
    }

    public override void WriteLine(string? value)
    {
        lock (_gate)
        {
            first.WriteLine(value);
            Second(w => w.WriteLine(value));
        }
    }

    public override void Flush()
    {
        lock (_gate)
        {
            first.Flush();
            Second(w => w.Flush());
        }
    }

    private void Second(Action<TextWriter> write)
    {
        try
        {
            // Only IO and disposal errors are swallowed; any other exception from the second
            // writer still propagates.
            write(second);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            // The copy is only an extra: a copy that will not take must not stop the game.
        }
    }
}
