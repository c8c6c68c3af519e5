using PellaDex.Forms;
using PellaDex.Forms.Controls;

namespace PellaDex.Ui.Forms;

/// <summary>
/// The chat bar: a line of text for the other players. Send says a line which is not blank
/// and puts the bar away.
/// </summary>
public sealed class ChatBar : Observable
{
    private readonly UiApp _app;

    /// <summary>Opens the chat bar over the running game.</summary>
    public static ChatBar Open(UiApp app)
    {
        var bar = new ChatBar(app);
        app.Forms.Show(bar.Form);
        // Focus goes to the form's "Line" box, so typing goes straight into it.
        bar.Form.Focus(bar.Form.Get<TextBox>("Line"));
        return bar;
    }

    private ChatBar(UiApp app)
    {
        _app = app;
        Form = GameForms.Read("Chat", this);
        Form.Bind(this);
    }

    public Form Form { get; }

    private string _line = "";

    /// <summary>The line being written.</summary>
    public string Line { get => _line; set => Set(ref _line, value); }

    public void OnSend()
    {
        // Empty or whitespace-only lines are not said. Without a session or link nothing is sent.
        // The bar closes either way.
        if (Line.Trim().Length > 0) _app.Session?.Link?.Say(Line);
        Close();
    }

    public void Close() => _app.Forms.Close(Form);
}
