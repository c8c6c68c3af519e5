/*
 * Lists the keys that form controls handle; TreeView reacts to the four arrows.
 */
using PellaDex.Forms.Layout;

namespace PellaDex.Forms.Input;

public enum FormKey
{
    Left, Right, Up, Down, Home, End, PageUp, PageDown, Backspace, Delete,
    Return, Tab, Escape, Space
}
