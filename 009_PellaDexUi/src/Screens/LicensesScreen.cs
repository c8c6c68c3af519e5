/*
 * Builds the Licenses form from GameForms with a new LicensesModel, binds the model, then gives it
 * the form's Page scroll viewer.
 */
using PellaDex.Ui.Forms;
using PellaDex.Ui.Widgets;

namespace PellaDex.Ui.Screens;

public sealed class LicensesScreen : FormScreen
{
    public LicensesScreen(UiApp app) : this(app, new LicensesModel(app)) { }

    private LicensesScreen(UiApp app, LicensesModel model)
        : base(app, PellaDex.Ui.Forms.GameForms.Read("Licenses", model))
    {
        Form.Bind(model);
        model.Page = Form.Get<PellaDex.Forms.Controls.ScrollViewer>("Page");
    }
}
