namespace PellaDex.Ui;

using System.Collections.Generic;
using System.Linq;
using PellaDex.Data;
using PellaDex.Data.Resources;
using PellaDex.Data.Views;
using PellaDex.Render;
using PellaDex.Ui.Widgets;

/// <summary>
/// One rendered view window: a tree of panes with its own background picture and
/// palette, plus the dispatch that turns input into button clicks.
/// </summary>
public sealed class ViewWindow
{
    public ViewWindow(UiAssets assets, int viewId, int paletteIndex, int background,
        System.Func<ViewNode, int, int, Pane>? custom = null, int offsetX = 0, int offsetY = 0)
    {
        Assets = assets;
        Layout = ViewReader.Parse(assets.Views.Get(ResourceType.View, viewId).Span);
        PaletteIndex = paletteIndex;
        Background = background;
        // A plain view starts its window origin at the given offset, so every pane lands shifted
        // by it.
        Root = Build(Layout, offsetX, offsetY, offsetX, offsetY, custom);
    }

    /// <summary>A window built on a provided layout rather than one read from a resource file.</summary>
    public ViewWindow(UiAssets assets, ViewNode layout, int paletteIndex, int background,
        System.Func<ViewNode, int, int, Pane>? custom = null)
    {
        Assets = assets;
        Layout = layout;
        PaletteIndex = paletteIndex;
        Background = background;
        Root = Build(Layout, 0, 0, 0, 0, custom);
    }

    public UiAssets Assets { get; }
    public ViewNode Layout { get; }
    public int PaletteIndex { get; set; }
    public int Background { get; }
    public Pane Root { get; }

    /// <summary>Extra pixels given to this window by the content area wider or taller than its base size.</summary>
    public int Extra { get; private set; }
    public int ExtraHeight { get; private set; }

    /// <summary>How widened panes re-lay, with the base column positions panes are matched by.</summary>
    public WideLayout? Stretch { get; private set; }

    /// <summary>Widens the window to the content area: every pane keeps its original placement
    /// and moves or grows as the layout's columns and rows do.</summary>
    public void Widen(int extra, int extraHeight, WideLayout layout)
    {
        // Negative growth is treated as none, so the window never shrinks below its base layout.
        int extraWidth = System.Math.Max(0, extra);
        int tallBy = System.Math.Max(0, extraHeight);
        Extra = extraWidth;
        ExtraHeight = tallBy;
        Stretch = layout;
        foreach (Pane pane in Panes(Root))
        {
            (int left, int top, int width, int height) = pane.Original ??= (pane.Left, pane.Top, pane.Width, pane.Height);
            WideLayout panelayout = LayoutFor(pane) ?? layout;
            (int, int) offset = layout.For(left - Root.Left, width, Extra);
            int shift = offset.Item1;
            int grow = offset.Item2;
            int across = top - Root.Top;
            int[] shares = panelayout.RowShares(ExtraHeight);
            (int, int) byrows = panelayout.ForRows(across, height, ExtraHeight);
            int dy = byrows.Item1;
            int dh = byrows.Item2;
            // Buttons and panes no taller than FixedHeight keep their height. They move down by
            // the share of every row that ends above them, and of every row they overlap whose
            // middle is at or above their own. For example, with a row at 100 and 50 tall given 20
            // extra, a 20-tall pane at 120 has its middle at 130, which is at or below 125, so it
            // moves 20.
            if (pane is ButtonPane || (height <= FixedHeight))
                if (dh > 0)
                {
                    dy = 0;
                    dh = 0;
                    for (int i = 0; i < panelayout.Rows.Count; i++)
                    {
                        (int, int) row = panelayout.Rows[i];
                        int gap = row.Item1;
                        int span = row.Item2;
                        dy += gap + span <= across || (gap < across + height && across + height / 2 >= gap + span / 2) ? shares[i] : 0;
                    }
                }
            // A pane once resized is always placed again, so widening back to zero restores its
            // base size instead of only moving it.
            if (grow > 0 || dh > 0 || pane.Resized)
            {
                pane.Place(left + shift, top + dy, width + grow, height + dh);
                pane.Resized = true;
                continue;
            }
            pane.MoveTo(left + shift, top + dy);
        }
    }

    /// <summary>The row layout for one pane — its own fitted rows where it has them, else the window's.</summary>
    internal WideLayout? LayoutFor(Pane pane)
    {
        WideLayout? stretch = Stretch;
        IReadOnlyDictionary<int, IReadOnlyList<(int, int)>> rows;
        // The nearest pane up the parent chain with fitted rows of its own wins.
        if (stretch != null && (rows = stretch.PaneRows) != null)
            for (Pane? node = pane; node != null; node = node.Parent)
                if (rows.TryGetValue(node.Id, out IReadOnlyList<(int, int)>? mine))
                    return stretch with { RowSpans = mine };
        return Stretch;
    }

    /// <summary>A pixel span mapped onto the widened content area, for text drawn outside any pane.</summary>
    public (int Left, int Width) Map(int left, int width)
    {
        WideLayout? stretch = Stretch;
        // Without a stretch or any extra width the span is unchanged.
        if (stretch == null || Extra == 0)
            return (left, width);
        (int shift, int grow) = stretch.For(left - Root.Left, width, Extra);
        return (left + shift, width + grow);
    }

    /// <summary>Every pane beneath one, parents before their own children so a child keeps its settled position.</summary>
    private static IEnumerable<Pane> Panes(Pane pane)
    {
        yield return pane;
        // The child list is copied, so the walk is not broken if a pane's children change while it
        // runs.
        foreach (Pane child in pane.Children.ToList())
            foreach (Pane descendant in Panes(child))
                yield return descendant;
    }

    /// <summary>Whether the current button press came from the right mouse button.</summary>
    public bool RightButton { get; private set; }

    private long _paints;
    /// <summary>
    /// Height in pixels at or below which a pane is moved but never grown vertically.
    /// </summary>
    private const int FixedHeight = 24;
    private readonly Dictionary<int, Pane> _byId = [];
    private readonly Queue<UiMessage> _messages = [];
    private Pane? _hover;
    private Pane? _held;
    private Pane? _focus;
    private int _mouseX;
    private int _mouseY;

    /// <summary>Looks up a pane by the id it was placed with in the view.</summary>
    public Pane Get(int id) =>
        _byId.TryGetValue(id, out Pane? pane) ? pane : throw new KeyNotFoundException(id.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>Looks up a pane by id as a specific widget type.</summary>
    public T Get<T>(int id) where T : Pane => (T)Get(id);

    /// <summary>Adds a dialog above the window's art and below its own panes.</summary>
    public void AddOverlay(Pane pane)
    {
        pane.Window = this;
        Root.Add(pane);
    }

    internal void Post(UiMessage message) => _messages.Enqueue(message);

    /// <summary>The messages the panes of this window have sent since they were last taken.</summary>
    public IEnumerable<UiMessage> TakeMessages()
    {
        // Messages are dequeued only as the caller enumerates, and ones posted meanwhile are
        // yielded too.
        while (_messages.TryDequeue(out UiMessage message))
            yield return message;
    }

    /// <summary>Draws the background picture and every pane of a view beneath it.</summary>
    public void Draw(Framebuffer target)
    {
        // Art that is not a Sprite is skipped, but the panes are still drawn.
        if (Assets.Pictures(ImageSet.Main).Get(Background) is Sprite art)
            if (Stretch is WideLayout stretch && (Extra > 0 || ExtraHeight > 0))
                WideDraw.Draw(target, art, Root.Left, Root.Top, stretch, Extra, ExtraHeight);
            else
                target.Draw(art, Root.Left, Root.Top);
        OverBackground?.Invoke(target);
        // The root itself is not drawn, only its children.
        foreach (Pane pane in Pane.InPaintOrder(Root.Children))
            pane.DrawTree(target);
    }

    /// <summary>Art drawn above the background and beneath the panes — rules around a map, say.</summary>
    public System.Action<Framebuffer>? OverBackground { get; set; }

    internal long NextPaint() => ++_paints;

    /// <summary>A press of the mouse; clicks is 1 for a single, 2 for a double or 3 for a triple.</summary>
    public void MouseDown(int x, int y, int clicks, long now, bool right = false)
    {
        _mouseX = x;
        _mouseY = y;
        RightButton = right;
        _held = HitTest(Root, x, y);
        if (_held == null)
        {
            SetFocus(null, now);
            return;
        }

        if (_held.TakesFocus && !ReferenceEquals(_focus, _held))
        {
            SetFocus(_held, now);
            // _held stays set, so this pane still gets the moves and release of this press.
            return;            // the first press gives focus; the next takes the click
        }

        // Pressing a pane that does not take focus takes the keyboard away from whichever had it.
        if (!_held.TakesFocus)
            SetFocus(null, now);
        _held.MouseDown(x, y, clicks);
    }

    public void MouseMove(int x, int y, long now)
    {
        _mouseX = x;
        _mouseY = y;
        _held?.MouseMove(x, y, now);
    }

    public void MouseUp(int x, int y)
    {
        _mouseX = x;
        _mouseY = y;
        Pane? held = _held;
        // The press is cleared before the handler runs, so it ends even if the handler throws.
        _held = null;
        held?.MouseUp(x, y);
    }

    public void Key(UiKey key, bool shift, long now)
    {
        _focus?.Key(key, shift, now);
    }

    /// <summary>Printable input, for whichever pane holds the keyboard.</summary>
    public void Typed(string text, long now)
    {
        System.ReadOnlySpan<char> span = text;
        for (int i = 0; i < span.Length; i++)
            _focus?.Typed(span[i], now);
    }

    /// <summary>Fires any delayed button actions that have come due.</summary>
    public void Tick(long now)
    {
        // Hover is tested again each tick against the last mouse position, so panes that move
        // under a still cursor get entered and left.
        Pane? hot = HitTest(Root, _mouseX, _mouseY);
        if (!ReferenceEquals(hot, _hover))
        {
            _hover?.MouseLeft();
            _hover = hot;
        }

        _hover?.MouseWithin(_mouseX, _mouseY);
        // The held pane is sent a move every tick, even when the mouse has not moved.
        _held?.MouseMove(_mouseX, _mouseY, now);
        TickTree(Root, now);
    }

    /// <summary>Whether a pane has been given the keyboard.</summary>
    public bool HasFocus => _focus != null;

    /// <summary>Hands the keyboard to one pane, telling it so and telling the one it left so.</summary>
    public void SetFocus(Pane? pane, long now)
    {
        if (ReferenceEquals(_focus, pane))
            return;
        // The pane losing focus is told before the one gaining it.
        _focus?.FocusChanged(false, now);
        _focus = pane;
        _focus?.FocusChanged(true, now);
    }

    private static void TickTree(Pane pane, long now)
    {
        pane.Tick(now);
        foreach (Pane child in pane.Children)
            TickTree(child, now);
    }

    private static Pane? HitTest(Pane parent, int x, int y)
    {
        // Later siblings are drawn on top, so they are tested first.
        for (int i = parent.Children.Count - 1; i >= 0; i--)
        {
            Pane child = parent.Children[i];
            // Children of a visible pane are tested before the pane itself, so they win over their
            // parent; children of hidden panes are not tested.
            if (child.Children.Count > 0 && child.Visible)
            {
                Pane? inside = HitTest(child, x, y);
                if (inside != null)
                    return inside;
            }

            if (child.HitTest(x, y))
                return child;
        }

        return null;
    }

    private Pane Build(ViewNode node, int originLeft, int originTop, int windowLeft, int windowTop, System.Func<ViewNode, int, int, Pane>? custom)
    {
        int left = originLeft + node.Base.Left;
        int top = originTop + node.Base.Top;
        if (node.ClassId == ControlId.Window)
            (windowLeft, windowTop) = (left, top);

        // The custom factory may return null to fall back to the stock widget.
        Pane pane = (custom != null ? custom(node, left, top) : null) ?? Make(node, left, top);
        pane.Window = this;
        foreach (ViewNode child in node.Children)
            pane.Add(Build(child, windowLeft, windowTop, windowLeft, windowTop, custom));
        // Children register first, so on a duplicate id the first pane built keeps it and a child
        // wins over its parent.
        _byId.TryAdd(node.Base.Id, pane);
        return pane;
    }

    private static Pane Make(ViewNode node, int left, int top) => node.Details switch
    {
        ButtonDetails button => new ButtonPane(node, left, top, button),
        LabelDetails label => new LabelPane(node, left, top, label),
        PictureDetails picture => new PicturePane(node, left, top, picture),
        CheckBoxDetails box => new CheckBoxPane(node, left, top, box),
        StateBoxDetails state => new StateBoxPane(node, left, top, state),
        EmpireToggleDetails toggle => new EmpireTogglePane(node, left, top, toggle),
        VolumeSliderDetails slider => new VolumeSliderPane(node, left, top, slider),
        HotSpotDetails spot => new HotSpotPane(node, left, top, spot),
        TextEditDetails edit => new TextEditPane(node, left, top, edit),
        SpinnerDetails spinner => new SpinnerPane(node, left, top, spinner),
        ListBoxDetails list => new ListBoxPane(node, left, top, list),
        HeaderBarDetails header => new HeaderBarPane(node, left, top, header),
        ScrollBarDetails bar => new ScrollBarPane(node, left, top, bar),
        AnimationDetails animation => new AnimationPane(node, left, top, animation),
        TextFieldDetails field => node.ClassId == ControlId.WrappedMessage
            ? new WrappedTextPane(node, left, top, field)
            : new TextLinePane(node, left, top, field),
        _ => new Pane(node, left, top),
    };
}
