/*
 * Checks TerminalModeTracker, which follows the private modes for bracketed paste and mouse
 * reporting in the output stream even when sequences are split across chunks. It also checks
 * TextChunkQueue's trimming and pair-safe taking, and WheelNotches' adding up of wheel deltas.
 */
using DirtyTS.Core.Terminal;

namespace DirtyTS.Core.Tests;

public class TerminalTests
{
    private static void Feed(TerminalModeTracker t, string s) => t.Feed(System.Text.Encoding.UTF8.GetBytes(s));

    [Fact]
    public void Bracketed_paste_and_mouse_reporting_followed_across_split_chunks()
    {
        var t = new TerminalModeTracker();
        // Sequences are cut mid-parameter and just after ESC; the tracker keeps the partial state
        // between Feed calls.
        Feed(t, "prompt$ \x1b[?20");
        Feed(t, "04h");
        Feed(t, "text\x1b");
        Feed(t, "[?1000;1006h");
        Assert.True(t.BracketedPaste);
        Assert.True(t.MouseReporting);

        // Resetting 1000 alone clears MouseReporting.
        Feed(t, "\x1b[?1000l\x1b[?20");
        Assert.False(t.MouseReporting);
        Assert.True(t.BracketedPaste);
        Feed(t, "04l");
        Assert.False(t.BracketedPaste);
    }

    [Fact]
    public void Modes_cleared_by_full_reset_and_other_sequences_set_none()
    {
        var t = new TerminalModeTracker();
        // Not private (no '?'), and an intermediate byte: neither sets a mode.
        Feed(t, "\x1b[2004h\x1b[?2004$p\x1b[?1002h");
        Assert.False(t.BracketedPaste);
        Assert.True(t.MouseReporting);
        Feed(t, "\x1b" + "c");
        Assert.False(t.MouseReporting);
    }

    [Fact]
    public void Chunk_queue_trims_oldest_and_takes_in_order_without_splitting_pairs()
    {
        var q = new TextChunkQueue();
        q.Append("abc");
        q.Append("de\U0001F600f");           // the emoji is two chars
        // 8 chars in total, so trimming to 6 drops "ab" and returns 2.
        Assert.Equal(2, q.TrimTo(6));
        Assert.Equal(6, q.Length);
        Assert.Equal("cde", q.Take(4));      // a fourth char would be half the emoji
        Assert.Equal("\U0001F600f", q.Take(10));
        Assert.Equal(0, q.Length);
    }

    [Fact]
    public void Wheel_deltas_add_up_to_whole_notches()
    {
        var w = new WheelNotches();
        Assert.Equal(0, w.Add(60));
        // Here one notch is 120: 60 plus 90 is 150, which gives 1 notch with 30 left over.
        Assert.Equal(1, w.Add(90));
        Assert.Equal(0, w.Add(-60));         // the 30 left over upward is dropped on reversal
        // The reversal kept -60; adding -200 makes -260, which gives -2 notches with -20 left
        // over.
        Assert.Equal(-2, w.Add(-200));
    }
}
