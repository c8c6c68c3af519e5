namespace PellaDex.Sim.Time;

/// <summary>One recurring task with its period and the countdown to its next run.</summary>
public sealed class ScheduledTask(TaskKind kind, int period) {
  public TaskKind Kind { get; } = kind;
  public int Period { get; } = period;
  /// <summary>
  /// The countdown starts full, so a task first runs on its Period-th tick. StarSystems, with
  /// period 1, runs every tick.
  /// </summary>
  public int Countdown { get; internal set; } = period;
}

/// <summary>
/// The scheduler counts each task down once per tick and runs it when it reaches zero. The task is
/// reset when its run returns true and dropped when the run returns false.
/// </summary>
public sealed class Scheduler {
  private readonly List<ScheduledTask> _tasks;

  private Scheduler(List<ScheduledTask> tasks) => _tasks = tasks;

  /// <summary>The live tasks in registration order.</summary>
  public IReadOnlyList<ScheduledTask> Tasks => _tasks;

  /// <summary>The task set a new game registers, in order. A network game has no autosave, and the
  /// difficulty sets the computer player's period.</summary>
  public static Scheduler ForNewGame(int difficulty, bool networked) {
    var tasks = new List<ScheduledTask>();
    // Network games keep no autosave.
    if (!networked) {
      tasks.Add(new ScheduledTask(TaskKind.Autosave, 4000));
    }
    tasks.Add(new ScheduledTask(TaskKind.Empire, 40));
    tasks.Add(new ScheduledTask(TaskKind.Espionage, 40));
    tasks.Add(new ScheduledTask(TaskKind.Research, 40));
    tasks.Add(new ScheduledTask(TaskKind.Diplomacy, 200));
    tasks.Add(new ScheduledTask(TaskKind.Advisors, 2000));
    tasks.Add(new ScheduledTask(TaskKind.PlayerUpdate, 200));
    tasks.Add(new ScheduledTask(TaskKind.Calendar, 4));
    tasks.Add(new ScheduledTask(TaskKind.ComputerPlayer, ComputerPlayerPeriod(difficulty)));
    tasks.Add(new ScheduledTask(TaskKind.StarSystems, 1));
    return new Scheduler(tasks);
  }

  /// <summary>The period of a computer player's cycle for the difficulty: 1 gives 20, 2 gives 10, any other 5.</summary>
  public static int ComputerPlayerPeriod(int difficulty) => difficulty switch {
    1 => 20,
    2 => 10,
    _ => 5,
  };

  /// <summary>
  /// Counts every task down once and runs the ones at zero. Those whose <paramref name="run"/> returns
  /// true are reset, and the others are removed.
  /// </summary>
  internal void Tick(Func<TaskKind, bool> run) {
    for (int i = 0; i < _tasks.Count; i++) {
      ScheduledTask task = _tasks[i];
      task.Countdown--;
      if (task.Countdown == 0) {
        // Tasks run in registration order. Moving one in ForNewGame changes both the run order
        // within a tick and the hash.
        if (run(task.Kind)) {
          task.Countdown = task.Period;
        } else {
          // Stepping i back keeps the task that slides into this slot from being skipped this
          // tick.
          _tasks.RemoveAt(i);
          i--;
        }
      }
    }
  }

  /// <summary>Folds the live tasks and their countdowns into a hash in registration order.</summary>
  public void AddTo(StateHash hash) {
    // The count goes first, so lists of different lengths cannot run together into the same byte
    // stream.
    hash.Add(_tasks.Count);
    foreach (ScheduledTask task in _tasks) {
      hash.Add((int)task.Kind).Add(task.Countdown);
    }
  }
}
