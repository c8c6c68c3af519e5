namespace PellaDex.Ui;

/// <summary>
/// A message from a widget to its owner: <see cref="Within"/> and <see cref="Left"/>, the mouse's
/// region tests; and <see cref="HotSpotPressed"/> / <see cref="HotSpotReleased"/>, the button messages.
/// </summary>
/// <param name="Message">The message itself.</param>
/// <param name="Value">The mouse's coordinate, or the hot spot's id.</param>
public readonly record struct UiMessage(int Message, int Value)
{
    /// <summary>
    /// These numbers share one switch with view ids, as UpgradePopup.Handle shows. A new message
    /// must not take a number a view or control id uses.
    /// </summary>
    public const int Within = 3001;
    public const int Left = 3002;

    /// <summary>Value is the hot spot's id.</summary>
    public const int HotSpotPressed = 3007;

    /// <summary>A hot spot ends: a press and its release, or a release with the press elsewhere.</summary>
    public const int HotSpotReleased = 3008;

    /// <summary>An edit field changed: Value is its caption's view id.</summary>
    public const int TextChanged = 1106;

    /// <summary>An edit field finished: ENTER was pressed in it, or it lost the keyboard to another
    /// field. Value is its caption's view id.</summary>
    public const int TextDone = 1107;
}
