/*
 * A tab strip: the headers run left to right along a strip TabHeight pixels high, with a two-pixel
 * gap between them, over a sunken pane. Every page is measured and arranged into the same pane.
 * Only the page at SelectedIndex is rendered or hit-tested. TabWidth is the one source of header
 * widths, shared by rendering, hit-testing in OnMouseDown, and the desired width through
 * TabsWidth. Pressing a header selects its page and raises SelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PellaDex.Forms.Drawing;
using PellaDex.Forms.Layout;

namespace PellaDex.Forms.Controls;

/// <summary>
/// Classic tab strip: pages behind labelled tabs along the top, only the selected
/// one drawn and hittable.
/// </summary>
public sealed class TabControl : Element
{
    const int TabHeight = 17;

    private readonly List<TabItem> _pages = [];
    public IReadOnlyList<TabItem> Pages => _pages;

    private int _selected;
    public int SelectedIndex
    {
        get => _selected;
        // With no pages the index clamps to 0, which RenderChildren and HitTest treat as having
        // nothing selected.
        set { if (Set(ref _selected, Math.Clamp(value, 0, Math.Max(0, _pages.Count - 1)), nameof(SelectedIndex))) SelectionChanged?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>The width the tab headers take along the top.</summary>
    public int HeadersWidth => TabsWidth();

    public event EventHandler? SelectionChanged;

    public override IEnumerable<Element> Children => _pages;

    /// <summary>
    /// Adopt is applied to each page as it is added. Pages can only be added, never removed.
    /// </summary>
    public void Add(TabItem page) => _pages.Add(Adopt(page));

    protected override Size MeasureOverride(Size available)
    {
        // Pages are measured in what remains below the strip, less 8 more, deflated by a thickness
        // of 4.
        var inner = new Size(available.Width, Math.Max(0, available.Height - TabHeight - 8)).Deflate(new Thickness(4));
        var longest = new Size(0, 0);
        foreach (var page in _pages)
        {
            var s = page.Measure(inner);
            longest = new Size(Math.Max(longest.Width, s.Width), Math.Max(longest.Height, s.Height));
        }
        // Wide enough for the widest page plus its border, and never narrower than the strip of
        // headers.
        return new Size(Math.Max(longest.Width + 8, TabsWidth()), longest.Height + TabHeight + 8);
    }

    protected override void ArrangeOverride(Rect bounds)
    {
        // Every page gets the same pane, so switching tabs needs no new layout.
        var pane = new Rect(bounds.X, bounds.Y + TabHeight, bounds.Width, Math.Max(0, bounds.Height - TabHeight)).Deflate(new Thickness(4));
        foreach (var page in _pages) page.Arrange(pane);
    }

    protected override void OnRender(DrawContext dc)
    {
        var pane = new Rect(Bounds.X, Bounds.Y + TabHeight, Bounds.Width, Math.Max(0, Bounds.Height - TabHeight));
        dc.Panel(pane);
        dc.Bevel(pane, sunken: true);
        var x = Bounds.X;
        for (var i = 0; i < _pages.Count; i++)
        {
            var width = TabWidth(i);
            var tab = new Rect(x, Bounds.Y, width, TabHeight);
            // The selected header falls back to the plain Tab skin when the theme has no
            // TabPressed skin.
            dc.SkinOr(i == _selected ? Theme.TabPressed ?? Theme.Tab : Theme.Tab, tab, Theme.Light, i == _selected);
            var label = _pages[i].Header;
            var h = dc.LineHeight(Theme.DefaultFont);
            dc.Text(label, x + (width - dc.Measure(label, Theme.DefaultFont, bold: true)) / 2,
                Bounds.Y + (TabHeight - h) / 2, i == _selected ? Theme.ButtonPressedText : Theme.ButtonText,
                Theme.DefaultFont, bold: true);
            // This two-pixel gap must match the one in OnMouseDown and TabsWidth, or presses would
            // land on the wrong header.
            x += width + 2;
        }
    }

    public override Element? HitTest(int x, int y)
    {
        if (!Bounds.Contains(x, y) || Visibility != Visibility.Visible) return null;
        // A press on the strip goes to the control itself, so OnMouseDown can choose a tab.
        if (y < Bounds.Y + TabHeight || _selected >= _pages.Count) return this;
        // Only the selected page receives input. Misses inside the pane fall back to the control.
        return _pages[_selected].HitTest(x, y) ?? this;
    }

    protected override void RenderChildren(DrawContext dc)
    {
        if (_selected < _pages.Count) _pages[_selected].Render(dc);
    }

    protected internal override void OnMouseDown(int x, int y, bool right)
    {
        var tabX = Bounds.X;
        for (var i = 0; i < _pages.Count; i++)
        {
            var width = TabWidth(i);
            // Only a press inside the strip's height can select a tab.
            if (y < Bounds.Y + TabHeight && x >= tabX && x < tabX + width) { SelectedIndex = i; return; }
            tabX += width + 2;
        }
    }

    /// <summary>
    /// A header is its bold label's width plus 16, and at least 58: a 30-pixel label gives 58 and a
    /// 50-pixel one gives 66.
    /// </summary>
    int TabWidth(int i) => Math.Max(58, Theme.Measure(Theme.DefaultFont, _pages[i].Header, bold: true) + 16);
    int TabsWidth() => Enumerable.Range(0, _pages.Count).Sum(i => TabWidth(i) + 2);
}

/// <summary>A page in a <see cref="TabControl"/>.</summary>
public sealed class TabItem : Element
{
    public string Header { get; set; } = "";
    private Element? _content;
    public Element? Content { get => _content; set => _content = value is null ? null : Adopt(value); }

    public override IEnumerable<Element> Children => _content is null ? [] : [_content];
}
