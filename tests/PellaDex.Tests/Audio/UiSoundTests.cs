using PellaDex.Audio;
using PellaDex.Data;
using PellaDex.Sim;
using PellaDex.Tests.Media;
using PellaDex.Tests.Ui;
using PellaDex.Ui;
using PellaDex.Ui.Screens;
using Stand = PellaDex.Tests.Ui.StandIn;

namespace PellaDex.Tests.Audio;

// The sound as the player meets it: a UiApp on the stand-in data, its Sound the mixer the host's own
// SoundFiles makes, over the data folder and a mod's data folder laid over it holding sound files made
// at test time with ffmpeg and oggenc.
public class UiSoundTests
{
    /// <summary>The host's mixer over the stand-in data and, over it, a folder holding the given files
    /// under original/, each made from an ffmpeg source (".ogg" ones then through oggenc).</summary>
    static Mixer HostMixer(params (string Path, string Source)[] files)
    {
        string over = SoundTools.Folder();
        foreach (var (path, source) in files)
        {
            string target = Path.Combine(over, "original", path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (path.EndsWith(".ogg"))
                SoundTools.Ogg(over, target, SoundTools.Wav(over, Path.GetFileName(path) + ".wav", source, 44100, 2));
            else
                SoundTools.Wav(over, target, source, 22050, 1);
        }
        return PellaDex.Host.SoundFiles.Load(new DataFiles(Stand.Folder, [over]));
    }

    [Fact]
    public void A_title_buttons_click_is_heard()
    {
        var mixer = HostMixer(("Sound/BUTTONS/CLICKS/BTNIN.WAV", "sine=frequency=1000:duration=0.1:sample_rate=22050"));
        var app = Stand.App();
        app.Sound = mixer;
        // Single Player carries no sound and the title's track 2 is not in the data: nothing yet.
        app.Click(31100);
        Assert.Equal(0, MixerTests.Rms(MixerTests.Take(mixer, 0.1)));
        // Previous Menu's press and release, BTNIN and the stand-in's BTNOUT, at the effects volume.
        app.Click(31107);
        Assert.True(MixerTests.Rms(MixerTests.Take(mixer, 0.1)) > 0.02);
    }

    [Fact]
    public void Music_follows_the_screens_and_a_battle()
    {
        var mixer = HostMixer(
            ("MUSIC/Track02.ogg", "sine=frequency=300:duration=1"), ("MUSIC/Track03.ogg", "sine=frequency=500:duration=1"),
            ("MUSIC/Track14.ogg", "sine=frequency=700:duration=1"), ("MUSIC/Track04.ogg", "sine=frequency=1500:duration=1"));
        var app = Stand.App();
        // Only the music is listened to.
        app.Preferences.Set("SoundFXVolume", 0);
        app.Preferences.Set("VoiceVolume", 0);
        app.Sound = mixer;
        Assert.InRange(MixerTests.Pitch(MixerTests.Take(mixer, 0.5), 0.5), 280, 320);
        app.Click(31100);
        app.Click(31105);
        Assert.Equal(ScreenMode.SpeciesSelection, app.Mode);
        Assert.InRange(MixerTests.Pitch(MixerTests.Take(mixer, 0.5), 0.5), 480, 520);
        app.GameStarted(Stand.Launcher.Start(new NewGameChoices(3, 20, 2, 3, "Tester", 1, 1, app.StockSpecies[0])), 0);
        Assert.InRange(MixerTests.Pitch(MixerTests.Take(mixer, 0.5), 0.5), 680, 720);

        // The player's fleet sent at another's: the battle's start brings the battle track.
        app.Console.Run("cheats on");
        app.Console.Run("fleetcombat");
        long now = 0;
        for (; now < 60_000 && !app.Session!.Game.InCombat; now += 50) app.Step(now);
        Assert.True(app.Session!.Game.InCombat);
        Assert.InRange(MixerTests.Pitch(MixerTests.Take(mixer, 0.5), 0.5), 1450, 1550);
        // Its end brings back the screen's track.
        for (; now < 600_000 && app.Session.Game.InCombat; now += 50) app.Step(now);
        Assert.False(app.Session.Game.InCombat);
        Assert.InRange(MixerTests.Pitch(MixerTests.Take(mixer, 0.5), 0.5), 680, 720);
    }
}
