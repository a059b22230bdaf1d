/*
 * Visual-tree search for ConnectionTreeView: finds a template part, such as a tree item's items
 * presenter, that is not reachable by name.
 */
using System.Windows;

namespace DirtyTS.Views;

public partial class ConnectionTreeView
{
    /// <summary>The first <typeparamref name="T"/> below <paramref name="parent"/>, depth first, or null.</summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject =>
        DirtyTS.Sessions.TerminalControlView.FindVisual<T>(parent);
}
