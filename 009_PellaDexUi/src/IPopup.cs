namespace PellaDex.Ui;

/// <summary>
/// A pop-up shown over a screen.
/// </summary>
public interface IPopup
{
    PellaDex.Ui.ViewWindow Window { get; }
    bool Handle(PellaDex.Ui.UiMessage message);
    /// <summary>
    /// Special keys arrive here, apart from the messages Handle takes.
    /// </summary>
    bool Key(PellaDex.Ui.UiKey key);
}
