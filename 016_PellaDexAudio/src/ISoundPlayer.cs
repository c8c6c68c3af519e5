namespace PellaDex.Audio;

/// <summary>What the screens ask of the sound: effects and voices by id, the volumes, the music.</summary>
public interface ISoundPlayer
{
    /// <summary>Starts the sound; a looping one plays until stopped. An id with no file plays nothing.</summary>
    void Play(int id, bool loop = false);

    /// <summary>Stops every playing copy of the sound.</summary>
    void Stop(int id);

    /// <summary>The effect, voice and music levels, 0 to 127 each.</summary>
    void SetVolumes(int fx, int voice, int music);

    /// <summary>The screen's track; asking for the one already playing lets it go on.</summary>
    void RequestMusic(int track);

    /// <summary>A battle of the player's begins (true) or ends (false); battle music plays while any is on.</summary>
    void BattleMusic(bool on);
}

/// <summary>The player that plays nothing, for where no mixer has been wired.</summary>
public sealed class SilentSound : ISoundPlayer
{
    public static SilentSound Instance { get; } = new();

    private SilentSound()
    {
    }

    public void Play(int id, bool loop = false) { }

    public void Stop(int id) { }

    public void SetVolumes(int fx, int voice, int music) { }

    public void RequestMusic(int track) { }

    public void BattleMusic(bool on) { }
}

/// <summary>The channels a volume slider's view gives, in the order SetVolumes takes them.</summary>
public static class VolumeChannel
{
    public const int SoundFx = 0;
    public const int Voice = 1;
    public const int Redbook = 2;
}
