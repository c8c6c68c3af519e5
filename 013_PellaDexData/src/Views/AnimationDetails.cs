namespace PellaDex.Data.Views;

/// <summary>
/// Widget-specific state for an animation: a run of frames from one picture file.
/// </summary>
public sealed record AnimationDetails(
    int PictureFile,
    int FirstPicture,
    int Frames,
    byte Loop,
    int Fps,
    byte AutoStart,
    byte DirectRefresh
) : WidgetDetails;
