namespace PellaDex.Data.Views;

/// <summary>
/// Widget-specific state for a hot spot.
/// </summary>
public sealed record HotSpotDetails(
    int Sound,
    int Cursor
) : WidgetDetails;
