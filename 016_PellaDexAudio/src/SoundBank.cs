using PellaDex.Media.Wav;

namespace PellaDex.Audio;

/// <summary>
/// The game's sound files by sound id. The ids are the game's own (the views' and screens'); which
/// file each names is not stored with the files, so the table below gives it, from what each id's
/// caller plays it for and what the Sound folder holds. An id without an entry, or whose file is
/// missing or unreadable, plays nothing.
/// </summary>
public sealed class SoundBank
{
    private readonly Func<string, byte[]?> _read;
    private readonly Dictionary<int, BankSound?> _loaded = [];

    /// <summary>Reads a file by its path under the Sound folder, null when it is not there.</summary>
    public SoundBank(Func<string, byte[]?> read) => _read = read;

    /// <summary>Paths under the Sound folder, matched without regard to case.</summary>
    internal static IReadOnlyDictionary<int, string> Files { get; } = BuildFiles();

    /// <summary>The sound, at the mixer's rate and in stereo; null for an id that plays nothing.</summary>
    internal BankSound? Get(int id)
    {
        if (_loaded.TryGetValue(id, out BankSound? known))
        {
            return known;
        }

        BankSound? sound = null;
        if (Files.TryGetValue(id, out string? path) && _read(path) is { } bytes)
        {
            try
            {
                PcmSound pcm = WavReader.Read(bytes);
                var stream = new PcmStream(pcm.SampleRate, pcm.Channels);
                stream.Add(pcm.Samples);
                stream.End();
                sound = new BankSound(stream.ReadAll(), path.StartsWith("Voices/", StringComparison.OrdinalIgnoreCase));
            }
            catch (InvalidDataException e)
            {
                Console.Error.WriteLine($"{path}: {e.Message}");
            }
        }

        _loaded[id] = sound;
        return sound;
    }

    private static Dictionary<int, string> BuildFiles()
    {
        var files = new Dictionary<int, string>();
        // The species screen's figures, by place in the lineup from the left: 20000 slides one
        // out, 20100 locks the large figure in front, 20200 sends it back, 20300 sets a figure
        // back in the lineup.
        string[] places = ["FL", "L", "M", "R", "FR"];
        for (int p = 0; p < places.Length; p++)
        {
            files[20000 + p] = $"SPECIES/SELECTS/{places[p]}SELECT.WAV";
            files[20200 + p] = $"SPECIES/RETURNS/BACKLOCK/{places[p]}LOCK.WAV";
            files[20300 + p] = $"SPECIES/RETURNS/{places[p]}RTNNLK.WAV";
        }
        files[20100] = "SPECIES/SELECTS/FRNTLOCK.WAV";

        // Buttons and spinners. A button's release plays its press sound's id plus 100 and a
        // spinner's step down its step up's plus 100, which pairs the IN and OUT files (and UP
        // and DN, HI and LO); the real views' ids for them are not known here, so the pairs take
        // the 32000 block, ten apart.
        string[][] pairs =
        [
            ["BUTTONS/CLICKS/BTNIN", "BUTTONS/CLICKS/BTNOUT"], ["BUTTONS/CLICKS/ARROWIN1", "BUTTONS/CLICKS/ARROWOUT"],
            ["BUTTONS/CLICKS/ARROWIN2", "BUTTONS/CLICKS/ARROWOUT"], ["BUTTONS/TONES/TONE1IN", "BUTTONS/TONES/TONE1OUT"],
            ["BUTTONS/TONES/TONE2IN", "BUTTONS/TONES/TONE2OUT"], ["BUTTONS/TONES/REMVIN", "BUTTONS/TONES/REMVOUT"],
            ["SPECIES/BUTTONS/ACEPTIN", "SPECIES/BUTTONS/ACEPTOUT"], ["SPECIES/BUTTONS/DSGNIN", "SPECIES/BUTTONS/DSGNOUT"],
            ["BUTTONS/CLICKS/TICKERUP", "BUTTONS/CLICKS/TICKERDN"], ["BUTTONS/TONES/ADDBTNHI", "BUTTONS/TONES/ADDBTNLO"],
        ];
        for (int i = 0; i < pairs.Length; i++)
        {
            files[32000 + i * 10] = pairs[i][0] + ".WAV";
            files[32100 + i * 10] = pairs[i][1] + ".WAV";
        }

        // Battle: explosions (28600 also the effects slider's sample), the two smaller blasts and
        // the two block effects.
        files[28600] = "EXPLOSIO/SHIPS/EXP1.WAV";
        files[28400] = "EXPLOSIO/SURFACE/XPLOSN1.WAV";
        files[28200] = "EXPLOSIO/SURFACE/XPLOSN2.WAV";
        files[30000] = "EXPLOSIO/WARPED/WARPED1.WAV";
        files[30200] = "EXPLOSIO/WARPED/WARPED2.WAV";
        // Weapons, ten apart within each kind: 310x0 lasers, 312x0 missiles, 313x0 shells.
        for (int i = 0; i < 7; i++) files[31000 + i * 10] = $"Guns/Laser{i + 1}.WAV";
        for (int i = 0; i < 5; i++) files[31200 + i * 10] = $"Guns/Missle{i + 1}.WAV";
        for (int i = 0; i < 6; i++) files[31300 + i * 10] = $"Guns/Shell{i + 1}.WAV";

        // Voices, a hundred apart from 33000 in the folder's alphabetical order (33500, the
        // battle's start, is BattleStations), below the ids the screens give their own voices.
        string[] voices =
        [
            "Accepted", "AccessDeny", "AccessGranted", "Affirmative", "AwaitingOrders", "BattleStations",
            "ColonyEstablished", "Complete", "ConstructionComplete", "CoordReceived", "Declined", "EnginesEngaged",
            "EnginesEngagedCmdr", "EspianageFailed01", "EspianageIntercept02", "EspionageSuccessful02", "EstDataLink",
            "EvacuationComplete", "EvacuationFail", "EvacuationSuccess", "Failed", "Five", "Four", "GameSaved",
            "IncomingTrans", "InternetLink", "Negative", "No", "NoCmdr", "One",
        ];
        for (int i = 0; i < voices.Length; i++) files[33000 + i * 100] = $"Voices/{voices[i]}.WAV";
        files[36500] = "Voices/IncomingTrans.WAV";          // a new contact
        files[36900] = "Voices/SpeciesComplete.WAV";        // a designed species accepted
        files[37000] = "Voices/ParamatersReset.WAV";        // the design cancelled
        files[37100] = "Voices/SpeciesSelected.WAV";        // a stock species accepted
        files[37800] = "Voices/YesCommander.WAV";           // the voice slider's sample
        files[38000] = "Voices/AwaitingOrders.WAV";         // a new turn

        // The looping backgrounds of the species screen and the control room.
        files[45000] = "SPECIES/AMBIENCE/SPECAMB.WAV";
        files[45100] = "CNTRLRM/CRLOOP1.WAV";
        return files;
    }
}

/// <summary>A loaded sound: stereo at the mixer's rate, and whether it plays at the voice level.</summary>
internal sealed record BankSound(float[] Samples, bool Voice);
