namespace PellaDex.Ui;

/// <summary>The work an entry screen hands to the host.</summary>
public enum HostRequestKind
{
    /// <summary>
    /// Members number from 0 in order, so inserting one renumbers those after it.
    /// </summary>
    Quit,
    PlayMovie,
    /// <summary>New game.</summary>
    StartGame,
    StartNetworkGame,
    CheckForUpdates,
    Update,
    CancelUpdate,
    RestartForUpdate,
}
