using System.Windows;
using System.Windows.Media;

namespace App.Presentation;

public static partial class RevealController
{
    /// <summary>
    /// Depth-first search that returns the first match, so a visual holding several of T yields
    /// only the first (an element's media sits somewhere inside its template). T is held to
    /// class, not DependencyObject, so that loading RevealController for its click-order maths
    /// needs no WPF assembly.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : class
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T typed)
                return typed;
            var nested = FindDescendant<T>(child);
            if (nested != null)
                return nested;
        }
        return null;
    }
}
