using PellaDex.Forms.Drawing;
using PellaDex.Forms.Input;
using PellaDex.Forms.Layout;
using PellaDex.Forms.Markup;
using PellaDex.Render.TrueColor;

namespace PellaDex.Forms;

/// <summary>The root of one window of controls: its content, the bindings
/// the markup made, the keyboard focus, overlays above the content (a combo
/// box's list), and the input the host hands it, routed to the element under
/// the pointer or holding the focus.</summary>
public sealed class Form : Element
{
    /// <summary>A second press on the same element within this many milliseconds is a double click.</summary>
    private const int DoubleClickTime = 400;

    private Element? _content;
    private readonly List<(Element Element, Rect Bounds)> _overlays = [];
    private Element? _lastClick;
    private long _now, _lastClickAt;

    public Element? Content { get => _content; set => _content = value is null ? null : Adopt(value); }
    public override IEnumerable<Element> Children => _content is null ? [] : [_content];

    /// <summary>The object the markup's event handlers are looked up on first.</summary>
    public object? CodeBehind { get; set; }

    /// <summary>Every binding the markup declared; Bind refreshes them.</summary>
    public List<Binding> Bindings { get; } = [];

    /// <summary>Fills the form's bounds with the theme's backdrop first: a form that is a whole screen.</summary>
    public bool Backdrop { get; set; }

    public Color? Background { get; set; }

    /// <summary>The element with the keyboard, or null.</summary>
    public Element? Focused { get; private set; }

    /// <summary>The element under the pointer.</summary>
    internal Element? Hovered { get; private set; }

    /// <summary>The element a press went down on, until it comes up.</summary>
    internal Element? Pressed { get; private set; }

    /// <summary>Sets the data context and reads every binding's source.</summary>
    public void Bind(object? dataContext)
    {
        DataContext = dataContext;
        foreach (var binding in Bindings) binding.Refresh();
    }

    /// <summary>The element of a type with a name, or null.</summary>
    public T? Get<T>(string name) where T : Element =>
        Descendants().OfType<T>().FirstOrDefault(e => e.Name == name);

    /// <summary>Gives an element the keyboard (null takes it away); the one losing it hears first.</summary>
    public void Focus(Element? element)
    {
        if (element == Focused) return;
        var old = Focused;
        Focused = element;
        old?.OnFocusChanged(false);
        element?.OnFocusChanged(true);
    }

    /// <summary>Shows an element above the content at a rectangle of the form's own units; showing it again moves it to the top.</summary>
    public void ShowOverlay(Element overlay, Rect bounds)
    {
        _overlays.RemoveAll(o => o.Element == overlay);
        _overlays.Add((Adopt(overlay), bounds));
        overlay.Measure(new Size(bounds.Width, bounds.Height));
        overlay.Arrange(bounds);
    }

    /// <summary>Takes an overlay away. The focus inside it goes back to its owner.</summary>
    public void CloseOverlay(Element overlay)
    {
        if (_overlays.RemoveAll(o => o.Element == overlay) == 0) return;
        if (Focused?.IsWithin(overlay) == true) Focus(overlay.OverlayOwner);
        if (Hovered?.IsWithin(overlay) == true) Hovered = null;
        if (Pressed?.IsWithin(overlay) == true) Pressed = null;
    }

    public bool HasOverlay(Element overlay) => _overlays.Exists(o => o.Element == overlay);

    /// <summary>Lays the form out in an area of the given size, at its origin, then its overlays where they were put.</summary>
    public void Layout(int width, int height)
    {
        Measure(new Size(width, height));
        Arrange(new Rect(0, 0, width, height));
        foreach (var (overlay, bounds) in _overlays)
        {
            overlay.Measure(new Size(bounds.Width, bounds.Height));
            overlay.Arrange(bounds);
        }
    }

    /// <summary>Draws the form and then its overlays over it.</summary>
    public void Draw(DrawContext dc)
    {
        Render(dc);
        foreach (var (overlay, _) in _overlays) overlay.Render(dc);
    }

    protected override void OnRender(DrawContext dc)
    {
        if (Backdrop) dc.Backdrop(Bounds);
        if (Background is { } background) dc.Fill(Bounds, background);
    }

    /// <summary>The clock, handed to every element (overlays too) for carets and repeats.</summary>
    public void Tick(long now)
    {
        _now = now;
        OnTick(now);
        foreach (var element in Descendants().Concat(_overlays.SelectMany(o => o.Element.Descendants().Prepend(o.Element))).ToList())
            element.OnTick(now);
    }

    /// <summary>The element under a point: the newest overlay first, then the form.</summary>
    private Element? Hit(int x, int y)
    {
        for (int i = _overlays.Count - 1; i >= 0; i--)
            if (_overlays[i].Element.HitTest(x, y) is { } hit) return hit;
        return HitTest(x, y);
    }

    /// <summary>True when the point is over the form, or a press is being dragged.</summary>
    public bool MouseMove(int x, int y)
    {
        Hovered = Hit(x, y);
        if (Pressed is { } pressed) pressed.OnMouseMove(x, y, true);
        else Hovered?.OnMouseMove(x, y, false);
        return Pressed is not null || Hovered is not null;
    }

    /// <summary>A press: overlays not pressed on (nor on their owner) close, the focus goes to the nearest focusable element, and the element hears the press, or a double click.</summary>
    public bool MouseDown(int x, int y, bool right)
    {
        var hit = Hovered = Hit(x, y);
        foreach (var (overlay, _) in _overlays.ToList())
            if (hit is null || !hit.IsWithin(overlay) && !hit.IsWithin(overlay.OverlayOwner)) CloseOverlay(overlay);
        if (hit is null) return false;
        var focus = hit;
        while (focus is not null && !focus.Focusable) focus = focus.Parent;
        // A press on nothing focusable leaves the focus where it was.
        if (focus is not null) Focus(focus);
        Pressed = hit;
        if (!right && hit == _lastClick && _now - _lastClickAt <= DoubleClickTime)
        {
            // The pair is used up, so a third press starts a new one.
            _lastClick = null;
            hit.OnDoubleClick(x, y);
        }
        else
        {
            (_lastClick, _lastClickAt) = (right ? null : hit, _now);
            hit.OnMouseDown(x, y, right);
        }
        return true;
    }

    /// <summary>A release goes to the element pressed, telling it whether the pointer is still over it.</summary>
    public bool MouseUp(int x, int y)
    {
        var hit = Hovered = Hit(x, y);
        if (Pressed is not { } pressed) return hit is not null;
        Pressed = null;
        pressed.OnMouseUp(x, y, hit?.IsWithin(pressed) == true);
        return true;
    }

    /// <summary>The wheel goes to the element under the pointer (else the focused one) and up its parents until one uses it.</summary>
    public bool Wheel(int delta)
    {
        for (var e = Hovered ?? Focused; e is not null; e = e.Parent)
            if (e.OnWheel(delta)) return true;
        return false;
    }

    /// <summary>A key goes to the newest overlay, then the focused element and up its parents; Tab unused by them moves the focus.</summary>
    public bool Key(FormKey key, bool shift)
    {
        if (_overlays.Count > 0 && Focused?.IsWithin(_overlays[^1].Element) != true && _overlays[^1].Element.OnKey(key, shift)) return true;
        for (var e = Focused; e is not null; e = e.Parent)
            if (e.OnKey(key, shift)) return true;
        if (key != FormKey.Tab) return false;
        // Shift+Tab walks back. From no focus, Tab starts at the first element and Shift+Tab at the last.
        var order = Descendants().Where(e => e.Focusable && e.IsEnabled && e.Visibility == Visibility.Visible).ToList();
        if (order.Count == 0) return false;
        int at = Focused is null ? (shift ? order.Count : -1) : order.IndexOf(Focused);
        Focus(order[((at + (shift ? -1 : 1)) % order.Count + order.Count) % order.Count]);
        return true;
    }

    /// <summary>A typed character goes to the focused element; false with nothing focused.</summary>
    public bool Text(char c)
    {
        if (Focused is null) return false;
        Focused.OnText(c);
        return true;
    }
}
