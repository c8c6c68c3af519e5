using System.Globalization;
using PellaDex.Data.Views;
using PellaDex.Render;
using PellaDex.Sim.Players;

namespace PellaDex.Ui.Widgets;

/// <summary>One research slot card.</summary>
public sealed class ResearchSlotPane : Pane
{
    /// <summary>Reported through the target when a clicked slot holds a technology.</summary>
    public const int TechClicked = 1112;

    /// <summary>Builds the pane over a view tree's resource slot.</summary>
    public ResearchSlotPane(ViewNode node, int left, int top, ByteOptionDetails details)
        : base(node, left, top)
    {
        _details = details;
    }

    /// <summary>The slot it shows.</summary>
    public ResearchSlot? Slot { get; set; }
    /// <summary>The tech-info lookup for names and pictures.</summary>
    public Func<int, TechInfo>? TechById { get; set; }
    /// <summary>Lit once a slot holding a technology is clicked.</summary>
    public bool Highlighted { get; set; }

    /// <inheritdoc/>
    protected internal override void MouseUp(int x, int y)
    {
        // Only a release inside the card counts, and a slot holding tech -1 posts nothing.
        if (Inside(x, y) && Slot is { Tech: not -1 } slot)
        {
            // The pane's own id goes first, then the tech id under TechClicked.
            Post(Id, 0);
            Post(TechClicked, slot.Tech);
            // Nothing in this pane clears the highlight once set.
            Highlighted = true;
        }
    }

    private readonly ByteOptionDetails _details;

    /// <inheritdoc/>
    protected override void Draw(Framebuffer target)
    {
        var pictures = Assets.Pictures(ImageSet.Main);
        if (Highlighted && pictures.Get(18013) is { } glow) target.Draw(glow, Left, Top);
        // The glow is drawn before this check, so a highlighted empty slot still shows it.
        if (Slot is not { Tech: not -1 } slot || TechById == null) return;
        var font = Assets.Fonts.ForIndex(1);
        byte color = _details.Value;
        font.Draw(target, Assets.Strings.Get(new TextRef(100000 + slot.Tech, 0)), Left + 65, Top + 16,
            color: color);
        // The bar's right edge: the progressed fraction of its full width from the left end
        // (18014 is the frame, 18012 the bar).
        int right = Left + 188;
        int top = Top + 27, bottom = Top + 51, left = Left + 65;
        // Progress is clamped to 0 through the cost, and a negative cost counts as 0, so a
        // positive cost gives 0 to 100 percent.
        int done = Math.Clamp(slot.Progress, 0, Math.Max(slot.Cost, 0));
        int percent = 100;
        // A zero cost shows a full bar at 100 and avoids the division.
        if (slot.Cost != 0)
        {
            percent = done * 100 / slot.Cost;
            // The bar spans 123 pixels; at 50 percent that is 61, plus 1, so right is left + 62.
            // At 0 percent the bar is still 1 pixel wide.
            right = (right - left) * percent / 100 + 1 + left;
        }
        if (pictures.Get(18014) is { } frame) target.Draw(frame, left - 1, top - 1);
        // The bar is clipped to the progressed width rather than scaled.
        target.SetClip(left, top, right - left, bottom - top);
        if (pictures.Get(18012) is { } bar) target.Draw(bar, left, top);
        // Restores the pane clip so the text and icon are not cut to the bar.
        target.SetClip(Left, Top, Width, Height);
        string text = percent.ToString(CultureInfo.InvariantCulture) +
                      Assets.Strings.Get(new TextRef(109, 2)) + Assets.Strings.Get(new TextRef(18202, 0));
        font.Draw(target, text, left + 3, top + 11, color: color);
        // The tech info's picture number is one higher than its index in the Tech set.
        if (Assets.Pictures(ImageSet.Tech).Get(TechById(slot.Tech).Picture - 1) is { } icon)
            target.Draw(icon, Left + 3, Top + 3);
    }
}
