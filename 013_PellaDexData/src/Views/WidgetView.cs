namespace PellaDex.Data.Views;

/// <summary>
/// Description of the base part of a widget, shared across all widget types.
/// </summary>
public sealed record WidgetBase(
    int Id,
    int Left,
    int Top,
    int Width,
    int Height,
    int Visible,
    int Enabled
);

/// <summary>
/// Base class for the type-specific sections of widget details.
/// </summary>
public abstract record WidgetDetails;
