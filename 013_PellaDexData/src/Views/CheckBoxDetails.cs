namespace PellaDex.Data.Views;

/// <summary>
/// Widget-specific state for a two-colour checkbox.
/// </summary>
public sealed record CheckBoxDetails(
    TextRef Text,
    byte    Style,
    byte    Font,
    byte    Color,
    byte    CheckedColor,
    byte    Align,
    int     Picture,
    int     Sound
) : WidgetDetails;
