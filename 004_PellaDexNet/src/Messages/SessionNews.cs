namespace PellaDex.Net.Messages;

/// <summary>
/// What one thing a session broadcast tells everyone about.
/// </summary>
public enum SessionNews : byte
{
    /// <summary>
    /// Stored as a byte; 0 names no member, so a default value is none of these.
    /// </summary>
    SpeedChanged = 1,
    PlayerLeft = 2,
    PauseVoteOpened = 3,

    /// <summary>A player's vote on an open pause vote.</summary>
    PauseVoteCast = 4,

    PauseVoteClosed = 5
}
