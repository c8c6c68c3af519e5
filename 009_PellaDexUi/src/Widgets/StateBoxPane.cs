/*
 * Draws a picture with a label whose Value cycles when clicked, showing the pending value while
 * the button is held. MouseDown computes the next value, MouseMove previews it only while the
 * pointer is inside, and MouseUp commits it and posts the pane's Id with the previous value, or
 * cancels if released outside. Set changes the value from code without sound or posting.
 */
using PellaDex.Data.Views;
using PellaDex.Render;

namespace PellaDex.Ui.Widgets;

public sealed class StateBoxPane : Pane
{
    private bool _pressed;
    /// <summary>
    /// The value a completed click will commit, while _shown is what Draw displays.
    /// </summary>
    private int _next;
    private int _shown;

    public StateBoxPane(ViewNode node, int left, int top, StateBoxDetails details)
        : base(node, left, top)
    {
        Details = details;
    }

    public StateBoxDetails Details { get; }
    public int Value { get; private set; }

    public void Set(int value)
    {
        if (value == Value)
            return;
        Value = value;
        _next = value;
        _shown = value;
    }

    protected internal override void MouseDown(int x, int y, int clicks)
    {
        _pressed = true;
        // 0 goes to 2, 1 and 2 go to 0, and any other value stays, so from 1 the box goes to 0 and
        // then alternates between 0 and 2.
        _next = Value switch { 0 => 2, 1 or 2 => 0, _ => Value };
        _shown = _next;
        PlaySound(Details.Sound);
    }

    protected internal override void MouseMove(int x, int y, long now)
    {
        if (_pressed)
            _shown = Inside(x, y) ? _next : Value;
    }

    protected internal override void MouseUp(int x, int y)
    {
        if (!_pressed)
            return;
        _pressed = false;
        if (!Inside(x, y))
        {
            _shown = Value;
            return;
        }

        var previous = Value;
        Value = _next;
        // Plays the sound 100 above the press sound, or id 0 when no sound is configured.
        PlaySound(Details.Sound == 0 ? 0 : Details.Sound + 100);
        Post(Id, previous);
    }

    protected override void Draw(Framebuffer target)
    {
        // Shown value 1 uses the picture 200 above the base, 2 and 3 use the one 100 above,
        // anything else the base.
        var frame = Details.Picture + _shown switch
        {
            1 => 200,
            2 or 3 => 100,
            _ => 0,
        };
        if (Assets.Pictures(ImageSet.Main).Get(frame) is { } sprite)
            target.Draw(sprite, Left, Top);

        var font = Assets.Fonts.ForIndex(1);
        var baseline = TextPlacement.Baseline(font, Details.Style, Top + Height);
        font.Draw(target, Assets.Strings.Get(Details.Text), Left + 20, baseline,
            Details.Style, 0, Enabled ? Details.Color : Details.DisabledColor);
    }
}
