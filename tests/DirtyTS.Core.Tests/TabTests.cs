/*
 * Checks the index and key arithmetic behind tabs: where a dragged tab lands, when the pointer has
 * left a strip, which tab is selected after a close, how cycling wraps, and how shortcut key
 * presses become single commands.
 */
using DirtyTS.Core.Input;
using DirtyTS.Core.Tabs;
using Microsoft.Extensions.Time.Testing;

namespace DirtyTS.Core.Tests;

public class TabTests
{
    [Fact]
    public void Tab_dropped_at_a_position_goes_before_the_tab_whose_middle_is_right_of_it()
    {
        (double X, double Width)[] spans = [(0, 100), (100, 80), (180, 120)];
        // The first tab's middle is at 50: a drop at 49 goes before it (0), at 51 after it (1).
        // Past every middle it gives the count, 3.
        Assert.Equal(0, TabDropMath.InsertIndexAt(spans, 49));
        Assert.Equal(1, TabDropMath.InsertIndexAt(spans, 51));
        Assert.Equal(3, TabDropMath.InsertIndexAt(spans, 500));
        // Clamps into 0..count, so 3 itself is a valid insert index at the end.
        Assert.Equal(3, TabDropMath.ClampInsert(7, 3));
        Assert.Equal(0, TabDropMath.ClampInsert(-1, 3));
    }

    [Fact]
    public void Pointer_outside_a_strip_only_past_its_margin()
    {
        // The strip's right edge is at 300 and the margin is 12: 310 is 10 past and still inside,
        // 313 is 13 past and outside.
        Assert.False(TabDropMath.IsOutside(0, 0, 300, 30, 310, 15, 12));
        Assert.True(TabDropMath.IsOutside(0, 0, 300, 30, 313, 15, 12));
        Assert.True(TabDropMath.IsOutside(0, 0, 300, 30, 150, -1, 0));
    }

    [Fact]
    public void Next_tab_after_a_close_and_cycling_round_the_ends()
    {
        // The second argument is the count left after the close, so closing index 3 with 3 left
        // selects index 2.
        Assert.Equal(1, TabDropMath.NeighbourAfterRemoval(1, 3));   // the right neighbour slid into place
        Assert.Equal(2, TabDropMath.NeighbourAfterRemoval(3, 3));   // the last closed: its left neighbour
        Assert.Equal(-1, TabDropMath.NeighbourAfterRemoval(0, 0));

        Assert.Equal(0, TabCycle.Step(2, 3, 1));
        Assert.Equal(2, TabCycle.Step(0, 3, -1));
        Assert.Equal(0, TabCycle.Step(-1, 3, 1));
        // With a single tab there is nothing to step to, so it returns -1.
        Assert.Equal(-1, TabCycle.Step(0, 1, 1));
    }

    [Fact]
    public void Global_shortcuts_run_once_per_press_and_pass_unbound_chords()
    {
        var filter = new ShortcutKeyFilter();
        var ctrlAlt = new ModifierState(LCtrl: true, RCtrl: false, LAlt: true, RAlt: false, Shift: false, Win: false);
        (int Key, AppCommand Command)[] chords =
            [(0x25, AppCommand.PreviousTab), (0x27, AppCommand.NextTab), (0x46, AppCommand.FocusFilter), (0x57, AppCommand.CloseTab)];
        foreach (var (key, command) in chords)
        {
            // The first key-down is swallowed and runs its command, and the matching key-up is
            // swallowed too.
            Assert.Equal(new ShortcutKeyDown(true, command), filter.KeyDown(key, ctrlAlt, LayoutAltGr.None));
            // Holding the chord: each auto-repeat is swallowed and runs nothing.
            Assert.Equal(new ShortcutKeyDown(true, null), filter.KeyDown(key, ctrlAlt, LayoutAltGr.None));
            Assert.True(filter.KeyUp(key));
        }
        // Ctrl+Alt+Shift+Right is no shortcut: down and up both pass.
        Assert.Equal(default, filter.KeyDown(0x27, ctrlAlt with { Shift = true }, LayoutAltGr.None));
        Assert.False(filter.KeyUp(0x27));

        // One press seen by the hook and handed back by a terminal runs once; the next press runs.
        var time = new FakeTimeProvider();
        // Within Window the same command is accepted only once; after Window it is accepted again.
        var deduper = new CommandDeduper(time);
        Assert.True(deduper.TryAccept(AppCommand.PreviousTab));
        Assert.False(deduper.TryAccept(AppCommand.PreviousTab));
        time.Advance(CommandDeduper.Window);
        Assert.True(deduper.TryAccept(AppCommand.PreviousTab));
    }
}
