/*
 * Text edit settings: an int MaxLength plus six byte fields for editing and appearance.
 */
namespace PellaDex.Data.Views;

public sealed record TextEditDetails(
	int MaxLength,
	byte Editable,
	byte Font,
	byte Color,
	byte ShadowColor,
	byte Align,
	byte Style
) : WidgetDetails;
