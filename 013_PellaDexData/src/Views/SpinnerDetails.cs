/*
 * Spinner settings pairing a ValueRange with three pictures, a sound and color.
 */
namespace PellaDex.Data.Views;

public sealed record SpinnerDetails(
	ValueRange Range,
	int DecreasePicture,
	int IncreasePicture,
	int BackgroundPicture,
	int Sound,
	byte Color
) : WidgetDetails;
