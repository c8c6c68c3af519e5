using System;
using PellaDex.Render;
using PellaDex.Data.Views;
using PellaDex.Sim.Players;

namespace PellaDex.Ui.Widgets;

/// <summary>A toggle button showing the frame's off/on picture with an empire's flag
/// small at (x+8,y+5), under a one-pixel pressed offset, framed by the empire's colour
/// or marked with its relation glyph.</summary>
public sealed class EmpireTogglePane : Pane
{
    /// <summary>
    /// Hover events posted to the parent. Entering sends this pane's Id, and leaving sends 0.
    /// </summary>
    private const int MouseInsideEvent = 3001;
    private const int MouseOutsideEvent = 3002;
    private const int NoRelation = 200;

    /// <summary>
    /// _pressed is set from a press until its release. _shown is the picture drawn, which can
    /// differ from On while the button is held.
    /// </summary>
    private bool _pressed, _shown;

    public EmpireTogglePane(ViewNode node, int left, int top, EmpireToggleDetails details)
        : base(node, left, top)
    {
        Details = details;
    }

    public EmpireToggleDetails Details { get; }

    /// <summary>The flag's empire, or none.</summary>
    public Player? Player { get; set; }

    /// <summary>The viewing empire, whose treaty with the player the glyph shows.</summary>
    public Player? Viewer { get; set; }

    /// <summary>Whether the button shows the relation glyph instead of the colour
    /// outline.</summary>
    public bool RelationMark { get; set; }

    /// <summary>Whether the toggle is entered.</summary>
    public bool On { get; private set; }

    /// <summary>Sets the toggle and its at-rest picture.</summary>
    public void Set(bool on)
    {
        On = on;
        // Outside a held press the picture always matches the state.
        _shown = on;
    }

    protected internal override void MouseWithin(int x, int y) => Post(MouseInsideEvent, Id);
    protected internal override void MouseLeft() => Post(MouseOutsideEvent, 0);

    protected internal override void MouseDown(int x, int y, int clicks)
    {
        _pressed = true;
        // The state flips on press and is confirmed or undone on release. A release outside flips
        // it back, so it ends as it began.
        Set(!On);   // the click shows the press until the release settles the toggle
        PlaySound(Details.Sound);
    }

    protected internal override void MouseMove(int x, int y, long now)
    {
        // While the button is held, leaving it shows the previous picture.
        if (_pressed)
        {
            // Dragging out shows the state before the press, and dragging back in shows the
            // pending one.
            _shown = Inside(x, y) ? On : !On;
        }
    }

    protected internal override void MouseUp(int x, int y)
    {
        // A release without a matching press here is ignored.
        if (!_pressed)
        {
            return;
        }

        _pressed = false;
        if (Inside(x, y))
        {
            // The release plays the press sound's number plus 100. A zero sound stays zero.
            PlaySound(Details.Sound == 0 ? 0 : Details.Sound + 100);
            // Posts the new state, 1 for on and 0 for off, under this pane's Id.
            Post(Id, On ? 1 : 0);
            Set(On);
        }
        else
        {
            Set(!On);
        }
    }

    protected override void Draw(Framebuffer target)
    {
        var main = Assets.Pictures(ImageSet.Main);
        // The on picture is numbered 100 above the off picture.
        var frame = main.Get(Details.FramePicture + (_shown ? 100 : 0));
        if (frame is not null)
        {
            target.Draw(frame, Left, Top);
        }

        var player = Player;
        if (player is null)
        {
            return;
        }

        // The flag and its marks follow the pressed picture's one-pixel shift.
        int nudge = _shown ? 1 : 0;   // NO_DEPRESS_PIC_DRAW_X_OFFSET / Y_OFFSET
        var flag = Assets.Pictures(ImageSet.Empire).Get(player.Flag + 1000);
        if (flag is not null)
        {
            target.Draw(flag, Left + 8 + nudge, Top + 5 + nudge);
        }

        if (player.Eliminated)
        {
            var burning = Assets.Pictures(ImageSet.Infra).Get(20);
            if (burning is not null)
            {
                target.Draw(burning, Left + 8 + nudge, Top + 5 + nudge);
            }
        }

        if (!RelationMark)
        {
            // An outline around the flag in the empire's colour.
            int borderLeft = Left + 4 + nudge;
            int borderTop = Top + 3 + nudge;
            int borderRight = Left + 32 + nudge;
            int borderBottom = Top + 21 + nudge;
            byte line = PlayerColors.For(player.Index);
            target.DrawLine(borderLeft, borderTop, borderRight, borderTop, line);
            target.DrawLine(borderLeft, borderTop, borderLeft, borderBottom, line);
            target.DrawLine(borderLeft, borderBottom - 1, borderRight, borderBottom - 1, line);
            target.DrawLine(borderRight - 1, borderTop, borderRight - 1, borderBottom, line);
            return;
        }

        // The relation glyph over the top-left corner; none without a viewing empire or
        // for an eliminated one.
        int level = Viewer is null || player.Eliminated ? NoRelation : Viewer.Treaties[player.Index].Level();
        int? glyph = level switch
        {
            < 1 => 15501,
            <= 3 => 15503,
            NoRelation => null,
            _ => 15505,
        };
        if (glyph is { } g && main.Get(g) is { } icon)
        {
            target.Draw(icon, Left + 4 + nudge, Top + 3 + nudge);
        }
    }
}
