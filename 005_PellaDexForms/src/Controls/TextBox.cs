/*
 * A one-line text field. Text is capped at MaxLength and raises TextChanged, and Return raises
 * Submitted. The caret is an index into the text, and _scroll is a pixel offset that OnRender
 * adjusts to keep the caret in view. The _all flag marks the whole contents as selected: gaining
 * focus or a double-click sets it, and typing, editing keys or a later click clear it. OnTick
 * feeds the current time that drives the caret blink. The same time, captured in _focusedAt, lets
 * the first click after focusing be told apart.
 */
using System;
using PellaDex.Forms.Drawing;
using PellaDex.Forms.Input;
using PellaDex.Forms.Layout;

namespace PellaDex.Forms.Controls;

/// <summary>A single-line text entry with a caret and horizontal scrolling.</summary>
public sealed class TextBox : Element
{
    private string _text = "";
    public string Text
    {
        get => _text;
        // Overlong text is cut to MaxLength and the caret is pulled back inside it. The selection
        // is dropped unless the box is focused. Nothing fires when Set reports no change.
        set { if (Set(ref _text, (value ?? "").Length <= MaxLength ? value ?? "" : (value ?? "")[..MaxLength], nameof(Text))) { _caret = Math.Min(_caret, _text.Length); if (!IsFocused) _all = false; TextChanged?.Invoke(this, EventArgs.Empty); } }
    }
    public bool IsPassword { get; set; }
    public int MaxLength { get; set; } = 200;
    public int? Font { get; set; }
    private int FontIndex => Font ?? Theme.DefaultFont;

    /// <summary>
    /// Ghost text shown in an empty box while it is not focused (e.g. "Search").
    /// Empty when the field has no hint.
    /// </summary>
    public string Placeholder { get; set; } = "";
    public int Caret => _caret;
    private int _caret;
    private int _scroll;
    private const int BlinkTime = 500;
    private long _now;
    private long _focusedAt;

    /// <summary>The contents are selected: the next thing typed replaces them all, as on a classic entry field.</summary>
    public bool AllSelected => _all && _text.Length > 0;
    private bool _all;
    private bool _focusedByClick;

    public event EventHandler? TextChanged;
    public event EventHandler? Submitted;

    public override bool Focusable => true;
    protected override Size MeasureOverride(Size available) => new(80, Math.Max(18, Theme.LineHeight(FontIndex) + 6));

    /// <summary>
    /// Masking keeps one character per character, so caret indices and measured prefixes still line
    /// up with the real text.
    /// </summary>
    private string Shown => IsPassword ? new string('*', _text.Length) : _text;

    protected override void OnRender(DrawContext dc)
    {
        dc.SkinOr(Theme.Field, Bounds, Theme.Well, true);     // sunken well either way
        var inner = Bounds.Deflate(new Thickness(Theme.FieldTextInset, 2, Theme.FieldTextInset - 2, 2));
        // The caret's pixel offset is the width of the shown text before it.
        var caretPos = dc.Measure(Shown[.._caret], FontIndex);
        // The view scrolls just enough to keep the caret two pixels inside the edge: an inner
        // width of 100 and a caret at 130 with no scroll give a scroll of 32.
        if (caretPos - _scroll > inner.Width - 2) _scroll = caretPos - inner.Width + 2;
        else if (caretPos - _scroll < 0) _scroll = Math.Max(0, caretPos);

        var lh = dc.LineHeight(FontIndex);
        var textY = inner.Y + (inner.Height - lh) / 2;
        dc.PushClip(inner);
        // The selection highlight covers the whole shown text, shifted by the scroll.
        if (IsFocused && AllSelected) dc.Fill(new Rect(inner.X - _scroll, textY, dc.Measure(Shown, FontIndex), lh), Theme.Selection);
        // The placeholder appears only when the box is empty and unfocused. An empty but focused
        // box draws the caret instead.
        if (_text.Length == 0 && !IsFocused) dc.Text(Placeholder, inner.X, textY, Theme.DimText, FontIndex);
        else dc.Text(Shown, inner.X - _scroll, textY, Theme.Text, FontIndex);
        // The caret is shown during the first 500 of every 1000 units of time since _focusedAt.
        // Actions reset _focusedAt, so the caret reappears at once. It is hidden while everything
        // is selected.
        if (IsFocused && !AllSelected && (_now - _focusedAt) / BlinkTime % 2 == 0)
            dc.Fill(new Rect(inner.X + caretPos - _scroll, textY, 1, lh), Theme.Accent);
        dc.PopClip();
    }

    protected internal override void OnTick(long now) => _now = now;

    protected internal override void OnFocusChanged(bool focused)
    {
        // Focusing in either direction moves the caret to the end and resets the blink.
        _focusedAt = _now;
        _all = focused;                                  // gaining focus selects the whole contents
        _focusedByClick = false;
        _caret = _text.Length;
    }

    protected internal override void OnMouseDown(int x, int y, bool right)
    {
        // A press in the same tick as gaining focus is the press that focused the box. It is
        // swallowed once, so the whole-contents selection survives it.
        if (_all && !_focusedByClick && _focusedAt == _now) { _focusedByClick = true; return; }   // the click that focused it
        _all = false;
        Theme.Fonts(FontIndex);
        // The press's x position is turned into a pixel offset within the scrolled text.
        var target = x - (Bounds.X + Theme.FieldTextInset) + _scroll;
        _caret = 0;
        while (_caret < _text.Length && Theme.Measure(FontIndex, Shown[..(_caret + 1)]) <= target) _caret++;
        _focusedAt = _now;
    }

    protected internal override void OnDoubleClick(int x, int y)
    {
        _all = true;
        _caret = _text.Length;
        _focusedAt = _now;
    }

    protected internal override void OnText(char c)
    {
        if (char.IsControl(c)) return;
        // While everything is selected, the first typed character clears the text before it is
        // inserted.
        if (AllSelected) { Text = ""; _caret = 0; }      // typing replaces the selection
        _all = false;
        // At MaxLength a typed character is dropped rather than cut off by the setter.
        if (_text.Length >= MaxLength) return;
        var after = _caret;
        Text = _text.Insert(after, c.ToString());
        _caret = after + 1;
        _focusedAt = _now;
    }

    protected internal override bool OnKey(FormKey key, bool shift)
    {
        _focusedAt = _now;
        // While everything is selected, Backspace or Delete clears the text in one go.
        if (AllSelected && key is FormKey.Backspace or FormKey.Delete) { _all = false; Text = ""; _caret = 0; return true; }
        // Caret moves end the selection.
        if (key is FormKey.Left or FormKey.Right or FormKey.Home or FormKey.End) _all = false;
        switch (key)
        {
            case FormKey.Left: _caret = Math.Max(0, _caret - 1); return true;
            case FormKey.Right: _caret = Math.Min(_text.Length, _caret + 1); return true;
            case FormKey.Home: _caret = 0; return true;
            case FormKey.End: _caret = _text.Length; return true;
            // Backspace at the start and Delete at the end fall through to the case that swallows
            // them.
            case FormKey.Backspace when _caret > 0:
                { var at = _caret - 1; Text = _text.Remove(at, 1); _caret = at; return true; }
            case FormKey.Delete when _caret < _text.Length:
                Text = _text.Remove(_caret, 1); return true;
            case FormKey.Return: Submitted?.Invoke(this, EventArgs.Empty); return true;
            // These keys are reported handled without changing anything here. Inserting characters
            // is left to OnText.
            case FormKey.Backspace or FormKey.Delete or FormKey.Space: return true;
            default: return false;
        }
    }
}
