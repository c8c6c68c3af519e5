using PellaDex.Data.Views;
using PellaDex.Render;
using PellaDex.Render.Fonts;
using PellaDex.Sim.Numerics;

namespace PellaDex.Ui.Widgets;

/// <summary>Word-wrapped, multi-line text in a width. Words are put on a line as
/// long as they fit the width, measured in the font; a word too wide for a line
/// of its own is split, and its rest continues on the next line. Breaks follow
/// spaces and line feeds.</summary>
internal static class WrappedText
{
    /// <summary>Draws text wrapped into a width and height, for a font and style;
    /// align is 0 left, 1 center, 2 right. Lines stop once the height is used up.</summary>
    public static void Draw(Framebuffer target, BitmapText font, string text, int left, int top, int width, int height, int style, int align, byte color, byte shadow)
    {
        // Line feeds are separators just like spaces and never start a line of their own; runs of
        // separators collapse, and empty text draws nothing.
        var words = new Queue<string>(text.Split([' ', '\n'], StringSplitOptions.RemoveEmptyEntries));
        int line = top;
        int ascent = font.AscentFor(style);
        // A line is drawn whenever its top is still inside the height, even if its glyphs reach
        // past the bottom.
        while (words.Count > 0 && line < top + height)
        {
            string word = words.Dequeue();
            // A word exactly as wide as the width counts as too wide.
            if (font.Measure(word, style) >= width)
            {
                // Too wide for a line: the characters that fit on this line,
                // the rest over the next ones.
                int fits = 1;
                // fits starts at 1, so at least one character goes on every line, even when that
                // character alone overflows; this keeps the loop moving forward.
                while (fits < word.Length && font.Measure(word[..(fits + 1)], style) < width)
                {
                    fits++;
                }
                if (fits < word.Length)
                {
                    // The rest of the word goes to the front of the queue, so it starts the next
                    // line ahead of the words that follow.
                    words = new Queue<string>(words.Prepend(word[fits..]));
                    word = word[..fits];
                }
            }
            else
            {
                // Words are joined with single spaces for as long as the joined line measures
                // strictly less than the width.
                while (words.Count > 0 && font.Measure(word + " " + words.Peek(), style) < width)
                {
                    word += " " + words.Dequeue();
                }
            }
            int measured = font.Measure(word, style);
            // Any align other than 1 or 2 draws left-aligned; a split single character wider than
            // the width starts left of the pane when centered.
            int x = align == 1 ? left + (width - measured) / 2 : align == 2 ? left + width - measured : left;
            font.Draw(target, word, x, line + ascent, style, 0, color, shadow);
            line += font.LineHeight;
        }
    }
}

/// <summary>The WrappedTextPane: text wrapped into the pane in its details' style.</summary>
public sealed class WrappedTextPane : Pane
{
    public WrappedTextPane(ViewNode node, int left, int top, TextFieldDetails details) : base(node, left, top)
    {
        Details = details;
        Text = "";
    }

    public TextFieldDetails Details { get; }
    public string Text { get; set; }

    /// <summary>Draws the text in the highlight color instead of its style's color.</summary>
    public bool Highlighted { get; set; }

    protected override void Draw(Framebuffer target)
    {
        TextStyle style = Details.Style;
        byte color = Highlighted ? (byte)16 : (byte)style.Color;
        WrappedText.Draw(target, Assets.Fonts.ForIndex(style.Font), Text, Left, Top, Width, Height, style.Style, style.Align, color, (byte)style.ShadowColor);
    }
}
