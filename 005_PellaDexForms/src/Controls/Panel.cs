using PellaDex.Forms.Drawing;
using PellaDex.Forms.Layout;
using PellaDex.Render.TrueColor;
namespace PellaDex.Forms.Controls;

/// <summary>Base for panels that hold ordered children, each panel one layout strategy:
/// <see cref="StackPanel"/>, <see cref="Grid"/>, <see cref="CanvasPanel"/>, <see cref="DockPanel"/>.</summary>
public abstract class Panel : Element
{
    private readonly List<Element> _items = [];

    public IReadOnlyList<Element> Items => _items;
    public Color? Background { get; set; }

    public override IEnumerable<Element> Children => _items;

    /// <summary>
    /// Adopt makes this panel the child's parent before the child is stored.
    /// </summary>
    public void Add(Element child) => _items.Add(Adopt(child));
    /// <summary>
    /// The child is detached from this panel even if it was not in the list.
    /// </summary>
    public void Remove(Element child) { _items.Remove(child); child.Parent = null; }
    public void ClearItems() { foreach (var c in _items) c.Parent = null; _items.Clear(); }

    protected override void OnRender(DrawContext dc) { if (Background is { } back) dc.Fill(Bounds, back); }

    /// <summary>
    /// Only collapsed children are left out of layout. Other non-visible children still take room.
    /// </summary>
    protected IEnumerable<Element> Shown => _items.Where(c => c.Visibility != Visibility.Collapsed);
}
