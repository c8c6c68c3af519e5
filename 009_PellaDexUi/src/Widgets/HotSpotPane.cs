/*
 * An invisible pane that turns mouse activity into events carrying its own Id. It posts enter and
 * leave events, and press and release events that follow the pointer in and out during a drag. On
 * release inside it plays a sound and posts an event whose code is the Id. When Details.Cursor is
 * nonzero, it swaps the cursor on entry and restores it on leave.
 */
using PellaDex.Data.Views;
using PellaDex.Render;
using PellaDex.Sim;

namespace PellaDex.Ui.Widgets;

/// <summary>An invisible hotspot: cursor swap, a sound, an event in, the 
/// swap back, and the event out.</summary> 
public sealed class HotSpotPane : Pane 
{ 
    private const int HotEnter = 3001, HotLeave = 3002, HotDown = 3007, HotUp = 3008; 

    /// <summary>
    /// True while the button is held and the pointer is inside.
    /// </summary>
    private bool _inside; 
    private int _restore; 

    public HotSpotPane(ViewNode node, int left, int top, HotSpotDetails details) 
        : base(node, left, top) 
    { 
        Details = details; 
    } 

    public HotSpotDetails Details { get; } 

    /// <summary>
    /// Hit only while enabled and while the parent is shown, or when there is no parent.
    /// </summary>
    public override bool HitTest(int x, int y) => Enabled && (Parent?.Shown ?? true) && Inside(x, y); 

    protected internal override void MouseWithin(int x, int y) 
    { 
        if (Details.Cursor is 0) 
        { 
            Post(HotEnter, Id); 
            return; 
        } 
        // The old cursor is saved only when it actually changes, so a repeated call does not save
        // the hotspot's own cursor.
        if (Assets.Cursor.Set != Details.Cursor) 
        { 
            _restore = Assets.Cursor.Set; 
            Assets.Cursor.Show(Details.Cursor); 
        } 
        Post(HotEnter, Id); 
    } 

    protected internal override void MouseLeft() 
    { 
        if (_restore != 0) 
        Assets.Cursor.Show(_restore); 
        Post(HotLeave, Id); 
    } 

    protected internal override void MouseDown(int x, int y, int clicks) 
    { 
        Post(HotDown, Id); 
        PlaySound(Details.Sound); 
        _inside = true; 
    } 

    protected internal override void MouseMove(int x, int y, long now) 
    { 
        bool now_inside = Inside(x, y); 
        // Dragging out posts HotUp, and dragging back in posts HotDown.
        if (now_inside != _inside) 
        { 
            _inside = now_inside; 
            Post(now_inside ? HotDown : HotUp, Id); 
        } 
    } 

    protected internal override void MouseUp(int x, int y) 
    { 
        if (_inside) 
        Post(HotUp, Id); 
        if (Inside(x, y)) 
        { 
            // The release sound is the press sound plus 100; a sound of 0 stays 0.
            PlaySound(Details.Sound is 0 ? 0 : Details.Sound + 100); // the up tone 
            // The pane's Id is itself the event code.
            Post(Id, 0); 
        } 
        _inside = false; 
    } 
} 
