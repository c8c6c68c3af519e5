namespace PellaDex.Data.Views;

/// <summary>
/// Widget-specific state: the text to draw and how to draw it.
/// </summary>
public sealed record LabelDetails(TextRef Text, TextStyle Style) : WidgetDetails;
