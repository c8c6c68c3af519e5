/*
 * Keeps the index of the chosen attribution and shows that entry's fields as bindable properties.
 * A valid change of Picked rewinds the attached Page and announces each derived property. OnDone
 * returns to the game start screen without pushing.
 */
using System.Globalization;
using PellaDex.Forms;
using PellaDex.Ui.Screens;

namespace PellaDex.Ui.Forms;

// The Copyright screen, one attribution at a time: its list of names and
// the long-form text under it. Switching the selection rewinds the page.
public sealed class LicensesModel(UiApp app) : Observable
{
    internal PellaDex.Forms.Controls.ScrollViewer? Page { get; set; }

    public IReadOnlyList<string> Names { get; } =
        [.. Attribution.All.Select(a => a.Name)];

    private int _picked;
    public int Picked
    {
        get => _picked;
        set
        {
            // An out-of-range index, or one Set reports as unchanged, leaves the selection alone,
            // so no scroll or change notices happen.
            if (value < 0 || value >= Attribution.All.Count
                || !Set(ref _picked, value))
                return;
            // Page is null until something attaches a viewer, and then the rewind is skipped.
            Page?.ScrollToTop();
            Changed(nameof(Name));
            Changed(nameof(Use));
            Changed(nameof(License));
            Changed(nameof(Home));
            Changed(nameof(Text));
        }
    }

    private Attribution Current => Attribution.All[_picked];
    public string Name => Current.Name;
    public string Use => Current.Use;
    public string License => string.Format(CultureInfo.InvariantCulture,
        "License: {0}", Current.License);
    public string Home => Current.Home;
    public string Text => Current.Text;
    public void OnDone()
    {
        app.Switch(ScreenMode.GameStart, push: false);
    }
}
