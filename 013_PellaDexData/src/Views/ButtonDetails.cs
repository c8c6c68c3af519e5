namespace PellaDex.Data.Views;

/// <summary>
/// Widget-specific state for a push button (8002), or one with an icon animation (8039), which
/// alone carries the two Anim values.
/// </summary>
public sealed record ButtonDetails(
    byte Align,
    int Picture,
    TextRef Text,
    byte Font,
    byte Style,
    byte Color,
    byte PressedColor,
    byte DisabledColor,
    byte ShadowColor,
    byte Latching,
    int TextX,
    int TextY,
    int PressX,
    int PressY,
    int Sound,
    int? AnimFirstPicture,
    int? AnimFrames
) : WidgetDetails;
