using PellaDex.Data.Views;

namespace PellaDex.Ui;

/// <summary>The view classes a window gives a place of their own: the window that sets its children's
/// origin, and the text field whose text wraps.</summary>
public static class ControlId
{
    public const int Window = ViewReader.WindowClass;
    /// <summary>The message field whose style is held in bytes; the Int32-styled 8028 is a single line.</summary>
    public const int WrappedMessage = 8024;
}
