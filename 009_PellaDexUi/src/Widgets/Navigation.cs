using System;
using System.Linq;
using PellaDex.Data.Views;
using PellaDex.Render;
using PellaDex.Sim.Players;

namespace PellaDex.Ui.Widgets;

/// <summary>The large portrait of one of the player's advisors, with its value.</summary>
public sealed class AdvisorPortraitPane : Pane
{
    public AdvisorPortraitPane(ViewNode node, int left, int top) : base(node, left, top) { }

    /// <summary>The advisor shown: the given role at the given star.</summary>
    public Player Player { get; set; }
    public int Role { get; set; }
    public int Star { get; set; } = -1;
    /// <summary>Which of the advisor's varying portraits is shown.</summary>
    public int Variant { get; set; } = 1;

    protected override void Draw(Framebuffer target)
    {
        // With no player, or no advisor matching both role and star, nothing is drawn.
        if (Player?.Advisors.FirstOrDefault(a => a.Role == Role && a.Star == Star) is not { } advisor)
            return;
        var pictures = Assets.Pictures(ImageSet.Advisors);
        // Each variant step moves 50 pictures. Portrait 3 at variant 1 reads picture 103.
        MapPane.DrawCentered(target, pictures.Get(advisor.Portrait + (Variant + 1) * 50), Left + Width / 2, Top + Height / 2);
        if (!advisor.IsGovernor)
        {
            // The value is floored before the cast, so 0.456 shows as "45%". The invariant culture
            // keeps the digits the same on every locale. Governors show no percentage.
            string percent = ((int)Math.Floor(advisor.Value(Role) * 100))
                .ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
            Assets.Fonts.ForIndex(3).Draw(target, percent, Left + Width - 4, Top + 15, 5, 2, 255, 0);
        }
    }
}

/// <summary>An animation: a run of picture-library frames, played back on a timer.</summary>
public sealed class AnimationPane : Pane
{
    private long _nextFrame;
    private bool _startPending;

    public AnimationPane(ViewNode node, int left, int top, AnimationDetails details) : base(node, left, top)
        => Details = details;

    /// <summary>The animation's authored details.</summary>
    public AnimationDetails Details { get; }

    public int Frame { get; private set; }
    public bool Playing { get; private set; }
    public bool Looping { get; private set; }
    public bool Reverse { get; private set; }

    /// <summary>The window's paint number at the pane's last frame change.</summary>
    public long Painted { get; private set; }

    /// <summary>An offset added onto the authored first picture.</summary>
    public int PictureOffset { get; set; }

    /// <summary>Miliseconds between frames: from the data's frame rate, or forty when it has
    /// none.</summary>
    public int Period => Details.Fps > 0 ? 1000 / Details.Fps : 40;

    /// <summary>
    /// Whatever the data holds, the file number is clamped to 0..9 before the cast.
    /// </summary>
    private ImageSet Set => (ImageSet)Math.Clamp(Details.PictureFile, 0, 9);

    /// <summary>An animation takes no mouse of its own.</summary>
    public override bool HitTest(int x, int y) => false;

    /// <summary>Plays frames in order from a start frame. Looping plays repeatedly; one-shot
    /// playback stops after the last frame and notifies its owner with its ID.</summary>
    public void Play(int start, bool loop)
    {
        Frame = start;
        Looping = loop;
        Reverse = false;
        Playing = true;
        // The first tick after a start only schedules the next change one period out. The start
        // frame therefore shows for a full period, however long ago the last tick was.
        _startPending = true;
        Repainted();
    }

    /// <summary>Plays the frames backward, from the last frame when started at zero.</summary>
    public void PlayBackward(int start, bool loop)
    {
        // In reverse, a start of zero means the last frame.
        Frame = start == 0 ? Details.Frames - 1 : start;
        Looping = loop;
        Reverse = true;
        Playing = true;
        _startPending = true;
        Repainted();
    }

    /// <summary>
    /// Stopping keeps the current frame and does not repaint.
    /// </summary>
    public void Stop() => Playing = false;

    /// <summary>Shows one frame without playing.</summary>
    public void Show(int frame)
    {
        Frame = frame;
        Playing = false;
        Repainted();
    }

    protected internal override void Tick(long now)
    {
        if (!Playing)
            return;
        if (_startPending)
        {
            _startPending = false;
            _nextFrame = now + Period;
            return;
        }

        // Self-healing like a real timer: a clock that jumped catches up on the missed frames.
        while (Playing && now >= _nextFrame)
        {
            // The deadline advances by whole periods, not from now, so the cadence holds. A 200 ms
            // gap at 40 ms steps five frames in one tick.
            _nextFrame += Period;
            int next = Frame + (Reverse ? -1 : 1);
            if (next >= 0 && next < Details.Frames)
            {
                Frame = next;
                Repainted();
            }
            else if (Looping)
            {
                // A loop wraps to the far end for its direction.
                Frame = Reverse ? Details.Frames - 1 : 0;
                Repainted();
            }
            else
            {
                Playing = false;
                // A one-shot run ends on its last frame and posts only once, because Playing is
                // now false and the loop exits.
                Post(Id, 0);
            }
        }
    }

    /// <summary>
    /// Painted is 0 when the pane has no window.
    /// </summary>
    private void Repainted() => Painted = Window?.NextPaint() ?? 0;

    protected override void Draw(Framebuffer target)
    {
        var sprite = Assets.Pictures(Set).Get(PictureOffset + Details.FirstPicture + Frame);
        if (sprite != null)
            target.Draw(sprite, Left, Top);
    }
}

/// <summary>A button: a picture and a text, in four states, which can be pressed by the
/// mouse.</summary>
public sealed class ButtonPane : Pane
{
    private const int IconFrameTime = 66;

    public ButtonPane(ViewNode node, int left, int top, ButtonDetails details) : base(node, left, top)
        => Details = details;

    /// <summary>The button's authored details.</summary>
    public ButtonDetails Details { get; }

    /// <summary>Whether the button shows pressed. A pressed button ignores mouse-down.</summary>
    public bool Pressed { get; set; }

    /// <summary>An override of the authored main picture.</summary>
    public int? Picture { get; set; }

    /// <summary>An override of the authored text number.</summary>
    public int? TextIndex { get; set; }

    /// <summary>An override of the drawn caption. Set wins over
    /// <see cref="TextIndex"/>.</summary>
    public string Caption { get; set; }

    /// <summary>When set, the picture is a background and the pane does not draw it.</summary>
    public bool PictureIsBackground { get; set; }

    /// <summary>An override of the drawn text colour.</summary>
    public byte? Color { get; set; }

    /// <summary>Whether the button toggles rather than pulses.</summary>
    public bool Latching => Details.Latching != 0;

    /// <summary>Whether the button is the animated kind (8039), an icon over its picture.</summary>
    public bool Animated => Details.AnimFirstPicture != null;

    protected internal override void MouseDown(int x, int y, int clicks)
    {
        // A latched button ignores mouse-down entirely.
        _tracking = !Pressed;
        // Move and up both check _tracking, so an ignored press leaves them doing nothing.
        if (_tracking)
        {
            Pressed = Inside(x, y);
            PlaySound(Details.Sound);
        }
    }

    protected internal override void MouseMove(int x, int y, long now)
    {
        if (_tracking)
            Pressed = Inside(x, y);
    }

    protected internal override void MouseUp(int x, int y)
    {
        if (!_tracking)
            return;
        _tracking = false;
        bool inside = Inside(x, y);
        // A release inside keeps a latching button down and lets a pulsing one up. A release
        // outside leaves either one up.
        Pressed = Latching && inside;
        if (inside)
        {
            // The release sound is the press sound's, one hundred up.
            PlaySound(Details.Sound == 0 ? 0 : Details.Sound + 100);
            Post(Id, 0);
        }
    }

    private bool _tracking, _hovered;

    /// <summary>The icon animation's frame, ticking forward from the start of every hover.</summary>
    public int IconFrame
    {
        get
        {
            int frames = _hovered ? Details.AnimFrames ?? 0 : 0;
            // _now changes only in Tick, so the frame advances only as ticks arrive. Example: 4
            // frames, 200 ms into the hover gives frame 3, and 300 ms gives frame 0.
            return frames <= 0 ? 0 : (int)((_now - _hoverStart) / IconFrameTime % frames);
        }
    }

    private long _now, _hoverStart;

    protected internal override void Tick(long now) => _now = now;

    protected internal override void MouseWithin(int x, int y)
    {
        // The hover start is recorded once per hover, but the balloon post repeats on every call.
        if (!_hovered)
        {
            _hovered = true;
            _hoverStart = _now;
        }
        // The balloon topic is the pane's tag.
        Post(3001, Id);
    }

    protected internal override void MouseLeft()
    {
        _hovered = false;
        Post(3002, 0);
    }

    protected override void Draw(Framebuffer target)
    {
        var pictures = Assets.Pictures(ImageSet.Main);
        if (Animated)
        {
            DrawAnimated(target, pictures);
            return;
        }

        // The idle (disabled) frame lives at id+200 but falls back to the unpressed frame;
        // a background picture is not drawn by the pane.
        int picture = Picture ?? Details.Picture;
        if (picture != 0 && !PictureIsBackground)
        {
            // An enabled button draws the pressed frame 100 up. A disabled one ignores Pressed.
            var sprite = Enabled ? pictures.Get(picture + (Pressed ? 100 : 0))
                : pictures.Get(picture + 200) ?? pictures.Get(picture);
            if (sprite != null)
            {
                // Wider than its picture, the pane reads as one figure laid in three slices —
                // left end, repeated centre, right end.
                if (Width > sprite.Width)
                    WideDraw.Draw(target, sprite, Left, Top, new(sprite.Width / 3, sprite.Width / 3), Width - sprite.Width, 0);
                else
                    target.Draw(sprite, Left, Top);
            }
        }
        else if (picture == 0)
        {
            // A bevel is drawn only when there is no picture. A background picture gets neither
            // bevel nor sprite.
            DrawBevel(target);
        }

        // Caption wins outright. TextIndex replaces only the index of the authored text reference.
        string text = Caption
            ?? Assets.Strings.Get(TextIndex is int index ? Details.Text with { Index = index } : Details.Text);
        if (text.Length == 0)
            return;
        // The width the text aligns across, measured against the pane's original bounds.
        int boxWidth = Original is { } original ? Width - original.Item3 : 0;
        int x = Left + Details.TextX + (Details.Align == 1 ? boxWidth / 2 : Details.Align == 2 ? boxWidth : 0);
        int y = Top + Details.TextY;
        if (Pressed)
        {
            x += Details.PressX;
            y += Details.PressY;
        }
        // The colours take precedence in this order: disabled, then pressed, then the Color
        // override, then the authored colour. The override never applies while pressed.
        byte color = Enabled ? (Pressed ? Details.PressedColor : (Color ?? Details.Color)) : Details.DisabledColor;
        Assets.Fonts.ForIndex(Details.Font).Draw(target, text, x, y, Details.Style, Details.Align,
            color, Details.ShadowColor);
    }

    /// <summary>
    /// The animated path draws no caption or bevel and ignores Picture and PictureIsBackground.
    /// </summary>
    private void DrawAnimated(Framebuffer target, PictureLibrary pictures)
    {
        // The pane's picture is its backdrop, shifted under the mouse-down; the icon draws
        // atop it.
        if (Details.Picture != 0 &&
            pictures.Get(Details.Picture + (Pressed ? 100 : 0)) is { } backdrop)
            target.Draw(backdrop, Left, Top);
        // The icon is always offset by the press offsets, not only while pressed.
        if (pictures.Get((Details.AnimFirstPicture ?? 0) + IconFrame) is { } frame)
            target.Draw(frame, Left + Details.PressX, Top + Details.PressY);
    }

    private void DrawBevel(Framebuffer target)
    {
        // Up, the bevel is light along the top and left edges. Pressed, the colours swap.
        byte lightTop = Pressed ? (byte)0 : (byte)255, lightBottom = Pressed ? (byte)255 : (byte)0;
        target.FillRect(Left, Top, Width, 1, lightTop);
        target.FillRect(Left, Top, 1, Height, lightTop);
        target.FillRect(Left, Top + Height - 1, Width, 1, lightBottom);
        target.FillRect(Left + Width - 1, Top, 1, Height, lightBottom);
    }
}

/// <summary>A list row with a fixed caption, three pixels in, at its own colours.</summary>
public sealed class CaptionRow : TextRow
{
    private readonly string _text;
    private readonly byte _color;
    private readonly byte _selectedColor;

    public CaptionRow(string text, byte color, byte selectedColor)
    {
        _text = text;
        _color = color;
        _selectedColor = selectedColor;
    }

    protected override int Indent => 3;

    protected override byte Color => _color;

    protected override byte SelectedColor => _selectedColor;

    public override string Text(UiAssets assets) => _text;
}

/// <summary>A checkbox: a two-state control with a caption.</summary>
public sealed class CheckBoxPane : Pane
{
    public CheckBoxPane(ViewNode node, int left, int top, CheckBoxDetails details) : base(node, left, top)
        => Details = details;

    public CheckBoxDetails Details { get; }

    public bool Checked { get; private set; }
    /// <summary>The caption drawn beside the checkbox: the authored string, or one the host
    /// writes into the pane itself.</summary>
    public string Text { get; set; }

    private bool _tracking, _shown;

    /// <summary>
    /// Set neither posts nor plays a sound, so the host can set the state silently.
    /// </summary>
    public void Set(bool value)
    {
        Checked = value;
        _shown = value;
    }

    protected internal override void MouseDown(int x, int y, int clicks)
    {
        _tracking = true;
        // While held, the box previews the opposite state. Checked changes only on a release
        // inside.
        _shown = !Checked;
        PlaySound(Details.Sound);
    }

    protected internal override void MouseMove(int x, int y, long now)
    {
        if (_tracking)
            _shown = Inside(x, y) ? !Checked : Checked;
    }

    protected internal override void MouseUp(int x, int y)
    {
        if (!_tracking)
            return;
        _tracking = false;
        if (Inside(x, y))
        {
            Set(!Checked);
            PlaySound(Details.Sound == 0 ? 0 : Details.Sound + 100);
            // The posted value is the new state, 1 or 0.
            Post(Id, Checked ? 1 : 0);
        }
        else
            _shown = Checked;
    }

    protected override void Draw(Framebuffer target)
    {
        // A disabled box always draws the unchecked frame and colour, even when checked.
        bool pressed = _shown && Enabled;
        int width = 0;
        // The box: the off frame, then the checked frame one hundred up.
        if (Assets.Pictures(ImageSet.Main).Get(Details.Picture + (pressed ? 100 : 0)) is { } box)
        {
            target.Draw(box, Left, Top);
            // With no box picture, width stays 0 and the caption starts at the pane's left.
            width = box.Width;
        }
        string caption = Text ?? Assets.Strings.Get(Details.Text);
        var font = Assets.Fonts.ForIndex(Details.Font);
        // The caption to the box's right, its baseline near the pane's bottom.
        int textLeft = TextPlacement.AnchorX(Details.Align, Left + width, Width - width);
        int baseline = Top + Height - (font.LineHeight - font.AscentFor(Details.Style) + 1);
        font.Draw(target, caption, textLeft, baseline, Details.Style, Details.Align,
            pressed ? Details.CheckedColor : Details.Color, 0);
    }
}

/// <summary>The small stats block above the colony shield, drawn from the current colony's
/// planet.</summary>
public sealed class ColonyStatsPane : Pane
{
    private static readonly System.Globalization.CultureInfo _invariant = System.Globalization.CultureInfo.InvariantCulture;

    public ColonyStatsPane(ViewNode node, int left, int top) : base(node, left, top) { }

    /// <summary>The colony's planet, or null to draw nothing.</summary>
    public PellaDex.Sim.Galaxy.Planet Planet { get; set; }

    /// <summary>The session whose local player views the planet; without it the panel draws
    /// nothing.</summary>
    public GameSession Session { get; set; }

    private string S(int list, int entry) => Assets.Strings.Get(new PellaDex.Data.Views.TextRef(list, entry));

    // Whole numbers with thousands separators.
    private static string Commas(double value)
        => PellaDex.Sim.Numerics.X87.ToInt(value).ToString("#,0", _invariant);

    protected override void Draw(Framebuffer target)
    {
        // Without a planet or a session, nothing is drawn.
        if (Planet is not { } planet || Session is not { } session)
            return;
        var player = session.Local;
        // First throws unless some star lists the planet.
        var star = session.Game.Universe.Stars.First(s => s.Planets.Contains(planet));
        var colony = planet.Colony;
        int left = Left, top = Top, right = Left + Width;

        // The planet's class icon at the pane's right.
        if (planet.Class != PellaDex.Sim.Players.PlanetClass.Gas)
            MapPane.DrawCentered(target, Assets.Pictures(ImageSet.Main).Get(
                14014 + PellaDex.Sim.Players.Colony.Habitability(player.Species, planet)), right - 18, top + 13);

        // The row labels are coloured by diplomatic standing (an owned colony, hostile, other,
        // or friendly), the values at the block's right in the same colour.
        byte color = 255;
        // The standing colour applies only with a colony and a sight value of 2. Otherwise the
        // colour stays 255.
        if (colony != null && star.Sight[player.Index] == 2)
        {
            int state = colony.Owner == player ? 6 : player.Treaties[colony.Owner.Index].Level();
            // Owned gives state 6, which falls to colour 22. Below 1 gives 18, 1..3 gives 16, 200
            // gives 255, and anything else gives 22.
            color = state < 1 ? (byte)18 : state <= 3 ? (byte)16 : state == 200 ? (byte)255 : (byte)22;
        }
        var number = Assets.Fonts.ForIndex(1);
        // The two arrays pair by index and must stay the same length. Row 42 has no label of its
        // own.
        int[] labels = { 1, 2, 4, 6, 5, 7 },
              y = { 16, 30, 56, 70, 84, 98 };
        for (int row = 0; row < labels.Length; row++)
            number.Draw(target, S(14000, labels[row]), left + 8, top + y[row], 0, 0, color, 0);

        // Values anchor at left+167 with alignment 2.
        void value(string text, int row) => number.Draw(target, text, left + 167, top + row, 0, 2, color, 0);
        // Score - 1 is used as the entry number in list 14001.
        value(S(14001, PellaDex.Sim.Numerics.X87.ToInt(planet.Score - 1d)), 16);
        // Another owner's or an empty planet shows a maximum population and placeholders, and
        // leaves the growth row blank.
        if (colony is null || colony.Owner != player)
        {
            value(S(109, 3) + PellaDex.Sim.Numerics.X87.ToInt(PellaDex.Sim.Players.Colony.MaximumPopulation(player, planet, colony))
                .ToString(_invariant), 42);
            foreach (int row in new[] { 56, 70, 84, 98 })
                value(S(109, 4), row);
        }
        else
        {
            // Growth 0.35 shows as "+3.5".
            value("+" + (colony.Growth * 10).ToString("0.0", _invariant), 30);
            value(Commas(colony.CurrentPopulation) + S(108, 4) + colony.MaxPopulation.ToString(_invariant), 42);
            // The frame spans columns 8..127 and rows 36..41. The fill inside is up to 117 pixels
            // wide and 3 pixels high.
            int bx = left + 8, by = top + 36, bRight = left + 127, bBottom = top + 41;
            target.DrawLine(bx, by, bRight, by, 22);
            target.DrawLine(bx, by, bx, bBottom, 22);
            target.DrawLine(bx, bBottom - 1, bRight, bBottom - 1, 22);
            target.DrawLine(bRight - 1, by, bRight - 1, bBottom, 22);
            // The zero check avoids a division by zero. The clamp keeps an over-full colony inside
            // the frame.
            double fraction = colony.MaxPopulation > 0 ? Math.Clamp(colony.CurrentPopulation / colony.MaxPopulation, 0, 1) : 0;
            target.FillRect(bx + 1, by + 1, PellaDex.Sim.Numerics.X87.ToInt((bRight - bx - 2) * fraction), bBottom - by - 2, 18);
            // The column reads the colony's resource fields directly.
            value(S(104, 0) + PellaDex.Sim.Numerics.X87.ToInt(colony.Resources[0] * 10 - PellaDex.Sim.Game.ColonyUpkeep(colony))
                .ToString(_invariant), 56);
            // Rows 70, 84 and 98 read resources 2, 1 and 3 in that order. That matches labels 6, 5
            // and 7 at the same heights.
            value(Commas(colony.Resources[2] * 10), 70);
            value(Commas(colony.Resources[1] * 10), 84);
            value(Commas(colony.Resources[3] * 10), 98);
        }
    }
}
