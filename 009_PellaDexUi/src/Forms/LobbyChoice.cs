namespace PellaDex.Ui.Forms;

/// <summary>The kind of lobby the player picked.</summary>
public enum LobbyChoice
{
    /// <summary>
    /// None is 0, so an unset choice reads as None.
    /// </summary>
    None = 0,
    Lan = 1,
    Public = 2,
    Private = 3,
}
