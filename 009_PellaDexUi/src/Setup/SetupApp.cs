/*
 * Builds the setup screen by wrapping a SetupModel in a themed form host, then passes the
 * per-frame tick, drawing and input through to that host. The constructor makes body and heading
 * text from one font and builds a theme that picks the heading text for one font index. It then
 * reads the "Setup" form, binds it to the model and shows it. The host's scale is worked out again
 * on every draw from the canvas width.
 */
using PellaDex.Forms;
using PellaDex.Forms.Drawing;
using PellaDex.Forms.Input;
using PellaDex.Render;
using PellaDex.Render.Fonts;
using PellaDex.Render.TrueColor;
using PellaDex.Ui.Forms;

namespace PellaDex.Ui.Setup;

/// <summary>The setup screen: the "Setup" form, bound to its model and shown
/// over a dark background.</summary>
public sealed class SetupApp
{
    private readonly FormHost _forms;
    /// <summary>
    /// The theme maps this font index to the heading text, and every other index to the body text.
    /// </summary>
    private const int HeadingFont = 0x4;
    /// <summary>
    /// Draw divides the canvas width by this value to get the whole-number scale.
    /// </summary>
    private const int LayoutWidth = 640;

    public SetupApp(ModernFont font, SetupModel model)
    {
        Model = model;
        TextSettings settings = new()
        {
            Modern = font,
            Mode = TextMode.Modern,
        };
        BitmapText text = BitmapText.ModernOnly(settings, 7);
        BitmapText heading = BitmapText.ModernOnly(settings, 11);
        Theme theme = new()
        {
            Fonts = i => i == HeadingFont ? heading : text,
            Art = new NoArt(),
            Panel = Color.Rgb(18, 21, 32),
            PanelFrame = Color.Rgb(128, 136, 156),
            Heading = Color.Rgb(230, 190, 60),
            Well = Color.Rgb(6, 8, 14),
            ButtonText = Color.Rgb(25, 28, 40),
        };
        // The model is passed to the form reader and is also bound afterwards, so the form's
        // controls work on this same instance.
        Form form = GameForms.Read("Setup", model);
        form.Bind(model);
        _forms = new FormHost(theme);
        _forms.Show(form);
    }

    public SetupModel Model { get; }
    /// <summary>
    /// False when no form is on top, or when the top form has no focused control.
    /// </summary>
    public bool HasFocus => _forms.Top?.Focused is not null;

    public void Tick(long now)
    {
        // The model copies the worker's latest progress before the host ticks, so the forms work
        // from this frame's values.
        Model.Tick();
        _forms.Tick(now);
    }

    /// <summary>The setup screen, scaled by whole steps to the window's width.</summary>
    public void Draw(Canvas canvas)
    {
        // Integer division gives whole steps: a 1280-wide canvas gives 2, 1919 also gives 2, and
        // anything under 1280 stays at 1.
        _forms.Scale = Math.Max(1, canvas.Width / LayoutWidth);
        // The background is cleared first and the forms are drawn over it.
        canvas.Clear(Color.Rgb(10, 12, 20));
        _forms.Draw(canvas);
    }

    public bool MouseMove(int x, int y) => _forms.MouseMove(x, y);
    public bool MouseDown(int x, int y) => _forms.MouseDown(x, y, false);
    public bool MouseUp(int x, int y) => _forms.MouseUp(x, y);
    public bool Wheel(int delta) => _forms.Wheel(delta);

    public bool Key(UiKey key, bool shift)
    {
        // Keys with no form equivalent are reported as unhandled by returning false.
        if (UiApp.ToFormKey(key) is FormKey forms)
        {
            return _forms.Key(forms, shift);
        }
        return false;
    }

    public void Text(string text)
    {
        // Typed text reaches the forms one character at a time, and an empty string sends nothing.
        foreach (char c in text)
        {
            _forms.Text(c);
        }
    }

    /// <summary>The screen draws no pictures.</summary>
    private sealed class NoArt : IArtSource
    {
        /// <summary>
        /// Every lookup returns null, whatever the name.
        /// </summary>
        public RgbaImage? Get(string name) => null;
    }
}
