using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Priritro.App.UI;

internal static class DependencyObjectExtensions
{
    /// <summary>
    /// The element itself or its nearest ancestor of type <typeparamref name="T"/>: up the visual
    /// tree, and up the logical tree from a text element (a Run under the mouse has no visual parent).
    /// </summary>
    public static T? FindAncestor<T>(this DependencyObject element) where T : DependencyObject
    {
        for (var node = element; node is not null;
             node = node is Visual or Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
            if (node is T found) return found;
        return null;
    }
}
