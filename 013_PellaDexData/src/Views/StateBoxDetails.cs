/*
 * State box settings combining a TextRef with style, color, alignment, picture and sound.
 */
namespace PellaDex.Data.Views;

public sealed record StateBoxDetails(
	TextRef Text,
	byte Style,
	byte Color,
	byte DisabledColor,
	byte Align,
	int Picture,
	int Sound
) : WidgetDetails;
