namespace PellaDex.Ui;

/// <summary>The special keys the screens handle.</summary>
public enum UiKey
{
    /// <summary>
    /// Values start at 1000. 1004, 1007 and 1008 are unused.
    /// </summary>
    Left = 1000,
    Right = 1001,
    Up = 1002,
    Down = 1003,
    Home = 1005,
    End = 1006,
    Backspace = 1009,
    Delete = 1010,
    Return = 1011,
    Tab = 1012,
    Escape = 1013,
}
