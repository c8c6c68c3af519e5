/*
 * Immutable list box settings: two int message values, a Vertical byte and Flag89.
 */
namespace PellaDex.Data.Views;

public sealed record ListBoxDetails(
	int SelectMessage,
	int ActivateMessage,
	byte Vertical,
	byte Flag89
) : WidgetDetails;
