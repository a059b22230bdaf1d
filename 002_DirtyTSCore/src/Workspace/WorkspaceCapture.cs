/*
 * Turns live window snapshots into a workspace state to save, with the single main window placed
 * first and the other windows after it.
 */
namespace DirtyTS.Core.Workspace;

public sealed record WindowSnapshot(bool IsMain, ScreenRect Bounds, bool Maximized,
    IReadOnlyList<Guid> Tabs, Guid? Active);

public static class WorkspaceCapture
{
    /// <summary>Zlozenie stanu roboczego. Dedup odcieta: karty zdublowane w kolejnych janelach
    /// zostaja tylko w pierwszym wystapieniu. <c>ActiveTab</c>
    /// liczony dopiero po dedupie; gdy aktywnej karty nie ma na liscie, wybierana jest pierwsza.
    /// Okno z pustym <c>Tabs</c> po dedupie jest pomijane — glowne ZAWSZE zachowane.</summary>
    public static WorkspaceState Build(IEnumerable<WindowSnapshot> windows)
    {
        var seen = new HashSet<Guid>();
        WindowState? main = null;
        var others = new List<WindowState>();

        foreach (var w in windows)
        {
            // seen.Add returns false for a GUID already taken, so a tab repeated inside one window
            // is also kept only once.
            var tabs = w.Tabs.Where(seen.Add).ToList();
            // Only the first snapshot marked main is treated as main; a later one is kept as a
            // secondary window if it has tabs.
            var asMain = w.IsMain && main is null;
            if (!asMain && tabs.Count == 0) continue;

            // With tabs [A,B], Active B gives 1, Active C gives 0, and an empty main window gives
            // -1.
            var active = tabs.Count == 0 ? -1
                : w.Active is { } g && tabs.IndexOf(g) is var m && m >= 0 ? m : 0;
            var state = new WindowState { IsMain = asMain, Bounds = w.Bounds, Maximized = w.Maximized, Tabs = tabs, ActiveTab = active };

            if (asMain) main = state; else others.Add(state);
        }

        var list = new List<WindowState>();
        if (main is not null) list.Add(main);
        list.AddRange(others);
        return new WorkspaceState { Windows = list };
    }
}
