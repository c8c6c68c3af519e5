namespace PellaDex.Ui;

/// <summary>The picture sets the screens draw from.</summary>
public enum ImageSet
{
    /// <summary>
    /// Members number from 0, so inserting one shifts every set after it.
    /// </summary>
    Main,
    Universe,
    Planets,
    Combat,
    Ships,
    Infra,
    Advisors,
    Tech,
    Empire,
    Surface,
}
