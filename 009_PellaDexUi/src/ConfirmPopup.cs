using PellaDex.Data.Resources;
using PellaDex.Data.Views;
using PellaDex.Ui.Widgets;

namespace PellaDex.Ui;

/// <summary>The question box (view 44000): a message with YES and NO, or, as a notice, the message
/// with a single OKAY. Return answers yes and Escape no.</summary>
public sealed class ConfirmPopup : IPopup
{
    public const int ViewId = 44000;
    private const int Message = 44001;
    private const int Yes = 44002;
    private const int No = 44003;

    private readonly Action? _onYes;
    private readonly Action? _onNo;

    public ConfirmPopup(UiAssets assets, int paletteIndex, string question, Action? onYes,
        int classicWidth, int classicHeight, Action? onNo = null)
    {
        _onYes = onYes;
        _onNo = onNo;
        // Centred on the classic screen, like the other popups.
        WidgetBase frame = ViewReader.Parse(assets.Views.Get(ResourceType.View, ViewId).Span).Base;
        Window = new ViewWindow(assets, ViewId, paletteIndex, ViewId, null,
            (classicWidth - frame.Width) / 2, (classicHeight - frame.Height) / 2);
        Window.Get<WrappedTextPane>(Message).Text = question;
    }

    /// <summary>Something the player is told: only the one button, OKAY, which does nothing but close.</summary>
    public static ConfirmPopup Notice(UiAssets assets, int paletteIndex, string text, int classicWidth, int classicHeight)
    {
        var popup = new ConfirmPopup(assets, paletteIndex, text, null, classicWidth, classicHeight);
        popup.Window.Get(No).Visible = false;
        popup.Window.Get<ButtonPane>(Yes).Caption = "OKAY";
        return popup;
    }

    public ViewWindow Window { get; }

    public bool Handle(UiMessage message)
    {
        switch (message.Message)
        {
            case Yes: _onYes?.Invoke(); return true;
            case No: _onNo?.Invoke(); return true;
            default: return false;
        }
    }

    public bool Key(UiKey key)
    {
        switch (key)
        {
            case UiKey.Return: _onYes?.Invoke(); return true;
            case UiKey.Escape: _onNo?.Invoke(); return true;
            default: return false;
        }
    }
}
