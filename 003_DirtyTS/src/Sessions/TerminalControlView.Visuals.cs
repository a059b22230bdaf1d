/*
 * Visual-tree search for TerminalControlView: the control's parts (its scroll bar) are not exposed,
 * so they are found by walking the tree the control's template built.
 */
using System.Windows;
using System.Windows.Media;

namespace DirtyTS.Sessions;

public sealed partial class TerminalControlView
{
    /// <summary>The first <typeparamref name="T"/> below <paramref name="root"/>, depth first, or null.</summary>
    internal static T? FindVisual<T>(DependencyObject root) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T found) return found;
            if (FindVisual<T>(child) is { } deeper) return deeper;
        }
        return null;
    }
}
