/*
 * Drives the UI's markup-built forms in a fresh app per test. Each test switches screen, issues a
 * command or sets app state, draws the forms, then finds controls by their text or type and clicks
 * or sets them. It then checks the preferences, bound models, host requests and screen mode that
 * result. Forms.Top is the form on show, and every test that closes a form ends by asserting it is
 * null. ChatLink takes the place of the session's network link, so the chat bar's sent and
 * received lines can be read and fed without a network.
 */
using PellaDex.Forms.Controls;
using PellaDex.Ui;
using PellaDex.Ui.Forms;
using PellaDex.Ui.Screens;

namespace PellaDex.Tests.Ui;

/// <summary>The forms the UI reads from its own markup: options, licences, the update and fixes dialogs,
/// the gallery and the chat bar.</summary>
public class FormsTests
{
    [Fact]
    public void OptionsSetPreferencesAndDoneReturnsToTheTitle()
    {
        var app = StandIn.App();
        app.Switch(ScreenMode.Options);
        // A non-zero pixel shows that the options form painted something onto the canvas.
        var canvas = app.DrawForms();
        Assert.Contains(canvas.Pixels, p => p != 0);
        // A check box and a volume slider, bound both ways to the preferences.
        app.Find<CheckBox>("Moving stars").IsChecked = false;
        // Unchecking writes 0 to the MovingStars preference straight away, with no separate apply
        // step.
        Assert.Equal(0, app.Preferences.Get("MovingStars"));
        // Picks the slider whose value equals the model's MasterVolume rather than the first
        // slider found; setting it to 50 is stored as 64, so the slider and the stored preference
        // use different scales.
        app.Forms.Top!.Descendants().OfType<Slider>().First(s => s.Value == ((OptionsModel)app.Forms.Top.DataContext!).MasterVolume).Value = 50;
        Assert.Equal(64, app.Preferences.Get("MasterVolume"));
        // The text face and outline follow their choices at once.
        var options = (OptionsModel)app.Forms.Top.DataContext!;
        (options.TextFont, options.TextOutline) = (0, 2);
        // The result is materialised with ToList so any deferred work in Tick runs before the font
        // settings are read.
        _ = app.Tick(0).ToList();
        // TextFont choice 0 gives TextMode.Original and TextOutline choice 2 gives
        // TextOutline.White.
        Assert.Equal((PellaDex.Render.TextMode.Original, PellaDex.Render.TextOutline.White), (app.Assets.Fonts.Settings.Mode, app.Assets.Fonts.Settings.Outline));
        // DONE leaves the options for ScreenMode.GameStart and closes the form.
        app.ClickForm(app.Find<PellaDex.Forms.Controls.Button>("DONE"));
        Assert.Equal(ScreenMode.GameStart, app.Mode);
        Assert.Null(app.Forms.Top);
    }

    [Fact]
    public void LicensesShowEachAttributionAndItsText()
    {
        var app = StandIn.App();
        app.Switch(ScreenMode.Licenses);
        app.DrawForms();
        var list = app.Forms.Top!.Descendants().OfType<ListBox>().Single();
        // The list has exactly one item per entry of Attribution.All.
        Assert.Equal(Attribution.All.Count, list.ItemsSource!.Cast<object>().Count());
        // Selecting an index is enough to move the model's Name and the shown licence text to that
        // entry.
        list.SelectedIndex = 1;
        var model = (LicensesModel)app.Forms.Top.DataContext!;
        // Entry 1 is the Titillium Web font, and its shown text names the SIL Open Font License.
        Assert.Equal("Titillium Web", model.Name);
        Assert.Contains(app.Forms.Top.Descendants().OfType<TextBlock>(), t => t.Text.Contains("SIL Open Font License"));
    }

    [Fact]
    public void UpdateOfferStartsTheDownloadAndShowsItsProgress()
    {
        var app = StandIn.App();
        // An available version is set before Offer opens the dialog.
        app.Updates.Available = "2.0";
        var dialog = UpdateDialog.Offer(app);
        app.DrawForms();
        // ClickForm returns the host requests a click raises; UPDATE must raise an Update request,
        // and the dialog stays open afterwards.
        Assert.Contains(app.ClickForm(app.Find<PellaDex.Forms.Controls.Button>("UPDATE")), r => r.Kind == HostRequestKind.Update);
        Assert.True(dialog.IsOpen);
        app.Updates.Progress = 0.5;
        // Follow copies the updater's Progress into the dialog: 0.5 becomes 500, so the dialog
        // counts in thousandths.
        dialog.Follow();
        Assert.Equal(500, dialog.Progress);
        app.DrawForms();
        // After the redraw, the dialog's only progress bar is visible.
        Assert.True(app.Forms.Top!.Descendants().OfType<ProgressBar>().Single().Visibility == PellaDex.Forms.Layout.Visibility.Visible);
    }

    [Fact]
    public void FixesDialogTurnsTheFixesOnOnce()
    {
        var app = StandIn.App();
        app.OfferFixes = true;
        // One Step after setting OfferFixes is what brings up the fixes dialog here.
        app.Step();
        app.DrawForms();
        app.ClickForm(app.Find<PellaDex.Forms.Controls.Button>("TURN ON"));
        // TURN ON sets every preference named in Preferences.FixNames to 1 and also sets the
        // AskedFixes flag before closing the dialog.
        Assert.All(Preferences.FixNames.Values, name => Assert.Equal(1, app.Preferences.Get(name)));
        Assert.True(app.Preferences.Flag("AskedFixes"));
        Assert.Null(app.Forms.Top);
    }

    [Fact]
    public void GalleryFromTheConsoleDrawsAndCloses()
    {
        var app = StandIn.App();
        app.Command(UiCommand.Console);
        // The console takes one character per Typed call and runs the line on Return; "gallery"
        // closes the console and opens the gallery form.
        foreach (char c in "gallery") app.Typed(c.ToString(), 0);
        app.Key(UiKey.Return, false, 0);
        Assert.False(app.Console.Open);
        var canvas = app.DrawForms();
        Assert.Contains(canvas.Pixels, p => p != 0);
        app.ClickForm(app.Find<PellaDex.Forms.Controls.Button>("PUSH"));
        // One PUSH click turns the counter text into "Pushed 1 times".
        Assert.Contains(app.Forms.Top!.Descendants().OfType<TextBlock>(), t => t.Text == "Pushed 1 times");
        app.ClickForm(app.Find<PellaDex.Forms.Controls.Button>("CLOSE"));
        Assert.Null(app.Forms.Top);
    }

    /// <summary>A network game's link that keeps what the player says and hands over what others said.</summary>
    private sealed class ChatLink : PellaDex.Ui.Network.IGameLink
    {
        /// <summary>
        /// Lines the UI sent through Say, in the order sent.
        /// </summary>
        public List<string> Said { get; } = [];
        /// <summary>
        /// Lines the test queues as if other players had sent them, with the sender's player
        /// number.
        /// </summary>
        public List<(int From, string Text)> Incoming { get; } = [];
        /// <summary>
        /// Ticks and commands go straight to the local game, so the session plays on while chat
        /// passes through this link.
        /// </summary>
        public PellaDex.Sim.StepEvents? Tick(GameSession session, long now) => session.Game.Step();
        public PellaDex.Sim.StepEvents Send(GameSession session, PellaDex.Sim.Commands.Command command) => session.Game.Apply(command);
        public IReadOnlyList<PellaDex.Sim.GameNotice> TakeNotices(GameSession session) => [];
        public void Say(string text) => Said.Add(text);
        public IReadOnlyList<PellaDex.Net.Messages.SessionNewsMessage> TakeNews() => [];
        public void VotePause(bool yes) { }
        public bool IsHost => false;
        /// <summary>
        /// Copies Incoming and then clears it, so each queued line is handed over once, and later
        /// calls return nothing until more lines are added.
        /// </summary>
        public IReadOnlyList<(int Player, string Text)> TakeChat() { var lines = Incoming.ToList(); Incoming.Clear(); return lines; }
    }

    [Fact]
    public void ChatBarSaysALineAndTheOthersLinesReachTheLog()
    {
        var app = StandIn.InGame();
        var link = new ChatLink();
        app.Session!.Link = link;
        // In game, Return opens the chat bar as the top form.
        app.Key(UiKey.Return, false, 0);
        Assert.NotNull(app.Forms.Top);
        app.Typed("hello", 0);
        app.DrawForms();
        // SEND passes the typed line to the link's Say and closes the bar.
        app.ClickForm(app.Find<PellaDex.Forms.Controls.Button>("SEND"));
        Assert.Equal(["hello"], link.Said);
        Assert.Null(app.Forms.Top);

        link.Incoming.Add((1, "greetings"));
        app.Step(10);
        // The line from player 1 arrives during the Step and becomes the notice; only the ":
        // greetings" ending is checked, not the sender prefix before it.
        Assert.EndsWith(": greetings", app.Notice);
    }

    [Fact]
    public void LobbyConnectAsksForAPrivateAddressAndBackReturns()
    {
        var app = StandIn.App();
        // The lobby choice is set before the switch, so the connect form opens with the private
        // heading and address box.
        app.LobbyChoice = LobbyChoice.Private;
        app.Switch(ScreenMode.LobbyConnect);
        app.DrawForms();
        var model = (LobbyConnectModel)app.Forms.Top!.DataContext!;
        Assert.Equal("PRIVATE LOBBY", model.Heading);
        // The address box is shown and bound; the LAN list is not.
        var boxes = app.Forms.Top.Descendants().OfType<TextBox>().ToList();
        // Text typed into the first text box writes through to the model's Address.
        boxes[0].Text = "127.0.0.1:1";
        Assert.Equal("127.0.0.1:1", model.Address);
        // For a private lobby the LAN list is collapsed, not merely empty.
        Assert.Equal(PellaDex.Forms.Layout.Visibility.Collapsed, app.Forms.Top.Descendants().OfType<ListBox>().Single().Visibility);
        app.ClickForm(app.Find<PellaDex.Forms.Controls.Button>("BACK"));
        Assert.Equal(ScreenMode.GameStart, app.Mode);
    }
}
