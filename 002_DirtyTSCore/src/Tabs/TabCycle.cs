namespace DirtyTS.Core.Tabs;

/// <summary>Moving to the next or previous tab, round the ends.</summary>
public static class TabCycle
{
    /// <summary>The index one step from <paramref name="current"/> in direction
    /// <paramref name="dir"/> (its sign), wrapping round; from no tab (-1) the first or the last.
    /// -1 when there is no other tab to move to.</summary>
    public static int Step(int current, int count, int dir)
    {
        if (count <= 0 || dir == 0) return -1;
        if (current < 0 || current >= count) return dir > 0 ? 0 : count - 1;
        var next = ((current + Math.Sign(dir)) % count + count) % count;
        return next == current ? -1 : next;
    }
}
