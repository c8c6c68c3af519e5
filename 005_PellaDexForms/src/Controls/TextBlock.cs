/*
 * Static text that is measured into lines and then drawn line by line. MeasureOverride either
 * splits on newlines or, when wrapping is on and the width is bounded, wraps to that width. It
 * stores the lines in _lines for OnRender and caches the resulting size. The cache is reused only
 * while the text object, width limit, font, weight, theme scale and a probe measurement all stay
 * the same. OnRender picks a colour from Foreground or the Look and draws only the rows inside the
 * clip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PellaDex.Forms.Drawing;
using PellaDex.Forms.Layout;
using PellaDex.Render.TrueColor;

namespace PellaDex.Forms.Controls;

/// <summary>Static text, wrapped to its width when wrapping is on.</summary>
public sealed class TextBlock : Element
{
    /// <summary>Which text look of the theme it uses when it has no colour of its own.</summary>
    public string Look { get; set; } = "Normal";

    private string _text = "";
    public string Text
    {
        get => _text;
        set => Set(ref _text, value ?? "", nameof(Text));
    }
    public Color? Foreground { get; set; }
    public int? Font { get; set; }
    public bool Bold { get; set; }
    public bool TextWrapping { get; set; }
    public TextAlignment TextAlignment { get; set; }

    private int FontIndex => Font ?? Theme.DefaultFont;

    private IReadOnlyList<string> _lines = [];

    protected override Size MeasureOverride(Size available)
    {
        int Width(string line) => Theme.Measure(FontIndex, line, Bold);
        // -1 means no wrapping: lines break only at newlines.
        var limit = TextWrapping && available.Width < Size.Infinite ? available.Width : -1; // measure may arrive unlimited
        // Measuring a fixed sample lets a change in font metrics invalidate the cache even when
        // the other keys stay the same.
        var probe = Theme.Measure(FontIndex, "Wg0", Bold);
        // The text is compared by reference, so a new string with equal contents is simply
        // measured again.
        if (_wrapped is { } saved && ReferenceEquals(saved.Text, _text) && saved.Limit == limit && saved.Font == FontIndex
            && saved.Bold == Bold && saved.Scale == Theme.Scale && saved.Probe == probe) return saved.Measured;
        // _lines changes only here, on a cache miss, so OnRender shows whatever the last measure
        // produced.
        _lines = limit < 0 ? _text.Split('\n') : TextWrap.Lines(Width, _text, limit);
        var wide = _lines.Count == 0 ? 0 : _lines.Max(Width);
        // One extra pixel of width is added. The height is one line height per line, so empty text
        // measures as zero high.
        var size = new Size(wide + 1, _lines.Count * Theme.LineHeight(FontIndex));
        _wrapped = (_text, limit, FontIndex, Bold, Theme.Scale, probe, size);
        return size;
    }
    private (string Text, int Limit, int Font, bool Bold, int Scale, int Probe, Size Measured)? _wrapped;

    protected override void OnRender(DrawContext dc)
    {
        // An explicit Foreground wins. Otherwise any Look not listed falls back to the panel text
        // colour.
        var colour = Foreground ?? Look switch
        {
            "Heading" => Theme.Heading,
            "Dim" => Theme.PanelDimText,
            "Bright" => Theme.Text,
            "Muted" => Theme.DimText,
            _ => Theme.PanelText,
        };
        var y = Bounds.Y;
        var rowHeight = dc.LineHeight(FontIndex);
        dc.PushClip(Bounds);                             // the clip keeps a fixed height honest
        foreach (var line in _lines)
        {
            // Rows outside the visible area are skipped, but y still advances so the later rows
            // keep their places.
            if (!dc.RowsVisible(y, rowHeight)) { y += rowHeight; continue; }
            var width = dc.Measure(line, FontIndex, Bold);
            var x = TextAlignment switch
            {
                TextAlignment.Center => Bounds.X + (Bounds.Width - width) / 2,
                TextAlignment.Right => Bounds.Right - width,
                _ => Bounds.X,
            };
            dc.Text(line, x, y, colour, FontIndex, Bold);
            y += rowHeight;
        }
        dc.PopClip();
    }
}
