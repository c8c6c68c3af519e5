using PellaDex.Sim;
using PellaDex.Ui;
using PellaDex.Ui.Widgets;

namespace PellaDex.Tests.Ui;

/// <summary>One stand-in data folder for the UI's tests, written once by stubs/StandInData, and the
/// ways the tests drive a UiApp without a window.</summary>
public static class StandIn
{
    private static readonly Lazy<string> _folder = new(() =>
    {
        string folder = Path.Combine(Path.GetTempPath(), "pelladex-ui-tests-" + Environment.ProcessId);
        if (!File.Exists(Path.Combine(folder, "import.toml")))
            PellaDex.StandIn.DataFolder.Write(folder);
        return folder;
    });

    public static string Folder => _folder.Value;

    private static readonly Lazy<PellaDex.Host.GameLauncher> _launcher = new(() => new PellaDex.Host.GameLauncher(Folder));

    /// <summary>The host's maker of games, which answers the UI's StartGame requests.</summary>
    internal static PellaDex.Host.GameLauncher Launcher => _launcher.Value;

    /// <summary>A UiApp on the stand-in data, as the game makes one.</summary>
    public static UiApp App()
    {
        var app = new UiApp(new UiAssets(Folder));
        app.Tables = () => Launcher.Tables;
        return app;
    }

    /// <summary>A UiApp with a game under way, started as the host starts one, on the main control screen.</summary>
    public static UiApp InGame(uint seed = 3)
    {
        var app = App();
        app.GameStarted(Launcher.Start(new NewGameChoices(seed, 20, 2, 3, "Tester", 1, 1, app.StockSpecies[0])), 0);
        return app;
    }

    /// <summary>Runs the app's tick and takes the host requests it yields.</summary>
    public static List<HostRequest> Step(this UiApp app, long now = 0) => [.. app.Tick(now)];

    /// <summary>A left click in the middle of a pane of what is on top (popup or screen), then the tick that handles it.</summary>
    public static List<HostRequest> Click(this UiApp app, int id, long now = 0) =>
        app.Click((app.Popup?.Window ?? app.Current.Window).Get(id), now);

    public static List<HostRequest> Click(this UiApp app, Pane pane, long now = 0) =>
        app.Press(pane.Left + pane.Width / 2, pane.Top + pane.Height / 2, 1, now);

    /// <summary>A press and release at a point, then the tick.</summary>
    public static List<HostRequest> Press(this UiApp app, int x, int y, int clicks, long now = 0)
    {
        app.MouseMove(x, y, now);
        app.MouseDown(x, y, clicks, now);
        app.MouseUp(x, y);
        return app.Step(now);
    }

    /// <summary>Picks a list's row with the mouse - the first press gives the list the keyboard - and
    /// activates it with a double click.</summary>
    public static List<HostRequest> ActivateRow(this UiApp app, int list, int index, long now = 0)
    {
        var pane = (app.Popup?.Window ?? app.Current.Window).Get<ListBoxPane>(list);
        var (_, x, y) = pane.VisibleRows().ElementAt(index);
        app.Press(x + 2, y + 2, 1, now);
        app.Press(x + 2, y + 2, 1, now);
        return app.Press(x + 2, y + 2, 2, now);
    }

    /// <summary>Draws the forms onto a canvas of the classic size, laying them out, and gives the canvas.</summary>
    public static PellaDex.Render.TrueColor.Canvas DrawForms(this UiApp app)
    {
        var canvas = new PellaDex.Render.TrueColor.Canvas(640, 480);
        app.DrawCanvas(canvas, PellaDex.Render.ClassicPlacement.For(640, 480, 640, 480));
        return canvas;
    }

    /// <summary>A click on a control of the topmost form, where the last drawing laid it out.</summary>
    public static List<HostRequest> ClickForm(this UiApp app, PellaDex.Forms.Element element, long now = 0)
    {
        var (x, y) = (element.Bounds.X + element.Bounds.Width / 2, element.Bounds.Y + element.Bounds.Height / 2);
        app.Forms.MouseMove(x, y);
        app.Forms.MouseDown(x, y, false);
        app.Forms.MouseUp(x, y);
        return app.Step(now);
    }

    /// <summary>The topmost form's element of a type whose text is the given one.</summary>
    public static T Find<T>(this UiApp app, string text) where T : PellaDex.Forms.Element =>
        app.Forms.Top!.Descendants().OfType<T>().First(e => e.GetType().GetProperty("Text")?.GetValue(e) as string == text);

    /// <summary>Draws the app into a classic framebuffer and counts the pixels not left at zero.</summary>
    public static int Drawn(this UiApp app)
    {
        var frame = new PellaDex.Render.Framebuffer(app.ClassicWidth, app.ClassicHeight);
        app.Draw(frame);
        return frame.Pixels.Count(p => p != 0);
    }
}

/// <summary>Saved games kept in memory, as the host's save folder keeps them on disk.</summary>
public sealed class MemorySaves : ISaveGames
{
    public Dictionary<string, SavedSession> Saved { get; } = [];
    public Dictionary<string, string[]> Mods { get; } = [];
    public IReadOnlyList<string> Names() => [.. Saved.Keys];
    public bool Save(string name, SavedSession session) { Saved[name] = session; return true; }
    public SavedSession? Load(string name) => Saved.GetValueOrDefault(name);
    public void Delete(string name) => Saved.Remove(name);
    public IReadOnlyList<string>? ModsOf(string name) => Mods.GetValueOrDefault(name);
}
