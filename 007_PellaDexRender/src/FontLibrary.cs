namespace PellaDex.Render;

using PellaDex.Render.Fonts;

/// <summary>The bitmap fonts a game ships, by id, loaded on first use. Every font shares one text-settings object, so a changed setting shows at once.</summary>
public sealed class FontLibrary(Func<string, string> find)
{
    /// <summary>
    /// Pictures are looked up as "&lt;folder&gt;/pft&lt;tag&gt;.toml" through the same lookup the
    /// modern face uses.
    /// </summary>
    public FontLibrary(string folder) : this(name => Path.Combine(folder, name)) { }

    /// <summary>The text-mode settings every font reads; the modern face loads with them.</summary>
    public TextSettings Settings { get; } = new() { Modern = ModernFont.Load(find) };

    /// <summary>
    /// Keyed by file tag, not slot index, so several indexes that name one file share a single
    /// loaded font.
    /// </summary>
    private readonly Dictionary<int, BitmapText> _loaded = [];

    /// <summary>The font a dialogue slot draws in. The low seven bits of the index pick the font file; unknown values fall back to the default font.</summary>
    public BitmapText ForIndex(int index)
    {
        // Only the low seven bits count: 0x83 and 3 both load pft12.toml, while 0, 5 and 7 to 127
        // load pft9.
        var tag = (index & 0x7F) switch { 1 => 10, 2 => 11, 3 => 12, 4 => 14, 6 => 8, _ => 9 };
        if (!_loaded.TryGetValue(tag, out var font))
        {
            font = BitmapText.Load(find($"pft{tag}.toml"));
            font.Settings = Settings;
            _loaded[tag] = font;
        }
        return font;
    }
}
