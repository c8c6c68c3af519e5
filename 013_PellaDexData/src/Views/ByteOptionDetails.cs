namespace PellaDex.Data.Views;

/// <summary>
/// Widget-specific state for a one-byte option.
/// </summary>
public sealed record ByteOptionDetails(byte Value) : WidgetDetails;
