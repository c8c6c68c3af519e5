using PellaDex.Forms.Drawing;
using PellaDex.Forms.Input;
using PellaDex.Render.TrueColor;

namespace PellaDex.Forms;

/// <summary>The form stack: the top form is modal, the rest is what is behind
/// it.</summary>
public sealed class FormHost
{
    private readonly List<Form> _forms = [];

    public FormHost(Theme theme)
    {
        Theme = theme;
        // Every mouse point and canvas size is divided by this, so it starts at 1. A scale of 0
        // would make those integer divisions throw.
        Scale = 1;
    }

    /// <summary>The colours forms draw with. Every form shown is given it.</summary>
    public Theme Theme { get; }

    /// <summary>The host's own zoom. Mouse points arrive in pixels and are
    /// divided by this on the way in, so a form lays out and draws at logical
    /// size even when the host is enlarged.</summary>
    public int Scale { get; set; }

    public IReadOnlyList<Form> Forms => _forms;

    /// <summary>The top of the stack - modal - or null.</summary>
    public Form? Top => _forms.Count > 0 ? _forms[^1] : null;

    /// <summary>Brings a form to the top, opening it if it is not already in
    /// the stack. Showing a form already open raises it.</summary>
    public void Show(Form form)
    {
        form.Theme = Theme;
        // Remove then Add raises a form that is already open without listing it twice. For a form
        // not yet in the stack, Remove does nothing.
        _forms.Remove(form);
        _forms.Add(form);
    }

    public void Close(Form form) => _forms.Remove(form);

    public bool Contains(Form form) => _forms.Contains(form);

    /// <summary>Closes everything - a new game starting over what was open.</summary>
    public void Clear() => _forms.Clear();

    /// <summary>The game clock, pushed in by Tick. Whatever is open
    /// reads it as the current time every time it redraws at all.</summary>
    public long Now { get; private set; }

    public void Tick(long now)
    {
        Now = now;
        // Timers may close forms, so walk a copy.
        foreach (var form in _forms.ToList()) form.Tick(now);
    }

    public void Draw(Canvas canvas)
    {
        // Every form reads its fonts through the theme, so its scale has to be
        // set before any of them draws - and the host's, which is where a
        // window's scale arrives from, wins over whatever the theme carried.
        Theme.Scale = Scale;
        var context = new DrawContext(canvas, Theme, Scale, 0, 0, Now);
        // Drawn bottom first, so the top form is painted last and covers everything behind it.
        foreach (var form in _forms)
        {
            // Layout works in logical space: the host has handed mouse points
            // divided by its scale, so the area it is measured against is the
            // canvas in those units, not the canvas in pixels.
            form.Layout(canvas.Width / Scale, canvas.Height / Scale);
            form.Draw(context);
        }
    }

    /// <summary>The tooltip, drawn by whoever owns the surface rather than by
    /// a form: it has to sit above every form, and a form is one level of the
    /// stack, so a tip drawn into the top form's canvas would be covered by
    /// every form opened after it. x and y are pixels, like every other point
    /// the host is handed - this converts them.</summary>
    public void DrawTip(Canvas canvas, string text, int x, int y)
    {
        Theme.Scale = Scale;
        var dc = new DrawContext(canvas, Theme, Scale, 0, 0, Now);
        int font = Theme.DefaultFont;
        // Each paragraph wrapped by words; lines of the first one are flagged.
        string[] paragraphs = text.Split('\n');
        var lines = new List<(string Text, bool First)>();
        for (int p = 0; p < paragraphs.Length; p++)
        {
            bool first = p == 0;
            string line = "";
            foreach (string word in paragraphs[p].Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string wider = line.Length == 0 ? word : line + " " + word;
                // The line.Length check means a single word wider than 220 still gets a line of
                // its own, and no empty line is pushed ahead of it.
                if (line.Length > 0 && dc.Measure(wider, font, first) > 220)
                {
                    lines.Add((line, first));
                    line = word;
                }
                else
                {
                    line = wider;
                }
            }
            // An empty paragraph still adds an empty line, so "a\n\nb" keeps its blank line. Split
            // always returns at least one entry, so lines is never empty and Max below cannot
            // throw.
            lines.Add((line, first));
        }
        int lineHeight = dc.LineHeight(font);
        // The 8 is 4 on each side, matching the text drawn at left + 4.
        int width = lines.Max(l => dc.Measure(l.Text, font, l.First)) + 8;
        int height = lines.Count * lineHeight + 6;
        int scale = Scale;
        int screenW = canvas.Width / scale, screenH = canvas.Height / scale;
        // Below and to the right of the pointer, and back inside the screen.
        int left = Math.Clamp(x / scale + 12, 0, Math.Max(0, screenW - width));
        // For example, a pointer at y = 300 with scale 2 is 150. A box 40 high goes at 166 if 206
        // fits the screen, and otherwise above the pointer at 150 - 40 - 4 = 106.
        int top = y / scale + 16 + height <= screenH ? y / scale + 16 : Math.Max(0, y / scale - height - 4);
        var box = new Layout.Rect(left, top, width, height);
        dc.Fill(box, Theme.Well);
        dc.Outline(box, Theme.Accent);
        for (int i = 0; i < lines.Count; i++)
            dc.Text(lines[i].Text, left + 4, top + 3 + i * lineHeight, Theme.Text, font, lines[i].First);
    }

    /// <summary>
    /// Only the top form receives input, which is what makes it modal. With no form open, every
    /// handler returns false.
    /// </summary>
    public bool MouseMove(int x, int y) => Top?.MouseMove(x / Scale, y / Scale) ?? false;

    public bool MouseDown(int x, int y, bool right) => Top?.MouseDown(x / Scale, y / Scale, right) ?? false;

    public bool MouseUp(int x, int y) => Top?.MouseUp(x / Scale, y / Scale) ?? false;

    /// <summary>
    /// Only points are divided by Scale. Wheel deltas, keys and characters pass through unchanged.
    /// </summary>
    public bool Wheel(int delta) => Top?.Wheel(delta) ?? false;

    public bool Key(FormKey key, bool shift) => Top?.Key(key, shift) ?? false;

    public bool Text(char c) => Top?.Text(c) ?? false;
}
