using PellaDex.Forms.Drawing;
using PellaDex.Forms.Input;
using PellaDex.Forms.Layout;

namespace PellaDex.Forms;

/// <summary>The base of every control: a place in the tree, a size it asks for
/// and a rectangle it is given, drawing, and the input its form routes to it.
/// Layout runs in two passes, as in WPF: Measure asks each element what it
/// wants, Arrange hands it its rectangle.</summary>
public abstract class Element : Observable
{
    private Theme? _theme;
    private object? _dataContext;

    /// <summary>The name a form finds the element by (x:Name's plain form).</summary>
    public string Name { get; set; } = "";

    public Element? Parent { get; set; }

    /// <summary>The elements inside this one, in drawing order.</summary>
    public virtual IEnumerable<Element> Children => [];

    /// <summary>Every element below this one, each before its own children.</summary>
    public IEnumerable<Element> Descendants() => Children.SelectMany(c => c.Descendants().Prepend(c));

    /// <summary>Makes this the child's parent, and hands the child back.</summary>
    protected T Adopt<T>(T child) where T : Element
    {
        child.Parent = this;
        return child;
    }

    /// <summary>The theme, set on a form when it is shown and read from there by everything inside it.</summary>
    public Theme Theme
    {
        get => _theme ?? Parent?.Theme ?? throw new InvalidOperationException($"{GetType().Name} has no theme until its form is shown.");
        set => _theme = value;
    }

    /// <summary>What bindings read from: the element's own, else its parent's.</summary>
    public object? DataContext { get => _dataContext ?? Parent?.DataContext; set => _dataContext = value; }

    /// <summary>The form this element is in, or null while it is in none.</summary>
    public Form? Form => this as Form ?? Parent?.Form;

    // ---------------------------------------------------------------- layout

    /// <summary>A fixed width, or null to size to content and alignment.</summary>
    public int? Width { get; set; }
    public int? Height { get; set; }
    public Thickness Margin { get; set; }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }

    /// <summary>Hidden keeps the element's room, Collapsed gives it up; neither draws nor takes input.</summary>
    public Visibility Visibility { get; set; }

    /// <summary>A disabled element takes no input and draws its text in the disabled colour.</summary>
    public bool IsEnabled { get; set; } = true;

    // The attached properties of the panels (Grid.Row, DockPanel.Dock, Canvas.Left).
    public Dock Dock { get; set; }
    public int GridRow { get; set; }
    public int GridColumn { get; set; }
    public int GridRowSpan { get; set; } = 1;
    public int GridColumnSpan { get; set; } = 1;
    public int CanvasLeft { get; set; }
    public int CanvasTop { get; set; }

    /// <summary>The size the last Measure asked for, margin included.</summary>
    public Size DesiredSize { get; private set; }

    /// <summary>Where the last Arrange put the element, margin excluded.</summary>
    public Rect Bounds { get; private set; }

    /// <summary>Works out and keeps the size the element wants within the room given. A collapsed element wants none.</summary>
    public Size Measure(Size available)
    {
        if (Visibility == Visibility.Collapsed) return DesiredSize = default;
        var room = available.Deflate(Margin);
        var wanted = MeasureOverride(new Size(Width ?? room.Width, Height ?? room.Height));
        // A fixed size wins over what the content wants.
        return DesiredSize = new Size(Width ?? wanted.Width, Height ?? wanted.Height).Inflate(Margin);
    }

    /// <summary>Places the element in a slot: stretched across it, or at its wanted size aligned in it.</summary>
    public void Arrange(Rect slot)
    {
        var room = slot.Deflate(Margin);
        var wanted = DesiredSize.Deflate(Margin);
        // A fixed size is kept even under Stretch, and then centred like WPF does.
        int width = Width ?? (HorizontalAlignment == HorizontalAlignment.Stretch ? room.Width : Math.Min(wanted.Width, room.Width));
        int height = Height ?? (VerticalAlignment == VerticalAlignment.Stretch ? room.Height : Math.Min(wanted.Height, room.Height));
        int x = HorizontalAlignment switch
        {
            HorizontalAlignment.Left => room.X,
            HorizontalAlignment.Right => room.Right - width,
            _ => room.X + (room.Width - width) / 2,
        };
        int y = VerticalAlignment switch
        {
            VerticalAlignment.Top => room.Y,
            VerticalAlignment.Bottom => room.Bottom - height,
            _ => room.Y + (room.Height - height) / 2,
        };
        Bounds = new Rect(x, y, width, height);
        ArrangeOverride(Bounds);
    }

    /// <summary>What the content wants: by default the largest of the children's wants.</summary>
    protected virtual Size MeasureOverride(Size available)
    {
        int width = 0, height = 0;
        foreach (var child in Children)
        {
            var size = child.Measure(available);
            (width, height) = (Math.Max(width, size.Width), Math.Max(height, size.Height));
        }
        return new Size(width, height);
    }

    /// <summary>Places the content: by default every child over the whole of the bounds.</summary>
    protected virtual void ArrangeOverride(Rect bounds)
    {
        foreach (var child in Children) child.Arrange(bounds);
    }

    // ---------------------------------------------------------------- drawing

    /// <summary>Draws the element and then its children, unless it is not visible. A disabled element disables the context for everything it draws.</summary>
    public void Render(DrawContext dc)
    {
        if (Visibility != Visibility.Visible) return;
        bool enabled = dc.Enabled;
        dc.Enabled = enabled && IsEnabled;
        OnRender(dc);
        RenderChildren(dc);
        dc.Enabled = enabled;
    }

    /// <summary>The element's own drawing, under its children.</summary>
    protected virtual void OnRender(DrawContext dc) { }

    protected virtual void RenderChildren(DrawContext dc)
    {
        foreach (var child in Children) child.Render(dc);
    }

    // ---------------------------------------------------------------- input

    /// <summary>The deepest visible, enabled element under a point, the last drawn first; null when the point is outside.</summary>
    public virtual Element? HitTest(int x, int y)
    {
        if (Visibility != Visibility.Visible || !IsEnabled || !Bounds.Contains(x, y)) return null;
        foreach (var child in Children.Reverse())
            if (child.HitTest(x, y) is { } hit) return hit;
        return this;
    }

    /// <summary>Whether a click or Tab can give the element the keyboard.</summary>
    public virtual bool Focusable => false;

    /// <summary>An overlay's owner: a press on it leaves the overlay open for the owner to deal with.</summary>
    public virtual Element? OverlayOwner => null;

    public bool IsFocused => Form is { } form && form.Focused == this;

    /// <summary>The pointer is over this element or something inside it.</summary>
    public bool IsMouseOver => Form?.Hovered is { } hovered && hovered.IsWithin(this);

    /// <summary>The mouse went down on this element and has not come up yet.</summary>
    public bool IsPressed => Form is { } form && form.Pressed == this;

    /// <summary>This element is the given one or inside it.</summary>
    internal bool IsWithin(Element? ancestor)
    {
        for (Element? e = this; e is not null; e = e.Parent)
            if (e == ancestor) return true;
        return false;
    }

    protected internal virtual void OnMouseDown(int x, int y, bool right) { }

    /// <summary>The release of a press on this element; over says whether it came up over it.</summary>
    protected internal virtual void OnMouseUp(int x, int y, bool over) { }

    /// <summary>The pointer moved: over this element, or anywhere while pressed on it.</summary>
    protected internal virtual void OnMouseMove(int x, int y, bool pressed) { }

    /// <summary>A second press on this element soon after the first, in place of its OnMouseDown.</summary>
    protected internal virtual void OnDoubleClick(int x, int y) { }

    /// <summary>True when the wheel was used here; otherwise it goes on to the parent.</summary>
    protected internal virtual bool OnWheel(int delta) => false;

    /// <summary>True when the key was used here; otherwise it goes on to the parent.</summary>
    protected internal virtual bool OnKey(FormKey key, bool shift) => false;

    protected internal virtual void OnText(char c) { }

    protected internal virtual void OnTick(long now) { }

    protected internal virtual void OnFocusChanged(bool focused) { }
}
