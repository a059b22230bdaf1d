/*
 * The contract every session host (SSH, RDP, local console, serial) keeps with the tab that shows
 * it: the transport the session controller drives, plus the view, its placement and visibility,
 * and the settings a tree edit can change while the tab stays open.
 */
using System.Windows;
using System.Windows.Controls;
using DirtyTS.Core.Model;
using DirtyTS.Core.Secrets;
using DirtyTS.Core.Sessions;

namespace DirtyTS.Sessions;

/// <summary>One session's connection and its on-screen view. All members but the transport's run on the UI thread.</summary>
public interface ISessionHost : ISessionTransport, IDisposable
{
    /// <summary>The element that shows the session.</summary>
    FrameworkElement View { get; }

    /// <summary>The view handed keyboard focus back: -1 towards the previous tab, +1 towards the next.</summary>
    event Action<int>? FocusReleased;

    /// <summary>The user asked to zoom the view by this many whole steps (negative zooms out).</summary>
    event Action<int>? ZoomRequested;

    /// <summary>Moves the view into another panel without touching the session.</summary>
    void MoveView(Panel target);

    /// <summary>The credential to use at the next connect.</summary>
    void UpdateCredential(ResolvedCredential credential);

    /// <summary>The edited connection, read at the next connect.</summary>
    void UpdateConnection(Connection connection);

    /// <summary>The terminal font; null keeps the view's default family. Hosts without text ignore it.</summary>
    void UpdateFont(string? family, double size);

    /// <summary>The tab came on screen.</summary>
    void OnShown();

    /// <summary>The tab left the screen; the session keeps running.</summary>
    void OnHidden();

    /// <summary>Puts keyboard focus into the view while it is shown.</summary>
    void FocusView();
}
