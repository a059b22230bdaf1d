/*
 * These tests cover saving and restoring the window and tab layout. WorkspaceCapture.Build turns
 * snapshots of open windows into a WorkspaceState, and WorkspaceStore writes it as JSON and reads
 * it back in a per-test temp folder. WorkspaceRestorer.Plan checks the state against the current
 * tree and screens, and LaunchPlan.Steps turns the plan into one step per window to open. Bounds
 * are ScreenRect values of x, y, width and height. The autosave test uses a fake clock, runs UI
 * callbacks at once and collects background work in a list without running it, so the test decides
 * when each write happens.
 */
using DirtyTS.Core.Model;
using DirtyTS.Core.Storage;
using DirtyTS.Core.Tree;
using DirtyTS.Core.Workspace;
using Microsoft.Extensions.Time.Testing;

namespace DirtyTS.Core.Tests;

/// <summary>Saving the window and tab layout and planning its restore at the next start.</summary>
public sealed class WorkspaceTests : IDisposable
{
    private static readonly ScreenRect Screen = new(0, 0, 1920, 1080);
    /// <summary>
    /// Each test instance gets a fresh folder, and Dispose removes it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dts-ws-" + Guid.NewGuid().ToString("N"));

    public WorkspaceTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        // A failed delete is ignored so cleanup never fails a test.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public void Layout_is_captured_saved_loaded_and_restored_against_the_current_tree()
    {
        var a = new Connection { Name = "a" };
        var b = new Connection { Name = "b" };
        var c = new Connection { Name = "c" };
        var folder = new Folder { Name = "f", Children = [c] };
        var root = new Folder { Name = "Root", Children = [a, b, folder] };
        var pulledOut = new ScreenRect(1920, 100, 800, 600);   // on the second monitor
        // The first snapshot is a secondary window with tabs c and f, f active; the second is the
        // main window with a and b, b active.
        var captured = WorkspaceCapture.Build(
        [
            new WindowSnapshot(false, pulledOut, false, [c.Id, folder.Id], folder.Id),
            new WindowSnapshot(true, new ScreenRect(10, 20, 1000, 700), true, [a.Id, b.Id], b.Id),
        ]);
        var store = new WorkspaceStore(Path.Combine(_dir, "workspace.json"));

        store.Save(captured);
        var loaded = store.Load();
        folder.Children.Remove(c);   // deleted before the next start
        // The monitor flagged true comes first in the result, since screens[0] must equal (0, 0,
        // 1920, 1080).
        var screens = ScreenMath.ToScreens(
        [
            new MonitorPx(new PixelRect(1920, 0, 1920, 1080), false),
            new MonitorPx(new PixelRect(0, 0, 1920, 1080), true),
        ]);
        // Plan reads the current tree, so c's tab is dropped from the secondary window.
        var steps = LaunchPlan.Steps(WorkspaceRestorer.Plan(loaded.Value, new TreeIndex(root), screens));

        Assert.Equal(LoadStatus.Loaded, loaded.Status);
        Assert.Equal(Screen, screens[0]);
        Assert.Equal(2, steps.Count);
        // The main window comes first in the steps even though it was captured second. Tabs is
        // taken from the step itself because records compare an array by reference, and the next
        // line checks its contents.
        Assert.Equal(new LaunchStep(true, new ScreenRect(10, 20, 1000, 700), true, steps[0].Tabs, b.Id), steps[0]);
        Assert.Equal(new[] { a.Id, b.Id }, steps[0].Tabs);
        // The window on the second monitor keeps its bounds, since that monitor is among the
        // screens. Its active tab f still exists, so it stays active.
        Assert.Equal(new LaunchStep(false, pulledOut, false, steps[1].Tabs, folder.Id), steps[1]);
        Assert.Equal(new[] { folder.Id }, steps[1].Tabs);
    }

    [Fact]
    public void Capture_keeps_a_tab_in_its_first_window_drops_emptied_windows_and_always_keeps_one_main()
    {
        Guid t1 = Guid.NewGuid(), t2 = Guid.NewGuid(), t3 = Guid.NewGuid();
        var r = new ScreenRect(0, 0, 100, 100);

        var state = WorkspaceCapture.Build(
        [
            new WindowSnapshot(false, r, false, [t1, t2, t1], t3),   // active tab not in the window
            new WindowSnapshot(true, r, false, [t2], t2),            // main, emptied by the dedup
            new WindowSnapshot(false, r, false, [t1], t1),           // emptied: dropped
            new WindowSnapshot(true, r, false, [t3], t3),            // a second main is secondary
        ]);

        // In the first window the repeated t1 is dropped, and its active t3 is absent there, so
        // its active index is 0. The main loses t2 to the first window, has no tabs left and gets
        // -1. The third window is emptied and dropped, the second main becomes a secondary window
        // holding t3, and the kept main moves to the front.
        Assert.Equal(new[] { (true, -1, 0), (false, 0, 2), (false, 0, 1) },
                     state.Windows.Select(w => (w.IsMain, w.ActiveTab, w.Tabs.Count)));
        Assert.Equal(new[] { t1, t2 }, state.Windows[1].Tabs);
        Assert.Equal(new[] { t3 }, state.Windows[2].Tabs);
    }

    [Fact]
    public void Restore_drops_vanished_and_repeated_tabs_and_keeps_the_active_one_by_id()
    {
        var a = new Connection();
        var b = new Connection();
        var c = new Connection();
        var index = new TreeIndex(new Folder { Children = [a, c] });   // b is gone
        var saved = new WorkspaceState
        {
            Windows =
            [
                new WindowState { IsMain = true, Bounds = new(0, 0, 800, 600), Tabs = [a.Id, b.Id, c.Id], ActiveTab = 2 },
                new WindowState { Bounds = new(0, 0, 800, 600), Tabs = [c.Id, b.Id], ActiveTab = 0 },   // nothing left
            ],
        };

        // [Screen] is the single 1920 × 1080 screen.
        var plan = WorkspaceRestorer.Plan(saved, index, [Screen]);

        // The second window held c and b; c is already in the main window and b is gone, so that
        // window is dropped.
        var main = Assert.Single(plan.Windows);
        // With b gone, a and c remain. The saved index 2 pointed at c, which is now at index 1, so
        // the active tab is kept by id, not by position.
        Assert.Equal(new[] { a.Id, c.Id }, main.Tabs);
        Assert.Equal(1, main.ActiveTab);
    }

    [Fact]
    public void Restore_adds_a_centred_main_window_when_none_was_saved_and_moves_lost_windows_on_screen()
    {
        var a = new Connection();
        var index = new TreeIndex(new Folder { Children = [a] });
        var saved = new WorkspaceState
        {
            Windows =
            [
                new WindowState { Bounds = new(-3000, 50, 2000, 600), Tabs = [a.Id], ActiveTab = 7 },     // off every screen
            ],
        };

        // The only screen is 1366 × 768.
        var plan = WorkspaceRestorer.Plan(saved, index, [new ScreenRect(0, 0, 1366, 768)]);
        var steps = LaunchPlan.Steps(plan);

        // No saved window was main, so a main window with no tabs is added in front.
        Assert.Equal(2, plan.Windows.Count);
        Assert.True(plan.Windows[0].IsMain);
        Assert.Empty(plan.Windows[0].Tabs);
        // The main is 1280 wide and centred across 1366 at x 43, from (1366 − 1280) / 2. Its
        // height is limited to the screen's 768, at y 0.
        Assert.Equal(new ScreenRect(43, 0, 1280, 768), plan.Windows[0].Bounds);
        // Clipped to the screen and put near its corner, as close as the size allows.
        Assert.Equal(new ScreenRect(0, 40, 1366, 600), plan.Windows[1].Bounds);
        Assert.Equal(a.Id, steps[1].Active);   // the saved index was out of range: the first tab
        // The added main has no tabs, so it has no active one.
        Assert.Null(steps[0].Active);
    }

    [Fact]
    public void Restore_leaves_a_window_that_shows_enough_of_itself_and_an_empty_screen_list_uses_a_default_screen()
    {
        var x = new Connection();
        var partly = new ScreenRect(1820, 980, 800, 600);   // 100 × 100 still on the screen
        var barely = new ScreenRect(1821, 980, 800, 600);   // 99 wide: not enough to grab
        var saved = new WorkspaceState
        {
            Windows = [new WindowState { IsMain = true, Bounds = partly }, new WindowState { Bounds = barely, Tabs = [x.Id], ActiveTab = 0 }],
        };

        var onScreen = WorkspaceRestorer.Plan(saved, new TreeIndex(new Folder { Children = [x] }), [Screen]);
        // No screens at all, and an empty state.
        var noScreens = WorkspaceRestorer.Plan(new WorkspaceState(), new TreeIndex(new Folder()), []);

        // partly keeps its bounds. barely, with only 99 px showing across, is moved to (40, 40)
        // and keeps its 800 × 600 size, which fits.
        Assert.Equal(new[] { partly, new ScreenRect(40, 40, 800, 600) }, onScreen.Windows.Select(w => w.Bounds));
        // With no screens, a default screen is used and the added main is 1280 × 800. x 320 =
        // (1920 − 1280) / 2 and y 140 = (1080 − 800) / 2, which fits a 1920 × 1080 screen.
        Assert.Equal(new ScreenRect(320, 140, 1280, 800), Assert.Single(noScreens.Windows).Bounds);
    }

    [Fact]
    public void Autosave_writes_once_per_quiet_period_and_a_late_background_write_never_overwrites_the_final_save()
    {
        var time = new FakeTimeProvider();
        var path = Path.Combine(_dir, "workspace.json");
        var current = new WorkspaceState();
        var background = new List<Action>();
        // postToUi runs each action at once, and runBackground only collects it, so the test
        // chooses when a queued write runs.
        using var auto = new WorkspaceAutosave(() => current, new WorkspaceStore(path), canSave: true, time,
            postToUi: a => a(), runBackground: background.Add, log: _ => { });

        auto.Changed();                         // before Enable: ignored
        time.Advance(TimeSpan.FromSeconds(5));
        Assert.Empty(background);

        auto.Enable();
        // After the change, 1.5 s pass and a second change restarts the wait. Another 1.5 s queues
        // nothing; 0.5 s more makes 2 s of quiet and queues one write.
        auto.Changed();
        time.Advance(TimeSpan.FromSeconds(1.5));
        auto.Changed();
        time.Advance(TimeSpan.FromSeconds(1.5));
        Assert.Empty(background);               // restarted by the second change
        time.Advance(TimeSpan.FromSeconds(0.5));
        Assert.Single(background);

        // The final state has one main window, unlike the empty state the queued write came from.
        current = new WorkspaceState { Windows = [new WindowState { IsMain = true, ActiveTab = -1 }] };
        // SaveFinal adds nothing to the background list, as the later Assert.Single shows.
        auto.SaveFinal();
        background[0]();                        // the earlier capture lands after the final save

        // The file still holds the final state's one window, so the late write did not replace it.
        Assert.Single(new WorkspaceStore(path).Load().Value.Windows);
        auto.Changed();
        time.Advance(TimeSpan.FromSeconds(5));
        Assert.Single(background);              // closed: nothing more is scheduled
    }
}
