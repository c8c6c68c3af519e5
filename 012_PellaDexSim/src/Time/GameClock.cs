namespace PellaDex.Sim.Time;

/// <summary>
/// The game clock and the speed ladder: the speed sets the interval between strategic ticks.
/// </summary>
public sealed class GameClock {
  /// <summary>The default speed, the fourth rung of the ladder.</summary>
  public const int DefaultSpeed = 3;

  /// <summary>
  /// The interval between combat rounds, which run on a timeline of their own.
  /// </summary>
  public const int CombatInterval = 40;

  /// <summary>
  /// The interval between tasks, indexed by speed and in milliseconds. Rungs 1 and 2
  /// share a value.
  /// </summary>
  private static readonly int?[] s_intervals = [600, 450, 450, 150, 75, 38, 13];

  private long _lastStrategic;
  private long _lastCombat;

  /// <summary>The clock starts at the default speed and both its timelines start now.</summary>
  public GameClock(long now) {
    _lastStrategic = now;
    _lastCombat = now;
    // Interval and Speed are 0 until this runs. Afterwards the clock sits at speed 3 with a 150 ms
    // interval.
    SetSpeed(DefaultSpeed);
  }

  /// <summary>The interval between tasks, in milliseconds.</summary>
  public int Interval { get; private set; }

  /// <summary>The speed, 0 (slowest) to 6 (fastest).</summary>
  public int Speed { get; private set; }

  /// <summary>Whether the game is paused.</summary>
  public bool Paused { get; set; }

  /// <summary>Whether a combat is running.</summary>
  public bool InCombat { get; set; }

  /// <summary>
  /// Whether speed 0 holds the simulation rather than running it at the slowest interval.
  /// </summary>
  public bool ZeroPauses { get; set; }

  /// <summary>Whether the simulation is held, by pause or by a hard-pause speed.</summary>
  public bool Held => Paused || (ZeroPauses && Speed == 0);

  /// <summary>A pending single step.</summary>
  public bool StepNow { get; set; }

  /// <summary>
  /// Whether a step is due at <paramref name="now"/>, in milliseconds. A pending single step is due
  /// at once, even while held; otherwise nothing is due while held, and a step is due once the
  /// interval of the running timeline has passed: the combat one during a combat, the strategic one
  /// else. A step taken restarts its timeline from now, so a late poll brings no burst of steps.
  /// </summary>
  public bool Poll(long now) {
    if (StepNow) {
      StepNow = false;
      _lastStrategic = now;
      return true;
    }
    if (Held) {
      return false;
    }
    if (InCombat) {
      if (now - _lastCombat < CombatInterval) {
        return false;
      }
      _lastCombat = now;
      return true;
    }
    if (now - _lastStrategic < Interval) {
      return false;
    }
    _lastStrategic = now;
    return true;
  }

  /// <summary>Sets the speed. A value outside 0..6 leaves speed and interval unchanged.</summary>
  public void SetSpeed(int speed) {
    // The unsigned cast turns a negative speed into a huge value, so one compare rejects both
    // ends.
    if ((uint)speed < (uint)s_intervals.Length && s_intervals[speed] is int interval) {
      // Interval and Speed only change together, so Interval always matches the rung. Speed 0
      // keeps its 600 ms even while ZeroPauses holds it.
      Interval = interval;
      Speed = speed;
    }
  }
}
