/*
 * The geometry of dragging tabs: whether the pointer has left a strip, where in a strip a dropped
 * tab goes, and which tab takes over when one leaves.
 */
namespace DirtyTS.Core.Tabs;

/// <summary>Pure rules for dropping and removing tabs.</summary>
public static class TabDropMath
{
    /// <summary>Whether (<paramref name="x"/>, <paramref name="y"/>) lies outside the rectangle
    /// grown by <paramref name="margin"/> on every side; the edge counts as inside.</summary>
    public static bool IsOutside(double left, double top, double width, double height, double x, double y, double margin) =>
        x < left - margin || x > left + width + margin || y < top - margin || y > top + height + margin;

    /// <summary>The index a tab dropped at <paramref name="x"/> is inserted at: before the first tab
    /// whose middle lies right of the point, else at the end.</summary>
    public static int InsertIndexAt(IReadOnlyList<(double X, double Width)> spans, double x)
    {
        for (var i = 0; i < spans.Count; i++)
            if (x < spans[i].X + spans[i].Width / 2) return i;
        return spans.Count;
    }

    /// <summary>The tab to activate after the one at <paramref name="index"/> was removed, leaving
    /// <paramref name="countAfter"/>: the one that moved into its place, else the new last one;
    /// -1 when none is left.</summary>
    public static int NeighbourAfterRemoval(int index, int countAfter) =>
        countAfter <= 0 ? -1 : Math.Clamp(index, 0, countAfter - 1);

    /// <summary>An insert index brought into 0..<paramref name="count"/>.</summary>
    public static int ClampInsert(int index, int count) => Math.Clamp(index, 0, Math.Max(0, count));
}
