using PellaDex.Audio;
using PellaDex.Data.Views;
using PellaDex.Render;
using PellaDex.Sim.Numerics;

namespace PellaDex.Ui.Widgets;

/// <summary>The VolumeSliderPane: a draggable channel-volume slider. Dragging sets
/// the level from the vertical position, and releasing plays the channel's demo
/// sound. The level is kept in the preferences under the channel's entry.</summary>
public sealed class VolumeSliderPane : Pane
{
    /// <summary>
    /// Margin keeps the pointer reading off the top and bottom 12.5 pixels of the pane; Travel is
    /// the pixel run that maps onto the whole range from Min to Max.
    /// </summary>
    const double Margin = 12.5;
    const double Travel = 139;
    bool _tracking;

    public VolumeSliderPane(ViewNode node, int left, int top, VolumeSliderDetails details)
        : base(node, left, top)
    {
        Details = details;
        Value = details.Range.Value;
    }

    public VolumeSliderDetails Details { get; }
    public int Value { get; private set; }
    int Min => Details.Range.Min;
    int Max => Details.Range.Max;

    /// <summary>The preference entry the channel reads and writes its level under;
    /// any channel other than sound effects and music uses the voice entry.</summary>
    public string PreferenceName => Details.Channel switch
    {
        VolumeChannel.SoundFx => "SoundFXVolume",
        VolumeChannel.Redbook => "RedbookVolume",
        _ => "VoiceVolume",
    };

    /// <summary>The preferences the slider acts on; the host assigns its current set.</summary>
    public Preferences? Preferences { get; set; }

    /// <summary>Reads the stored level, scaled from the 127-level range into the
    /// slider's range and clamped; channels without an entry keep their default.</summary>
    public void Read(Preferences preferences)
    {
        Preferences = preferences;
        if (preferences.Values.TryGetValue(PreferenceName, out int stored))
        {
            // Converts from the 127-level scale: with a range of 0 to 10, a stored 127 gives 10 +
            // 1 = 11, clamped to 10, and a stored 0 gives 1.
            Value = Math.Clamp(X87.ToInt(stored / (127.0 / (Max - Min))) + 1, Min, Max);
        }
    }

    protected internal override void MouseDown(int x, int y, int clicks)
    {
        // Set before reading the position, so Draw shows the pressed knob sprite for the whole
        // drag.
        _tracking = true;
        SetFrom(y);
    }

    protected internal override void MouseMove(int x, int y, long now)
    {
        if (_tracking)
        {
            SetFrom(y);
        }
    }

    protected internal override void MouseUp(int x, int y)
    {
        _tracking = false;
        // Only sound effects and voice have a demo sound; the music channel plays nothing on
        // release.
        int sound = PreferenceName switch
        {
            "SoundFXVolume" => 28600,
            "VoiceVolume" => 37800,
            _ => 0,
        };
        if (sound != 0)
        {
            ViewWindow? window = Window;
            // The demo is stopped first, so a release while it is still playing restarts it.
            window?.Assets.Sound.Stop(sound);
            PlaySound(sound);
        }
    }

    void SetFrom(int screenY)
    {
        // Moving the pointer higher in the pane lowers distance and raises the level.
        double distance = Math.Clamp(screenY - Top, Margin, Height - Margin);
        int level = X87.ToInt((Max - Min) * (Height - Margin - distance) / Travel + 0.5);
        Value = Math.Clamp(level, Min, Max);
        // Max must exceed Min, or this integer division throws. With a range of 0 to 10 the factor
        // is 127 / 10 = 12, so a level of 10 is stored as 120.
        Preferences?.Set(PreferenceName, 127 / (Max - Min) * Value, true);
    }

    protected override void Draw(Framebuffer target)
    {
        PictureLibrary pictures = Assets.Pictures(ImageSet.Main);
        // The track.
        Sprite? track = pictures.Get(32031);
        if (track is not null)
        {
            target.Draw(track, Left, Top + 12);
        }
        int bound = Top + 12;
        int knob = Top + Height - 12;
        // A level of 0 puts split at the knob line, which hides the grip entirely; a level of Max
        // - Min puts it at the top of the track.
        int split = knob - X87.ToInt((knob - bound) * ((double)Value / (Max - Min)));
        // The grip, clipped to the level.
        Sprite? grip = pictures.Get(32032);
        if (grip is not null)
        {
            target.SetClip(Left, split, Width, knob - split);
            target.Draw(grip, Left, Top + 12);
            // Restores the pane's own clip after the grip's narrower one.
            target.SetClip(Left, Top, Width, Height);
        }
        // The border plate, centered in the pane.
        MapPane.DrawCentered(target, pictures.Get(32022), Left + Width / 2, Top + Height / 2);
        Sprite? knobSprite = pictures.Get(_tracking ? 32121 : 32021);
        if (knobSprite is not null)
        {
            target.Draw(knobSprite, Left + Width / 2 - 5, split);
        }
    }
}
