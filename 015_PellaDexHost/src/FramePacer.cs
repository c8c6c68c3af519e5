namespace PellaDex.Host;

/// <summary>Sleeps out each frame's remainder against the target interval — deadlines of
/// their own, never accumulated, so the rate holds without steps.</summary>
internal sealed class FramePacer
{
    readonly Func<ulong> _nanoseconds;
    readonly Action<ulong> _sleep;
    ulong _deadline;
    ulong _last;

    public FramePacer(Func<ulong> nanoseconds, Action<ulong> sleep)
    {
        _nanoseconds = nanoseconds;
        _sleep = sleep;
    }

    /// <summary>60 per second, the renderer's rate.</summary>
    public ulong Period { get; set; } = 16_666_666;

    /// <summary>The interval since the last frame's end in milliseconds, with its sleep-out
    /// included — for the game's FPS line.</summary>
    public double LastFrameMs { get; private set; }

    /// <summary>Set the rate in frames per second, clamped to 24 to 500.</summary>
    public void SetRate(float hertz) => Period = (ulong)(1_000_000_000 / Math.Clamp(hertz, 24, 500));

    /// <summary>Sleep out the remainder, or restart the count when behind by a period or
    /// more (a stall). A frame that already waited on the display refresh for most of a
    /// period gets no sleep of its own: the deadline restarts from its end.</summary>
    public void EndFrame(bool vsynced = false)
    {
        var now = _nanoseconds();
        // There is no previous frame end on the first frame (_last is 0). At 60 per second, three
        // quarters of a period is 12_499_999 ns.
        if (vsynced && _last != 0 && now - _last >= Period * 3 / 4)
        {
            // The next frame gets a full period counted from here.
            _deadline = now;
            LastFrameMs = (now - _last) / 1_000_000.0;
            _last = now;
            return;
        }
        // On the first frame, or when more than a period late, the count restarts from now, so
        // missed time is dropped rather than caught up with short frames. Otherwise the deadline
        // moves by exactly one period, so oversleep does not add up. Example: a deadline of 100 ms
        // with now at 110 gives 116.67 ms.
        _deadline = _deadline == 0 || now > _deadline + Period ? now + Period : _deadline + Period;
        if (_deadline > now)
            _sleep(_deadline - now);
        // The clock is read again so LastFrameMs includes any oversleep.
        var after = _nanoseconds();
        LastFrameMs = _last == 0 ? 0 : (after - _last) / 1_000_000.0;
        _last = after;
    }
}
