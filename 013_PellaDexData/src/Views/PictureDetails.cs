/*
 * Widget details holding a single int picture value, compared by value.
 */
namespace PellaDex.Data.Views;

public sealed record PictureDetails(
	int Picture
) : WidgetDetails;
