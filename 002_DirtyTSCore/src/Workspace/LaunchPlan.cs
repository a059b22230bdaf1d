/*
 * Turns saved workspace state into the ordered list of windows to open, each with its own copy of
 * its tabs and the tab to activate.
 */
namespace DirtyTS.Core.Workspace;

/// <summary>
/// One window to open: where it goes, whether it is the main one, its tabs and the tab to show.
/// </summary>
public sealed record LaunchStep(
    bool IsMain,
    ScreenRect Bounds,
    bool Maximized,
    IReadOnlyList<Guid> Tabs,
    Guid? Active);

public static class LaunchPlan
{
    /// <summary>
    /// The windows to open, in order. <b>Main is always first even if the plan file wrote it
    /// anywhere else</b>; only the first main window is kept, then every other window in saved order.
    /// An active tab index outside the window's tabs leaves no tab active.
    /// </summary>
    public static IReadOnlyList<LaunchStep> Steps(WorkspaceState plan)
    {
        // A null window list yields no steps. Example: windows [X, M1, Y, M2], where M1 and M2 are
        // main, give M1, X, Y. M2 is dropped because it is main but not the first main.
        var windows = plan.Windows ?? new List<WindowState>();
        return windows.Where(w => w.IsMain).Take(1)
            .Concat(windows.Where(w => !w.IsMain))
            .Select(w => new LaunchStep(w.IsMain, w.Bounds, w.Maximized, w.Tabs.ToList(),
                w.ActiveTab >= 0 && w.ActiveTab < w.Tabs.Count ? w.Tabs[w.ActiveTab] : null))
            .ToList();
    }
}
