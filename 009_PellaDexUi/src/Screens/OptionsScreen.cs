/*
 * Reads the Options form for a new OptionsModel and binds it. The model is kept so that each
 * screen tick is passed to its Tick method.
 */
using PellaDex.Ui.Forms;
using PellaDex.Ui.Widgets;

namespace PellaDex.Ui.Screens;

public sealed class OptionsScreen : FormScreen
{
    private readonly OptionsModel _model;

    public OptionsScreen(UiApp app) : this(app, new OptionsModel(app)) { }

    private OptionsScreen(UiApp app, OptionsModel model)
        : base(app, PellaDex.Ui.Forms.GameForms.Read("Options", model))
    {
        _model = model;
        Form.Bind(model);
    }

    public override void Tick(long now) => _model.Tick();
}
