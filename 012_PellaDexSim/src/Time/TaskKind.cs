namespace PellaDex.Sim.Time;

/// <summary>
/// A task's identification.
/// </summary>
public enum TaskKind
{
    /// <summary>
    /// Implicit values from 0; reordering members changes each task's number.
    /// </summary>
    Autosave,
    Empire,
    Espionage,
    Research,
    Diplomacy,
    Advisors,
    PlayerUpdate,
    Calendar,
    ComputerPlayer,
    StarSystems,
}
