using PellaDex.Audio;
using PellaDex.Data.Views;
using PellaDex.Render;

namespace PellaDex.Ui.Widgets;

/// <summary>A window's panes: a view node at its laid-out spot.</summary>
public class Pane
{
    /// <summary>
    /// Null until Place sets them; from then on they replace the node's own size in Width and
    /// Height.
    /// </summary>
    private int? _width, _height;
    private readonly List<Pane> _children = [];

    /// <summary>Builds the pane for a node at a laid-out position.</summary>
    public Pane(ViewNode node, int screenLeft, int screenTop)
    {
        Node = node;
        Left = screenLeft;
        Top = screenTop;
        // Both flags start from the node's stored values, any nonzero value meaning true.
        Visible = node.Base.Visible != 0;
        Enabled = node.Base.Enabled != 0;
    }

    /// <summary>The node it shows.</summary>
    public ViewNode Node { get; }
    /// <summary>The node id.</summary>
    public int Id => Node.Base.Id;

    /// <summary>The widget processor's screen X.</summary>
    public int Left { get; private set; }
    /// <summary>The widget processor's screen Y.</summary>
    public int Top { get; private set; }
    /// <summary>The drawn width: the node's, or whatever a stretch set.</summary>
    public virtual int Width => _width ?? Node.Base.Width;
    /// <summary>The drawn height.</summary>
    public virtual int Height => _height ?? Node.Base.Height;
    /// <summary>The position and size native layout set.</summary>
    public (int Left, int Top, int Width, int Height)? Original { get; internal set; }
    /// <summary>True once native layout sized this pane.</summary>
    internal bool Resized { get; set; }

    /// <summary>Moves the pane, for anchoring and pinning.</summary>
    public void MoveTo(int left, int top)
    {
        Left = left;
        Top = top;
    }

    /// <summary>Sizes and moves the pane.</summary>
    public void Place(int left, int top, int width, int height)
    {
        Left = left;
        Top = top;
        _width = width;
        _height = height;
    }

    /// <summary>The sibling whose <see cref="Node"/> is this pane's layout parent, or null.</summary>
    public Pane? Parent { get; private set; }
    /// <summary>Child panes in paint order, first at bottom.</summary>
    public IReadOnlyList<Pane> Children => _children;
    /// <summary>Whether the node is visible.</summary>
    public bool Visible { get; set; }
    /// <summary>Whether the node is enabled.</summary>
    public bool Enabled { get; set; }
    /// <summary>The window, set when it takes the root; panes register themselves through it.</summary>
    protected internal ViewWindow? Window { get; internal set; }

    /// <summary>The window's resources; only valid once the pane joins a window.</summary>
    protected UiAssets Assets => Window?.Assets
        ?? throw new InvalidOperationException("The pane is not in a window yet.");
    /// <summary>True when the node and every ancestor in the layout tree are visible.</summary>
    public bool Shown => Visible && (Parent?.Shown ?? true);

    internal void Add(Pane child)
    {
        // Setting the parent here is what lets Shown walk up the layout tree.
        child.Parent = this;
        _children.Add(child);
    }

    /// <summary>Whether (x,y) is on this pane while it and every ancestor are visible and it is
    /// enabled.</summary>
    public virtual bool HitTest(int x, int y) => Shown && Enabled && Inside(x, y);

    /// <summary>Whether (x,y) is inside this pane alone.</summary>
    public bool Inside(int x, int y) =>
        x >= Left && x <= Left + Width && y >= Top && y <= Top + Height;

    /// <summary>Draws this pane and its descendants clipped to the pane rectangle, with the
    /// direct-refresh animations reordered by when they were painted.</summary>
    internal void DrawTree(Framebuffer target)
    {
        // Only this pane's own flag is checked; a hidden pane skips its whole subtree.
        if (!Visible) return;
        target.SetClip(Left, Top, Width, Height);
        Draw(target);
        // Children are drawn after this pane's own Draw, so they paint over it.
        foreach (var child in InPaintOrder(_children)) child.DrawTree(target);
        target.ResetClip();
    }

    /// <summary>The children in the order they are painted: the direct-refresh animations take their
    /// slots in the order they were last painted.</summary>
    internal static IEnumerable<Pane> InPaintOrder(IReadOnlyList<Pane> children)
    {
        var direct = children.OfType<AnimationPane>().Where(a => a.Details.DirectRefresh != 0).ToList();
        // With fewer than two direct-refresh animations there is nothing to reorder, so the list
        // is returned unchanged.
        if (direct.Count < 2) return children;
        // OrderBy is stable, so animations with equal Painted values keep their child order.
        using var slots = direct.OrderBy(a => a.Painted).GetEnumerator();
        var inOrder = new List<Pane>(children.Count);
        foreach (var child in children)
        {
            // Each slot held by a direct-refresh animation is refilled from the sorted list while
            // other panes keep their places. Example: [A1, B, A2] with A2 painted before A1
            // becomes [A2, B, A1].
            if (child is AnimationPane { Details.DirectRefresh: not 0 } && slots.MoveNext()) inOrder.Add(slots.Current);
            else inOrder.Add(child);
        }
        return inOrder;
    }

    /// <summary>Draws this pane alone; groups with a background figure do.</summary>
    protected virtual void Draw(Framebuffer target)
    {
        // Picture 0, a negative id or a sprite missing from the main set draws nothing.
        if (Node.BackgroundPicture is int picture && picture > 0
            && Assets.Pictures(ImageSet.Main).Get(picture) is { } sprite)
            DrawFitted(target, sprite);
    }

    /// <summary>This pane's background figure, fitted: grown through the layout's lists when natively
    /// sized, drawn as is otherwise.</summary>
    protected void DrawFitted(Framebuffer target, Sprite sprite)
    {
        // Stretched drawing needs growth past the native size, a wide layout, the native rectangle
        // and a figure at least as wide as it; otherwise the sprite is drawn unscaled at the
        // corner.
        if ((Grown > 0 || GrownHeight > 0) && Window?.LayoutFor(this) is { } wide
            && Original is (var originLeft, var originTop, var originWidth, var originHeight)
            && sprite.Width >= originWidth)
        {
            // Only the columns the figure's own pixels reach, moved into the figure's x.
            originLeft -= Window.Root.Left;
            // Layout spans are relative to the window root, so the native rectangle is moved into
            // that frame before matching.
            originTop -= Window.Root.Top;
            var columns = new List<(int Start, int Length)>();
            // Keeps spans overlapping the native columns and rebases them to the figure's x. A
            // span starting left of it is clamped to 0 but keeps its length: origin 40, span (30,
            // 20) gives (0, 20).
            columns.AddRange(from span in wide.Spans
                             where span.Column < originLeft + originWidth && span.Column + span.Span > originLeft
                             select (Math.Max(0, span.Column - originLeft), span.Span));
            var bands = new List<(int From, int To, int Right)>();
            // Bands are not filtered, only shifted by the native top.
            bands.AddRange(
                from band in wide.Tiled
                select (band.Column - originTop, band.Start - originTop, band.Width));
            var rows = new List<(int Start, int Length)>();
            // Rows are filtered and rebased the same way as the columns, against the native top
            // and height.
            rows.AddRange(from row in wide.Rows
                          where row.Row < originTop + originHeight && row.Row + row.Span > originTop
                          select (Math.Max(0, row.Row - originTop), row.Span));
            var shifted = new WideLayout(columns, bands, rows, 2, wide.RepeatRows);
            WideDraw.Draw(target, sprite, Left, Top, shifted, Grown, GrownHeight);
        }
        else target.Draw(sprite, Left, Top);
    }

    /// <summary>Pixels added beside the drawn picture, out of <see cref="Width"/> past the laid-out
    /// width.</summary>
    protected int Grown => Original is (_, _, var originWidth, _) ? Math.Max(0, Width - originWidth) : 0;
    /// <summary>Pixels added below the drawn picture.</summary>
    protected int GrownHeight => Original is (_, _, _, var originHeight) ? Math.Max(0, Height - originHeight) : 0;

    /// <summary>Overridden by mouse handling panes like scrollbars and lists.</summary>
    protected internal virtual void MouseWithin(int x, int y) { }

    /// <summary>Overridden by mouse handling panes.</summary>
    protected internal virtual void MouseLeft() { }

    /// <summary>Mouse down; clicks 2 is a double click.</summary>
    protected internal virtual void MouseDown(int x, int y, int clicks) { }

    /// <summary>Mouse move while captured.</summary>
    protected internal virtual void MouseMove(int x, int y, long now) { }

    /// <summary>Mouse up.</summary>
    protected internal virtual void MouseUp(int x, int y) { }

    /// <summary>One tick.</summary>
    protected internal virtual void Tick(long now) { }

    /// <summary>True for clickable items, which then join the Tab chain.</summary>
    protected internal virtual bool TakesFocus => false;

    /// <summary>Gained focus or lost it.</summary>
    protected internal virtual void FocusChanged(bool focused, long now) { }

    /// <summary>Arrow or Tab while a pane has focus; shift is the dialog window's chain direction.</summary>
    protected internal virtual void Key(UiKey key, bool shift, long now) { }

    /// <summary>A character typed while a pane has focus.</summary>
    protected internal virtual void Typed(char c, long now) { }

    /// <summary>Plays a sound; an id of 0 plays nothing.</summary>
    protected void PlaySound(int id) { if (id != 0) Window?.Assets.Sound.Play(id); }

    /// <summary>Reports a value to the message area.</summary>
    protected void Post(int message, int value) => Window?.Post(new UiMessage(message, value));
}
