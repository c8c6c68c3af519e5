namespace PellaDex.Net.Messages;

/// <summary>
/// Why a connection is being closed by the host rather than by its own player.
/// </summary>
public enum LeaveReason
{
    /// <summary>
    /// Numbered from 1, so a default value of 0 names no reason.
    /// </summary>
    LostSync = 1,
    TimedOut = 2,
    Left = 3
}
