using PellaDex.Data.Tables;
using PellaDex.Data.Views;
using PellaDex.Render;

namespace PellaDex.Ui.Widgets;

/// <summary>
/// Top bar: the message lamp, which unrolls a drop-down of the last nine
/// messages, the back arrow (a right click goes to the Bridge) and the
/// stardate; double-clicking a message runs its attached action.
/// </summary>
public sealed class TopBarPane(UiApp app) : Pane(_layout, 0, 0)
{
    private const int Lamp = 0, Back = 1, MessageRegion = 2, HistoryRegion = 3, None = 255;
    private const int BarHeight = 20;
    /// <summary>
    /// With 151, row 8's baseline (14 + 16·8 = 142) fits. Row 9's would be 158, so RowAt rejects
    /// it.
    /// </summary>
    private const int OpenHeight = 151;   // bar + nine message rows
    private const int TextLeft = 36;
    private const int FirstBaseline = 14; // the font's baseline on the 20px band
    private const int RowStep = 16;
    private const int Rows = 9;           // message rows in the drop-down
    private const int MessageRight = 437; // last message text space

    private static readonly ViewNode _layout = new(0,
        new WidgetBase(-1, 0, 0, 640, BarHeight, 1, 1), null, Array.Empty<ViewNode>(), null, null);
    private static readonly WideLayout _wide = new(100, 300);
    private static readonly WideLayout _wideDrop = new(89, 300);

    private int _pressed = None;
    private bool _over, _double;
    private int _hoveredRow = -1;

    /// <summary>Whether the message history drop-down is unrolled.</summary>
    public bool HistoryOpen { get; private set; }

    /// <summary>The topbar and its drop-down, on top of the active screen.</summary>
    public override int Height => HistoryOpen ? OpenHeight : BarHeight;
    /// <summary>
    /// The bar widens with any classic width beyond 640, and Extra is never negative.
    /// </summary>
    public override int Width => 640 + Extra;

    /// <summary>Extra width past the design's 640px.</summary>
    private int Extra => Math.Max(0, app.ClassicWidth - 640);

    public void CloseHistory() => HistoryOpen = false;

    /// <summary>
    /// The drop-down covers x from 11 to MessageRight+Extra, and y from 0 to 150.
    /// </summary>
    private bool InDrop(int x, int y) => x >= 11 && x < MessageRight + Extra && y >= 0 && y < OpenHeight;

    public override bool HitTest(int x, int y) =>
        x >= 0 && x < 640 + Extra && ((y >= 0 && y < BarHeight) || (HistoryOpen && InDrop(x, y)));

    /// <summary>Maps x on a wider screen onto the design's 640px bar.</summary>
    private int Narrow(int x) => x < MessageRight + Extra
        ? Math.Min(x, x >= MessageRight ? 436 : x) : x - Extra;

    private int RegionAt(int x, int y)
    {
        // This check comes first so the open list takes clicks over the message area. The lamp and
        // arrow lie to its right and stay reachable.
        if (HistoryOpen && InDrop(x, y))
        {
            return HistoryRegion;
        }
        // Right-hand controls are hit-tested in design coordinates. With Extra 160, x 657 maps to
        // 497, the lamp's left edge. Message-area x past 436 clamps to 436.
        x = Narrow(x);
        if (x is >= 497 and < 529 && y is >= 3 and < 15)
        {
            return Lamp; // 32 x 12, 3px below the top
        }
        if (x is >= 601 and < 640 && y is >= 0 and < 19)
        {
            return Back; // 39 x 19, flush top-right
        }
        // The single-line message region exists only while the drop-down is closed.
        if (!HistoryOpen && x is >= 11 and < MessageRight && y is >= 0 and < BarHeight)
        {
            return MessageRegion;
        }
        return None;
    }

    /// <summary>The dropped row under y, or -1.</summary>
    private int RowAt(int y)
    {
        int bottom = HistoryOpen ? OpenHeight : BarHeight;
        // y below 14 is row 0, and each further 16px is one row. y 40 gives (40-14)/16+1 = 2.
        int row = y < FirstBaseline ? 0 : (y - FirstBaseline) / RowStep + 1;
        return FirstBaseline + RowStep * row > bottom ? -1 : row;
    }

    protected internal override void MouseWithin(int x, int y) =>
        _hoveredRow = RegionAt(x, y) == HistoryRegion ? RowAt(y) : -1;

    protected internal override void MouseLeft() => _hoveredRow = -1;

    protected internal override void MouseDown(int x, int y, int clicks)
    {
        _pressed = RegionAt(x, y);
        _over = _pressed != None;
        // Only the lamp and the arrow click when pressed.
        if (_pressed is Lamp or Back)
        {
            PlaySound(15000);
        }
        _double = clicks >= 2;
    }

    protected internal override void MouseMove(int x, int y, long now)
    {
        if (_pressed != None)
        {
            _over = RegionAt(x, y) == _pressed;
        }
    }

    protected internal override void MouseUp(int x, int y)
    {
        // Press state is copied and then cleared, so every release resets it, even on an early
        // return.
        int pressed = _pressed;
        bool over = _over;
        _pressed = None;
        _over = false;

        // A double click acts on the release row whether or not the pointer stayed over the press
        // region. While closed, only y < 14 maps to row 0, and y 14–19 gives -1.
        if (_double && app.Log.Current is not null && pressed == (HistoryOpen ? HistoryRegion : MessageRegion))
        {
            int row = RowAt(y);
            if (row is >= 0 and < Rows && app.Log.History[row] is { } notice)
            {
                HistoryOpen = false;
                notice.Action?.Invoke(app); // a double click runs the attached action
                return;
            }
        }
        if (!over)
        {
            return;
        }
        if (pressed == Lamp)
        {
            PlaySound(15100);
            // The lamp toggles the list only when released over it.
            HistoryOpen = !HistoryOpen;
        }
        else if (pressed is Back)
        {
            PlaySound(12000);
            HistoryOpen = false;
            // A right click goes to the Bridge.
            if (Window?.RightButton == true)
            {
                app.ToBridge();
            }
            else
            {
                app.Back();
            }
        }
    }

    protected override void Draw(Framebuffer target)
    {
        PictureLibrary main = Assets.Pictures(ImageSet.Main);
        Sprite? background = main.Get(1000);
        if (background is not null)
        {
            WideDraw.Draw(target, background, 0, 0, _wide, Extra, 0);
        }

        // The message lamp, drawn 3px below the top.
        MessageLog log = app.Log;
        // While pressed, the lamp previews the toggle: closed with the pointer over it gives 1021,
        // and moving off gives 1020. Otherwise the lamp is 1021 when open, 1023 + priority for a
        // current message, and hidden with no message.
        int light = _pressed != Lamp
            ? (HistoryOpen ? 1021 : (log.Current is null ? 0 : 1023 + log.Current.Priority))
            : HistoryOpen ^ _over ? 1021 : 1020;
        // While blinking, the lamp draws only on odd counts.
        if (light != 0 && (!log.Blinking || log.BlinkCount % 2 == 1))
        {
            Sprite? lamp = main.Get(light);
            if (lamp is not null)
            {
                target.Draw(lamp, 497 + Extra, 3);
            }
        }

        // The back arrow, lit while pressed.
        Sprite? arrow = main.Get(_pressed == Back && _over ? 1010 : 1011);
        if (arrow is not null)
        {
            target.Draw(arrow, 601 + Extra, 0);
        }

        GameSession? session = app.Session;
        if (session is not null)
        {
            // The date is right-aligned at 588+Extra in colour 22.
            Assets.Fonts.ForIndex(0).Draw(target, session.Date, 588 + Extra, 12, 0, 2, 22, 0);
        }

        if (HistoryOpen)
        {
            Sprite? drop = main.Get(1001);
            if (drop is not null)
            {
                WideDraw.Draw(target, drop, 11, 0, _wideDrop, Extra, 0);
            }
        }

        // Message rows are coloured by priority; the hovered row draws in colour 255.
        BitmapText font = Assets.Fonts.ForIndex(1);
        // Message text is clipped to x 11 through 411+Extra.
        target.SetClip(11, 0, 401 + Extra, Height);
        // A closed bar shows only History[0]. Drawing stops at the first empty slot.
        for (int i = 0; i < (HistoryOpen ? Rows : 1); i++)
        {
            if (log.History[i] is not { } message)
            {
                break;
            }
            // The hovered row uses 255 as its colour value.
            byte lit = i == _hoveredRow ? (byte)None : message.Priority switch
            {
                1 => (byte)16,
                2 => (byte)18,
                _ => (byte)22,
            };
            font.Draw(target, message.Text, TextLeft, FirstBaseline + RowStep * i, 0, 0, lit, 0);
        }
    }
}
