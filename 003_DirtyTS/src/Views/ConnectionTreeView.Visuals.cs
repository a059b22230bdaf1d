/*
 * Visual-tree search for ConnectionTreeView: finds a template part, such as a tree item's items
 * presenter, that is not reachable by name.
 */
using System.Windows;
using System.Windows.Media;

namespace DirtyTS.Views;

public partial class ConnectionTreeView
{
    /// <summary>The first <typeparamref name="T"/> below <paramref name="parent"/>, depth first, or null.</summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T found) return found;
            if (FindVisualChild<T>(child) is { } deeper) return deeper;
        }
        return null;
    }
}
