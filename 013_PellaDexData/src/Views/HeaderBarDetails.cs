/*
 * Widget-specific state for a header bar: a target value and its cells.
 */
namespace PellaDex.Data.Views;

public sealed record HeaderBarDetails(
    int                        Target,
    IReadOnlyList<HeaderCell>  Cells
) : WidgetDetails;
