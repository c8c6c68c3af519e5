/*
 * One parsed layout element: its class id, base fields and class details, plus children, title or
 * background for windows and groups.
 */
using System.Collections.Generic;

namespace PellaDex.Data.Views;

public sealed record ViewNode(
    int ClassId,
    WidgetBase Base,
    WidgetDetails? Details,
    IReadOnlyList<ViewNode> Children,
    string? Title,
    int? BackgroundPicture)
{
    /// <summary>
    /// Checks each child before that child's subtree, so the first pre-order match wins; this
    /// node's own id is never compared.
    /// </summary>
    public ViewNode? Find(int id)
    {
        foreach (var child in Children)
        {
            if (child.Base.Id == id)
                return child;

            var nested = child.Find(id);
            if (nested is not null)
                return nested;
        }

        return null;
    }
}
