namespace PellaDex.Sim;

/// <summary>
/// What matters, to the shell, in one step of the game.
/// </summary>
[Flags]
public enum StepEvents
{
    /// <summary>
    /// Each value is its own bit, so one step can report several at once; test with HasFlag or
    /// &amp;, not ==. Trade and treaty offers are separate bits.
    /// </summary>
    None = 0,
    /// <summary>The game is to be autosaved.</summary>
    Autosave = 1 << 0,
    /// <summary>The human player is victorious.</summary>
    Victory = 1 << 1,
    /// <summary>The human player is defeated.</summary>
    Defeat = 1 << 2,
    /// <summary>Another player was eliminated.</summary>
    PlayerEliminated = 1 << 3,
    /// <summary>A treaty has been offered.</summary>
    TreatyOffered = 1 << 4,
    /// <summary>A war has been declared on the human player.</summary>
    WarDeclared = 1 << 5,
    /// <summary>The game has history to record for this turn.</summary>
    HistoryRecorded = 1 << 6,
    /// <summary>An agent reported the outcome of an operation.</summary>
    EspionageReport = 1 << 7,
    /// <summary>An offer of trade is waiting for a decision.</summary>
    TradeOffered = 1 << 8,
    /// <summary>An offer of trade was answered, this turn.</summary>
    TradeAnswered = 1 << 9,
}
