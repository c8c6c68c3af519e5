/*
 * Scroll bar settings: four int picture values, a Vertical byte, Unknown and Target.
 */
namespace PellaDex.Data.Views;

public sealed record ScrollBarDetails(
	int Unknown,
	int ThumbPicture,
	int TrackPicture,
	int IncreasePicture,
	int DecreasePicture,
	byte Vertical,
	int Target
) : WidgetDetails;
