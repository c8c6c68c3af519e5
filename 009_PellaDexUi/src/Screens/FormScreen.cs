using PellaDex.Data.Views;
using PellaDex.Forms;

namespace PellaDex.Ui.Screens;

/// <summary>A screen one of the engine's forms draws over its blank background picture (view 8000).</summary>
public abstract class FormScreen : Screen
{
    /// <summary>
    /// One full 640×480 background shared by every form screen.
    /// </summary>
    private static readonly ViewNode _blank = new(8000, new WidgetBase(0, 0, 0, 640, 480, 2, 2), null, [], "", null);

    protected FormScreen(UiApp app, Form form) : base(app, new ViewWindow(app.Assets, _blank, 5, _blank.ClassId))
    {
        Form = form;
        app.Assets.Cursor.Show(50);
        app.Forms.Show(form);
    }

    public Form Form { get; }

    /// <summary>
    /// Input goes to the form, so the screen itself ignores it.
    /// </summary>
    public override void Handle(UiMessage message, long now) { }

    /// <summary>
    /// Closing the screen must also close its form.
    /// </summary>
    public override void Closed() => App.Forms.Close(Form);
}
