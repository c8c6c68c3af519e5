namespace PellaDex.Ui;

/// <summary>The screen's reading of the background update check, filed where the player is asked
/// about a newer release. The check itself lives in the program; this knows only what to say
/// about it.</summary>
public sealed class UpdateState
{
    /// <summary>The newer version, when there is one.</summary>
    public string? Available { get; set; }

    /// <summary>An update is being downloaded and installed.</summary>
    public bool Busy { get; set; }

    /// <summary>How much of the download has arrived, 0 to 1.</summary>
    public double Progress { get; set; }

    /// <summary>The offer is on screen.</summary>
    public bool Offered { get; set; }

    /// <summary>A newer version was installed outside this run.</summary>
    public bool InstalledOutside { get; set; }

    /// <summary>
    /// The restart question is on screen, kept apart from Offered, which is the update offer.
    /// </summary>
    public bool RestartOffered { get; set; }

    /// <summary>The running build's version. Empty until the check has read it.</summary>
    public string Running { get; set; } = "";

    public string Status { get; set; } = "";
}
