using PellaDex.Forms;
using PellaDex.Forms.Markup;

namespace PellaDex.Ui.Forms;

// The interface's own layouts, one per screen, kept as embedded markup
// resources and read through the form reader.
public static class GameForms
{
    /// <summary>
    /// Name "X" reads resource PellaDex.Ui.Forms.Markup.X.xml. An unknown name throws
    /// FileNotFoundException carrying the name.
    /// </summary>
    public static string Markup(string name)
    {
        using var text = typeof(GameForms).Assembly
            .GetManifestResourceStream(
                $"PellaDex.Ui.Forms.Markup.{name}.xml")
            ?? throw new FileNotFoundException(name);
        using var r = new StreamReader(text);
        return r.ReadToEnd();
    }

    /// <summary>
    /// Every call reads and parses the markup anew.
    /// </summary>
    public static Form Read(string name, object? codeBehind = null) =>
        new FormReader().Read(Markup(name), codeBehind);
}
