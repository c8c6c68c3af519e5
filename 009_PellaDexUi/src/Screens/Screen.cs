namespace PellaDex.Ui.Screens;

using PellaDex.Ui.Widgets;

/// <summary>One dialog the player looks at and dismisses.</summary>
public abstract class Screen
{
    /// <summary>Act on one control message.</summary>
    public abstract void Handle(UiMessage message, long now);

    /// <summary>Wires the screen to its display.</summary>
    protected Screen(UiApp app, ViewWindow window)
    {
        App = app;
        Window = window;
    }

    /// <summary>The application the screen belongs to.</summary>
    protected UiApp App { get; }

    /// <summary>The laid-out window.</summary>
    public ViewWindow Window { get; }

    /// <summary>The wider form of the screen, if it has one.</summary>
    public virtual WideLayout? WideAt => null;

    /// <summary>The tooltip id for the control at a point, or null.</summary>
    public virtual string? TooltipAt(int x, int y) => null;

    /// <summary>Grows the window sideways and down by the given amounts.</summary>
    public void Widen(int extra, int extraHeight)
    {
        // Screens without a wide layout ignore the request entirely.
        if (WideAt is { } wide)
        {
            Window.Widen(extra, extraHeight, wide);
            // Widened gets the amounts the window reports after growing, not the requested ones.
            Widened(Window.Extra, Window.ExtraHeight);
        }
    }

    /// <summary>Lets a screen whose layout depends on its width move
    /// pieces over once the window has grown.</summary>
    protected virtual void Widened(int extra, int extraHeight) { }

    /// <summary>Advances anything the screen animates.</summary>
    public virtual void Tick(long now) { }

    /// <summary>Called once when the screen is dismissed.</summary>
    public virtual void Closed() { }
}
