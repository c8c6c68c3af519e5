/*
 * Edits one line of text. The state is Text, a Caret index and a selection that runs from
 * SelectionStart up to, but not including, SelectionEnd. Gaining or losing focus resets the caret,
 * and gaining focus selects everything. Mouse presses set a drag anchor, and keys or typed
 * characters edit the text, posting 1106 on each edit and 1107 on commit. Key and Typed force the
 * caret visible, and Tick then toggles it every 333 ms. Draw updates the horizontal scroll offset
 * that CharacterAt also reads, so hit-testing uses the offset from the last draw. A non-editable
 * field only draws its text wrapped.
 */
using PellaDex.Data.Text;
using PellaDex.Data.Views;
using PellaDex.Render;

namespace PellaDex.Ui.Widgets;

/// <summary>
/// Text field widget ("text"): keyboard-driven line editing with caret motion,
/// shift selection with Home/End, deletion, commit on Return or Tab and
/// double-click select-all; the insertion point blinks while the field has
/// focus. Typing honours the field's maximum length.
/// </summary>
public sealed class TextEditPane(ViewNode node, int left, int top, TextEditDetails details) : Pane(node, left, top)
{
    public TextEditDetails Details { get; } = details;

    /// <summary>Live contents.</summary>
    public string Text { get; set; } = "";

    public bool Focused { get; private set; }

    public int Caret { get; private set; }

    public int SelectionStart { get; private set; }

    public int SelectionEnd { get; private set; }

    private bool Editable => Details.Editable != 0;

    /// <summary>
    /// An empty selection is stored with both ends at 0, so equal ends mean nothing is selected.
    /// </summary>
    private bool HasSelection => SelectionEnd > SelectionStart;

    /// <summary>
    /// The fixed end of a mouse drag. MouseDown sets it and MouseMove spans from it to the caret.
    /// </summary>
    private int _anchor;
    /// <summary>
    /// Any key or typed character resets this with _caretOn, so the caret shows at once after
    /// input.
    /// </summary>
    private long _lastBlink;
    private bool _caretOn;
    /// <summary>
    /// How many pixels the text is shifted left. Draw writes it and CharacterAt adds it back.
    /// </summary>
    private int _scroll;

    /// <summary>The field accepts the window's keyboard focus.</summary>
    protected internal override bool TakesFocus => true;

    protected internal override void FocusChanged(bool focused, long now)
    {
        Focused = focused;
        // The caret goes to 0 on both focus gain and focus loss.
        Caret = 0;
        if (focused && Editable)
        {
            // The field opens with its contents selected.
            (SelectionStart, SelectionEnd) = (0, Text.Length);
        }
        else
        {
            SelectionStart = SelectionEnd = 0;
        }
        _caretOn = focused;
        _lastBlink = now;
    }

    protected internal override void MouseDown(int x, int y, int clicks)
    {
        if (!Focused || !Editable)
        {
            return;
        }
        if (clicks >= 2) // double-click selects all
        {
            (SelectionStart, SelectionEnd) = (0, Text.Length);
            return;
        }
        // A single click places both the caret and the anchor, and clears the selection.
        Caret = _anchor = CharacterAt(x);
        SelectionStart = SelectionEnd = 0;
    }

    protected internal override void MouseMove(int x, int y, long now)
    {
        if (Focused && Editable)
        {
            // With the anchor at 2, dragging to 5 selects 2..5; dragging back to 0 selects 0..2.
            Caret = CharacterAt(x);
            (SelectionStart, SelectionEnd) = (Math.Min(_anchor, Caret), Math.Max(_anchor, Caret));
        }
    }

    /// <summary>Nearest character boundary at a window x coordinate.</summary>
    private int CharacterAt(int x)
    {
        // Converts the window x into pixels along the unscrolled text.
        int textX = x - Left + _scroll;
        for (int i = 1; i <= Text.Length; i++)
        {
            // Finds the first prefix wider than x and returns the index just before it. With
            // prefix widths 6, 12 and 18 and x at 14, the result is 2. A point past the end
            // returns Text.Length.
            if (Font.Measure(Text[..i], Details.Style) > textX)
            {
                return i - 1;
            }
        }
        return Text.Length;
    }

    protected internal override void Key(UiKey key, bool shift, long now)
    {
        if (!Enabled || !Editable)
        {
            return;
        }
        _caretOn = true;
        _lastBlink = now;
        switch (key)
        {
            case UiKey.Left:
            case UiKey.Right:
            case UiKey.Home:
            case UiKey.End:
                // The caret position before the move, used to find which end of the selection
                // stays fixed.
                int fixedEnd = Caret;
                Caret = key switch
                {
                    UiKey.Left => Math.Max(0, Caret - 1),
                    UiKey.Right => Math.Min(Text.Length, Caret + 1),
                    UiKey.Home => 0,
                    _ => Text.Length
                };
                if (shift)
                {
                    // The selection end opposite the old caret stays fixed. For example, with 2..5
                    // and the caret at 5, Shift+Left gives 2..4. With no selection the old caret
                    // is the anchor, so a caret at 3 plus Shift+Home gives 0..3.
                    int anchor = HasSelection ? (fixedEnd == SelectionStart ? SelectionEnd : SelectionStart) : fixedEnd;
                    (SelectionStart, SelectionEnd) = (Math.Min(anchor, Caret), Math.Max(anchor, Caret));
                }
                else
                {
                    // Moving without Shift drops the selection.
                    SelectionStart = SelectionEnd = 0;
                }
                break;
            case UiKey.Backspace:
            case UiKey.Delete:
                if (HasSelection)
                {
                    // With a selection, either key removes the selected span.
                    DeleteSelection();
                }
                else if (key == UiKey.Backspace && Caret > 0)
                {
                    // Backspace removes the character before the caret and moves the caret back.
                    // Delete removes the character at the caret and leaves the caret in place.
                    Text = Text.Remove(Caret - 1, 1);
                    Caret--;
                }
                else if (key == UiKey.Delete && Caret < Text.Length)
                {
                    Text = Text.Remove(Caret, 1);
                }
                // Posted after Backspace or Delete even when the caret was at the edge and no
                // character was removed.
                Post(1106, Id);
                break;
            case UiKey.Return:
            case UiKey.Tab:
                // Commit is posted before focus is cleared. If the pane has no Window, focus stays
                // where it is.
                Post(1107, Id);
                Window?.SetFocus(null, now);
                break;
        }
    }

    protected internal override void Typed(char c, long now)
    {
        // Control characters and characters with no Windows-1252 byte are dropped without any
        // message.
        if (!Enabled || !Editable || c < ' ' || Windows1252Code(c) is null)
        {
            return;
        }
        _caretOn = true;
        _lastBlink = now;
        // Typing over a selection replaces it, and the length limit is only checked when nothing
        // is selected.
        if (HasSelection)
        {
            DeleteSelection();
        }
        else if (Text.Length == Details.MaxLength)
        {
            return;
        }
        Text = Text.Insert(Caret, c.ToString());
        Caret++;
        Post(1106, Id);
    }

    /// <summary>The character's Windows-1252 byte, if it has one.</summary>
    private static int? Windows1252Code(char c) => Windows1252.GetByte(c) is { } b ? b : null;

    private void DeleteSelection()
    {
        Text = Text.Remove(SelectionStart, SelectionEnd - SelectionStart);
        // The caret ends at the start of the removed span, and the selection collapses to 0..0.
        Caret = SelectionStart;
        SelectionStart = SelectionEnd = 0;
    }

    protected internal override void Tick(long now)
    {
        // The blink phase freezes while the field is unfocused, hidden or disabled.
        if (Focused && Shown && Enabled && now - _lastBlink >= CaretBlinkPeriod)
        {
            _caretOn = !_caretOn;
            _lastBlink = now;
        }
    }

    private BitmapText Font => Assets.Fonts.ForIndex(Details.Font);

    private const int CaretBlinkPeriod = 333;
    private const byte CaretColor = 25;

    protected override void Draw(Framebuffer target)
    {
        BitmapText font = Font;
        if (!Editable)
        {
            // A display field with the "text" factory behaves as static wrapped text.
            WrappedText.Draw(target, font, Text, Left, Top, Width, Height,
                Details.Style, Details.Align, Details.Color, Details.ShadowColor);
            return;
        }

        // Keep the caret inside the field, scrolling the text horizontally to follow it.
        int caretX = font.Measure(Text[..Caret], Details.Style);
        // For example, with Width 100, caretX 120 and _scroll 0, the scroll becomes 23 and the
        // caret sits at x 97. A later caretX of 10 then gives 10-23 < 1, so the scroll drops to 9.
        if (caretX - _scroll > Width - 3)
        {
            _scroll = caretX - (Width - 3);
        }
        else if (caretX - _scroll < 1)
        {
            _scroll = Math.Max(0, caretX - 1);
        }
        // The text baseline is placed from the bottom edge of the field.
        int baseline = TextPlacement.Baseline(font, Details.Style, Top + Height);
        if (HasSelection)
        {
            // The highlight spans the pixel widths of the two prefixes, shifted by the scroll,
            // with a full line height resting on the bottom edge.
            int selStart = font.Measure(Text[..SelectionStart], Details.Style);
            int selEnd = font.Measure(Text[..SelectionEnd], Details.Style);
            target.FillRect(Left + selStart - _scroll, Top + Height - font.LineHeight,
                selEnd - selStart, font.LineHeight, CaretColor);
        }
        font.Draw(target, Text, Left - _scroll, baseline, Details.Style,
            0, Details.Color, Details.ShadowColor);
        if (Focused && _caretOn && !HasSelection)
        {
            // Keeps the caret in the field's last column even if it measures further right.
            int x = Math.Min(Left + caretX - _scroll, Left + Width - 1);
            target.FillRect(x, Top + Height - font.LineHeight, 1, font.LineHeight, CaretColor);
        }
    }
}
