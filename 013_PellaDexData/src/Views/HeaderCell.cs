/*
 * Text, position, size and drawing settings for one cell of a header bar.
 */
namespace PellaDex.Data.Views;

public sealed record HeaderCell(
    TextRef Text,
    byte    Align,
    int     Left,
    int     Top,
    int     Width,
    int     Height,
    byte    Flag,
    int     Code,
    byte    Font,
    byte    Style,
    byte    SelectedColor,
    byte    Color
);
