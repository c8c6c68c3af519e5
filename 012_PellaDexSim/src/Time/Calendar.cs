namespace PellaDex.Sim.Time;

/// <summary>
/// The strategic calendar: years of 100 steps, opening in the year 2100.
/// </summary>
public sealed class Calendar {
  public const int FirstYear = 2100;
  public const int StepsPerYear = 100;

  public int Step { get; private set; }
  /// <summary>
  /// A new calendar reads step 0 of 2100.
  /// </summary>
  public int Year { get; private set; } = FirstYear;

  /// <summary>Restores a saved year and step.</summary>
  internal void Restore(int year, int step) {
    Year = year;
    Step = step;
  }

  /// <summary>
  /// Advances one step, rolling over into the next year.
  /// </summary>
  internal void Advance() {
    // Each call is one step, and a year takes 100 calls.
    Step++;
    // Step 99 of 2100 advances to step 0 of 2101.
    if (Step == StepsPerYear) {
      Step = 0;
      Year++;
    }
  }

  /// <summary>Folds the calendar position into <paramref name="hash"/>, year then step.</summary>
  public void AddTo(StateHash hash) => hash.Add(Year).Add(Step);
}
