/*
 * Holds the text style of element classes 8024 and 8028, nothing else.
 */
namespace PellaDex.Data.Views;

public sealed record TextFieldDetails(TextStyle Style) : WidgetDetails;
