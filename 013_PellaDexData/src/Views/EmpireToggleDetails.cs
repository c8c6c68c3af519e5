namespace PellaDex.Data.Views;

/// <summary>
/// Widget-specific state for one toggleable empire frame.
/// </summary>
public sealed record EmpireToggleDetails(int FramePicture, int Sound) : WidgetDetails;
