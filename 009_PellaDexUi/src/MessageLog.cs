using PellaDex.Sim;

namespace PellaDex.Ui;

/// <summary>
/// The bulletin's message queue and history.
/// </summary>
/// <remarks>
/// Newest first in <see cref="History"/>, 150 entries.
/// </remarks>
public sealed class MessageLog
{
  /// <summary>
  /// A fixed array: slots not yet filled, and every slot after ClearHistory, hold null.
  /// </summary>
  public const int HistorySize = 150;

  /// <summary>Turn over, next message.</summary>
  private const int AdvancePeriod = 3000;

  /// <summary>
  /// The blink period. With <see cref="Blinks"/>, 9, a new message is
  /// highlighted for 2.25 s.
  /// </summary>
  private const int BlinkPeriod = 250;

  /// <summary>
  /// Nine blinks of 250 ms each give 9 × 250 = 2250 ms of highlight.
  /// </summary>
  private const int Blinks = 9;

  private long _lastBlink;

  public IReadOnlyList<UiNotice> History => _history;

  /// <summary>
  /// Null before the first message is shown and after ClearHistory.
  /// </summary>
  public UiNotice Current => _history[0];

  /// <summary>Messages waiting behind <see cref="Current"/>.</summary>
  public int Queued => _queue.Count;

  /// <summary>The messages waiting behind <see cref="Current"/>, in the order they will be shown.</summary>
  public IEnumerable<UiNotice> Waiting => _queue;

  /// <summary>
  /// True while the report line is highlighted, so it is drawn inverted.
  /// </summary>
  public bool Blinking { get; private set; }

  /// <summary>
  /// Blinks counted so far; <see cref="Blinking"/> ends when this reaches
  /// <see cref="Blinks"/>.
  /// </summary>
  public int BlinkCount { get; private set; }

  /// <summary>
  /// Queues a message. A transient message, or any message while a transient
  /// is showing, is shown at once rather than waiting for the 3 second timer.
  /// </summary>
  public void Add(UiNotice notice, long now)
  {
    _queue.Enqueue(notice);
    // Showing a message at once does not restart the 3 second timer, so the next rotation can
    // follow sooner.
    if (notice.Transient || Current is { Transient: true }) Advance(now);
  }

  /// <summary>Shows the oldest queued message.</summary>
  private bool Advance(long now)
  {
    // With nothing queued, the current message stays and false is returned.
    if (!_queue.TryDequeue(out UiNotice? next)) return false;
    // The displaced message is pushed down the history, dropping the oldest,
    // unless it was a transient, which leaves the history untouched.
    if (Current is { Transient: false })
      Array.Copy(_history, 0, _history, 1, HistorySize - 1);
    // When nothing was shifted, a transient or empty slot 0 is simply overwritten.
    _history[0] = next;
    // BlinkCount is not reset here, so a message shown mid-blink continues the count already
    // reached.
    if (!next.Transient)
    {
      Blinking = true;
      _lastBlink = now;
    }
    return true;
  }

  /// <summary>
  /// Drives the bulletin on the shared millisecond clock (turn over, 3 s).
  /// Called every screen tick, including while a menu is open, so messages
  /// keep rotating behind a dialog.
  /// </summary>
  public void Tick(long now)
  {
    // The first tick only starts the timer, so nothing rotates until 3 s later.
    if (_lastAdvance < 0) _lastAdvance = now;
    if (Blinking && now - _lastBlink >= BlinkPeriod)
    {
      _lastBlink = now;
      if (++BlinkCount >= Blinks)
      {
        BlinkCount = 0;
        Blinking = false;
      }
    }
    if (now - _lastAdvance >= AdvancePeriod)
    {
      _lastAdvance = now;
      // An empty queue also ends any highlight early.
      if (!Advance(now)) Blinking = false;
    }
  }

  /// <summary>"Clear Panel".</summary>
  public void ClearHistory()
  {
    // Slot 0 is cleared too, so Current is null afterwards; queued messages are kept.
    Array.Clear(_history);
    BlinkCount = 0;
    Blinking = false;
  }

  private readonly Queue<UiNotice> _queue = new();
  private readonly UiNotice[] _history = new UiNotice[HistorySize];
  private long _lastAdvance = -1;
}
