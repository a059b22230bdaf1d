/*
 * Rebuilds a saved layout for the current tree and screens. A tab is kept only if its ID resolves
 * to a connection or folder and no earlier window already holds it. The first main window is kept
 * even when it is empty, and other empty windows are dropped. Every bounds is passed through
 * EnsureVisible. If no main window survives, a centred default is inserted at the front.
 */
using DirtyTS.Core.Model;
using DirtyTS.Core.Tree;

namespace DirtyTS.Core.Workspace;

public static class WorkspaceRestorer
{
    /// <summary>Okno musi miec co najmniej tyle widocznych DIP, by sie dalo je chwycic
    /// i przeniesc.</summary>
    private const double MinVisible = 100;
    /// <summary>Odsuniecie od rogu ekranu okna przenoszonego z niewidocznego miejsca.</summary>
    private const double Offset = 40;
    /// <summary>Awaryjny ekran gdy lista ekranow jest pusta.</summary>
    private static readonly ScreenRect FallbackScreen = new(0, 0, 1920, 1080);

    /// <summary>Plan pracy uzywajacy tylko wezlow ktore jeszcze istnieja; zdublowane karty
    /// i puste okna usuwane. Bez okna glownego tworzone jest domyslne.</summary>
    public static WorkspaceState Plan(WorkspaceState saved, TreeIndex index, IReadOnlyList<ScreenRect> screens)
    {
        // An empty screen list falls back to one screen, so usable[0] here and screens[0] in
        // EnsureVisible always exist.
        IReadOnlyList<ScreenRect> usable = screens.Count > 0 ? screens : [FallbackScreen];
        var screen = usable[0];

        var claimed = new HashSet<Guid>();
        var result = new List<WindowState>();
        var mainTaken = false;

        foreach (var w in saved.Windows ?? new List<WindowState>())
        {
            if (w is null) continue;
            var savedTabs = w.Tabs ?? new List<Guid>();
            // The active tab is resolved to its ID before filtering, because removed tabs shift
            // the indices. An index of -1 or one out of range gives no active tab.
            var active = w.ActiveTab is var i && i >= 0 && i < savedTabs.Count ? savedTabs[i] : (Guid?)null;

            var tabs = new List<Guid>();
            foreach (var id in savedTabs)
            {
                // The pattern is also true for a null result, so IDs that no longer resolve are
                // dropped.
                if (index.Find(id) is not (Connection or Folder)) continue;
                if (claimed.Add(id)) tabs.Add(id);
            }

            // mainTaken is set even if this window ends up with no tabs, so an empty main is kept
            // and any later main becomes a secondary window.
            var asMain = w.IsMain && !mainTaken;
            if (asMain) mainTaken = true;
            if (tabs.Count == 0 && !asMain) continue;

            // For example, saved [A,B,C] with active 2 (C) and B gone gives tabs [A,C] and at 1.
            // If C is gone instead, at is -1 and the first tab becomes active.
            var at = active is { } a ? tabs.IndexOf(a) : -1;
            result.Add(new WindowState
            {
                IsMain = asMain,
                Bounds = EnsureVisible(w.Bounds, usable),
                Maximized = w.Maximized,
                Tabs = tabs,
                ActiveTab = tabs.Count > 0 ? (at >= 0 ? at : 0) : -1,
            });
        }

        if (!mainTaken)
        {
            // Domyslne okno glowne: 1280×800 (najwyzej rozmiar ekranu), na środku ekranu.
            var w = Math.Min(1280, screen.Width);
            var h = Math.Min(800, screen.Height);
            // On a 1366×768 screen at the origin this gives 1280×768 at (43, 0). Tabs and
            // ActiveTab keep their defaults of empty and -1.
            result.Insert(0, new WindowState
            {
                IsMain = true,
                Bounds = new ScreenRect(screen.Left + (screen.Width - w) / 2, screen.Top + (screen.Height - h) / 2, w, h),
            });
        }

        return new WorkspaceState { Windows = result };
    }

    /// <summary>Okno zostaje na miejscu, gdy wspólny prostokąt z którymkolwiek monitorem ma
    /// co najmniej <see cref="MinVisible"/> DIP w obu wymiarach (albo cały rozmiar okna, gdy
    /// jest mniejsze). W przeciwnym razie trafia na pierwszy ekran, odsunięte o
    /// <see cref="Offset"/> i przycięte do jego rozmiaru.</summary>
    private static ScreenRect EnsureVisible(ScreenRect b, IReadOnlyList<ScreenRect> screens)
    {
        // A 300×50 window needs only 100×50 in view. The later checks that vw and vh are above
        // zero stop a zero-sized window from passing with an overlap of 0.
        var minW = Math.Min(MinVisible, b.Width);
        var minH = Math.Min(MinVisible, b.Height);
        foreach (var s in screens)
        {
            // This is the overlap width with this screen, and it is negative when the two do not
            // meet.
            var vw = Math.Min(b.Right, s.Right) - Math.Max(b.Left, s.Left);
            var vh = Math.Min(b.Bottom, s.Bottom) - Math.Max(b.Top, s.Top);
            if (vw >= minW && vh >= minH && vw > 0 && vh > 0) return b;
        }
        var screen = screens[0];
        // For example, a 2000×900 window off a 1920×1080 screen at the origin becomes 1920×900 at
        // (0, 40), since 1920 − 1920 is less than 40.
        var w = Math.Min(b.Width, screen.Width);
        var h = Math.Min(b.Height, screen.Height);
        return new ScreenRect(
            Math.Min(screen.Left + Offset, screen.Right - w),
            Math.Min(screen.Top + Offset, screen.Bottom - h), w, h);
    }
}
