namespace PellaDex.Ui.Forms;

/// <summary>The steps of an update.</summary>
internal enum UpdateStage
{
    /// <summary>
    /// Offer is 0, so an unset stage reads as Offer.
    /// </summary>
    Offer = 0,
    Working = 1,
    Done = 2,
    Restart = 3,
}
