/*
 * Walks up from an input event's source for FolderView: the source may be a text element inside a
 * row, which has no visual parent, so the walk falls back to the logical parent there.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DirtyTS.Views;

public partial class FolderView
{
    /// <summary>The source itself or its nearest ancestor that is a <typeparamref name="T"/>, or null.</summary>
    private static T? Find<T>(object? source) where T : DependencyObject
    {
        var current = source as DependencyObject;
        while (current is not null)
        {
            if (current is T found) return found;
            current = current is Visual or Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return null;
    }
}
