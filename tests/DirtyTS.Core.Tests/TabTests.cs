using DirtyTS.Core.Tabs;

namespace DirtyTS.Core.Tests;

public class TabTests
{
    [Fact]
    public void Tab_dropped_at_a_position_goes_before_the_tab_whose_middle_is_right_of_it()
    {
        (double X, double Width)[] spans = [(0, 100), (100, 80), (180, 120)];
        Assert.Equal(0, TabDropMath.InsertIndexAt(spans, 49));
        Assert.Equal(1, TabDropMath.InsertIndexAt(spans, 51));
        Assert.Equal(3, TabDropMath.InsertIndexAt(spans, 500));
        Assert.Equal(3, TabDropMath.ClampInsert(7, 3));
        Assert.Equal(0, TabDropMath.ClampInsert(-1, 3));
    }

    [Fact]
    public void Pointer_outside_a_strip_only_past_its_margin()
    {
        Assert.False(TabDropMath.IsOutside(0, 0, 300, 30, 310, 15, 12));
        Assert.True(TabDropMath.IsOutside(0, 0, 300, 30, 313, 15, 12));
        Assert.True(TabDropMath.IsOutside(0, 0, 300, 30, 150, -1, 0));
    }

    [Fact]
    public void Next_tab_after_a_close_and_cycling_round_the_ends()
    {
        Assert.Equal(1, TabDropMath.NeighbourAfterRemoval(1, 3));   // the right neighbour slid into place
        Assert.Equal(2, TabDropMath.NeighbourAfterRemoval(3, 3));   // the last closed: its left neighbour
        Assert.Equal(-1, TabDropMath.NeighbourAfterRemoval(0, 0));

        Assert.Equal(0, TabCycle.Step(2, 3, 1));
        Assert.Equal(2, TabCycle.Step(0, 3, -1));
        Assert.Equal(0, TabCycle.Step(-1, 3, 1));
        Assert.Equal(-1, TabCycle.Step(0, 1, 1));
    }
}
