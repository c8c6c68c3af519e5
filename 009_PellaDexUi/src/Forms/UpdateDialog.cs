using System.Globalization;
using PellaDex.Forms;
using PellaDex.Forms.Layout;

namespace PellaDex.Ui.Forms;

/// <summary>
/// The update dialog, as state: the release on offer, the download's progress and outcome
/// as <see cref="UiApp"/> reports them, and the offer to restart into a new version.
/// </summary>
public sealed class UpdateDialog : Observable
{
    private readonly UiApp _app;
    private UpdateStage _stage;
    private string _message = "";
    private int _progress;

    /// <summary>
    /// The factories below build the dialog and show it. Follow runs once here, so the message is
    /// set before the form appears.
    /// </summary>
    private UpdateDialog(UiApp app, UpdateStage stage)
    {
        _app = app;
        _stage = stage;
        Form = GameForms.Read("Update", this);
        Form.Bind(this);
        Follow();
    }

    public Form Form { get; }

    /// <summary>Why it is offered, and what is happening now, written out in full.</summary>
    public string Message { get => _message; private set => Set(ref _message, value); }

    /// <summary>The download's fraction done, out of a thousand.</summary>
    public int Progress { get => _progress; private set => Set(ref _progress, value); }

    /// <summary>
    /// Exactly one panel is shown at a time, chosen by the stage.
    /// </summary>
    public Visibility OfferShown => _stage == UpdateStage.Offer ? Visibility.Visible : Visibility.Collapsed;
    public Visibility WorkingShown => _stage == UpdateStage.Working ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DoneShown => _stage == UpdateStage.Done ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RestartShown => _stage == UpdateStage.Restart ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Whether <see cref="UiApp"/> still has the dialog open.</summary>
    public bool IsOpen => _app.Forms.Contains(Form);

    /// <summary>A release is out: offer to update to it.</summary>
    public static UpdateDialog Offer(UiApp app) => Show(new UpdateDialog(app, UpdateStage.Offer));

    /// <summary>A new version was installed while the game ran: restart to use it.</summary>
    public static UpdateDialog RestartOffer(UiApp app) => Show(new UpdateDialog(app, UpdateStage.Restart));

    /// <summary>An update was begun from the game's own menu: hold the screen until it finishes.</summary>
    public static UpdateDialog Working(UiApp app) => Show(new UpdateDialog(app, UpdateStage.Working));

    /// <summary>Takes the release offered.</summary>
    public void OnUpdate()
    {
        _app.StartUpdate();
        // From here the progress comes only from later Follow calls.
        To(UpdateStage.Working);
    }

    public void OnLater() => Close();

    /// <summary>Asks for a restart into the new version, and closes.</summary>
    public void OnRestart()
    {
        _app.Request(new HostRequest(HostRequestKind.RestartForUpdate, null, null, null));
        Close();
    }

    /// <summary>
    /// This only asks for a cancel. The stage stays Working until Follow finds the update no longer
    /// busy.
    /// </summary>
    public void OnCancel() => _app.Request(new HostRequest(HostRequestKind.CancelUpdate, null, null, null));

    public void OnOk() => Close();

    /// <summary>Brings the message and the progress up to the app's update state.</summary>
    public void Follow()
    {
        UpdateState update = _app.Updates;

        // Done has no case, so once the dialog reaches Done, Follow leaves its message as it is.
        switch (_stage)
        {
            case UpdateStage.Offer:
                Message = string.Format(CultureInfo.InvariantCulture,
                    "PellaDex {0} is out (you have {1}). Update now? The game restarts when it is done.",
                    update.Available, update.Running);
                break;

            case UpdateStage.Restart:
                Message = "A new version of PellaDex was installed while the game was running. " +
                          "Restart now to use it?";
                break;

            // Progress is read only while busy. A fraction of 0.4567 gives 456, since the cast
            // truncates. The clamp keeps the result within 0..1000.
            case UpdateStage.Working when update.Busy:
                Message = update.Status;
                Progress = (int)(Math.Clamp(update.Progress, 0, 1) * 1000);
                break;

            case UpdateStage.Working:
                Message = update.Status;
                To(UpdateStage.Done); // done or failed
                break;
        }
    }

    private void Close() => _app.Forms.Close(Form);

    private void To(UpdateStage stage)
    {
        // Any of the four panels may change, so all four are raised.
        _stage = stage;
        Changed(nameof(OfferShown));
        Changed(nameof(WorkingShown));
        Changed(nameof(DoneShown));
        Changed(nameof(RestartShown));
    }

    private static UpdateDialog Show(UpdateDialog dialog)
    {
        dialog._app.Forms.Show(dialog.Form);
        return dialog;
    }
}
