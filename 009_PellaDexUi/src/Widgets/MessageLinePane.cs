using PellaDex.Data.Views;
using PellaDex.Render;

namespace PellaDex.Ui.Widgets;

/// <summary>The one-line message readout. A double click hands its text back for a popup read.</summary>
public sealed class MessageLinePane(ViewNode node, int left, int top) : Pane(node, left, top)
{
    private bool _double;

    /// <summary>The message to show; empty hides it.</summary>
    public string Text { get; set; } = "";

    /// <summary>0 normal, 1 important, 2 critical.</summary>
    public int Priority { get; set; }

    protected internal override void MouseDown(int x, int y, int clicks)
    {
        // Remembered from the press so the release can act on it; only a second or later click
        // counts.
        _double = clicks >= 2;
    }

    protected internal override void MouseUp(int x, int y)
    {
        if (_double && Text.Length > 0) Post(Id, 0);
        // Cleared on every release so a following single click does not post.
        _double = false;
    }

    protected override void Draw(Framebuffer target)
    {
        // Any priority other than 1 or 2 falls back to the normal color.
        byte color = Priority switch { 1 => (byte)178, 2 => (byte)224, _ => (byte)126 };
        Assets.Fonts.ForIndex(1).Draw(target, Text, Left + 5, Top + Assets.Fonts.ForIndex(2).LineHeight,
            color: color);
    }
}
