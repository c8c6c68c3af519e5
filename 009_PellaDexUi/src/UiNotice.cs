namespace PellaDex.Ui;

/// <summary>
/// A message a screen puts on the info strip, and lets the player act on.
/// </summary>
/// <param name="Text">The message's own text.</param>
/// <param name="Priority">A higher message shows before a lower one.</param>
/// <param name="Transient">True for a message that goes away with time.</param>
/// <param name="Action">What a left click does, for as long as the message is shown; null for a
/// message a click does nothing with.</param>
public sealed record UiNotice(string Text, int Priority, bool Transient, Action<UiApp>? Action = null);
