using PellaDex.Forms;

namespace PellaDex.Ui.Forms;

/// <summary>
/// Asks whether to turn on the game's fixes. Turning them on sets them all; keeping leaves
/// the game as it was. Either way the question is marked as asked.
/// </summary>
public sealed class FixesDialog : Observable
{
    private readonly UiApp _app;

    /// <summary>
    /// The constructor is private, so the dialog is only made and shown through Show.
    /// </summary>
    private FixesDialog(UiApp app)
    {
        _app = app;
        Form = GameForms.Read("Fixes", this);
        Form.Bind(this);
    }

    public Form Form { get; }

    /// <summary>The dialog's question.</summary>
    public string Message =>
        "PellaDex can fix bugs to the original game, such as ships given to the computer " +
        "never reaching it, trades of over 21 ships losing some, and fast shots missing " +
        "planets. Turn on all the fixes?";

    /// <summary>The footnote under the question.</summary>
    public string Note =>
        "They apply to new games; a game already started keeps its rules. Each fix can be " +
        "turned on or off in Options, GAME. Network games use the host's.";

    public static FixesDialog Show(UiApp app)
    {
        var dialog = new FixesDialog(app);
        app.Forms.Show(dialog.Form);
        return dialog;
    }

    public void OnTurnOn()
    {
        // Every fix named in FixNames is turned on. Keeping changes none of them.
        foreach (string fix in Preferences.FixNames.Values) _app.Preferences.Set(fix, 1);
        Answered();
    }

    public void OnKeep() => Answered();

    private void Answered()
    {
        // The question is marked as asked on both answers, before the dialog closes.
        _app.Preferences.Set("AskedFixes", 1);
        _app.Forms.Close(Form);
    }
}
