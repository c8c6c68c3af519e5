using System.Collections.ObjectModel;
using PellaDex.Forms;

namespace PellaDex.Ui.Forms;

/// <summary>
/// A small form with controls of every kind, for checking the form engine against both
/// renderers by eye. Its text and names are all in the form; only its view model is here.
/// </summary>
public sealed class GalleryModel : Observable
{
    private UiApp app;

    public GalleryModel(UiApp app)
    {
        this.app = app;
        Animate = true;
        Name = "Commander";
        var species = new System.Collections.ObjectModel.ObservableCollection<string>();
        // The list holds the names of the stock species, in their loaded order.
        foreach (string name in app.Assets.LoadStockSpecies().Select(s => s.Name)) species.Add(name);

        Species = species;
        Stars = 30;
        Volume = 6;
        Status = "";
    }

    /// <summary>The animation worker's check box.</summary>
    public bool Animate
    {
        get;
        set => Set(ref field, value);
    }

    /// <summary>The text box's text.</summary>
    public string Name
    {
        get;
        set => Set(ref field, value);
    }

    public ObservableCollection<string> Species { get; }

    public int SpeciesIndex
    {
        get;
        set => Set(ref field, value);
    }

    public int Stars
    {
        get;
        set => Set(ref field, value);
    }

    public int Volume
    {
        get;
        set => Set(ref field, value);
    }

    public string Status
    {
        get;
        // Only the model writes the status, through the button's command.
        private set => Set(ref field, value);
    }

    /// <summary>Shows the gallery with a new model.</summary>
    public static Form Show(UiApp app)
    {
        var model = new GalleryModel(app);
        var form = GameForms.Read("Gallery", model);
        form.Bind(model);
        // Form is set after reading and binding, so OnClose can close this form. Before this,
        // OnClose does nothing.
        model.Form = form;
        app.Forms.Show(form);
        return form;
    }

    private Form? Form { get; set; }

    private int _pushes;

    /// <summary>The button's command.</summary>
    public void OnPush() => Status = string.Format(
        System.Globalization.CultureInfo.InvariantCulture, "Pushed {0} times", ++_pushes);

    /// <summary>The button's command: close the gallery.</summary>
    public void OnClose()
    {
        if (Form is not null) app.Forms.Close(Form);
    }
}
