/*
 * Holds the views of one window's tabs in a single grid, stacked; each view shows itself only
 * while its tab is active. Attach joins the shell's host and view events to that grid, and
 * points the status row at the active session tab. Adopt and Holds serve WindowManager when a
 * tab moves between windows: a session host moves its own view, a folder view is re-parented.
 */
using System.ComponentModel;
using System.Windows.Controls;
using DirtyTS.ViewModels;
using TabItem = DirtyTS.ViewModels.TabItem;

namespace DirtyTS.Views;

/// <summary>The window's session area: every tab's view, and the active session tab's status row.</summary>
public partial class SessionArea : UserControl
{
    private ShellViewModel? _shell;

    public SessionArea() => InitializeComponent();

    /// <summary>Takes in the views of <paramref name="shell"/>'s tabs as they come and go, and shows
    /// its active session tab's status.</summary>
    public void Attach(ShellViewModel shell)
    {
        _shell = shell;
        // A new host starts hidden: a terminal view is created visible, and its tab shows it only
        // once the session is open.
        shell.HostAdded += host =>
        {
            host.MoveView(ViewPanel);
            host.OnHidden();
        };
        shell.HostRemoved += host => ViewPanel.Children.Remove(host.View);
        shell.ViewAdded += tab => ViewPanel.Children.Add(tab.View);
        shell.ViewRemoved += tab => ViewPanel.Children.Remove(tab.View);
        shell.PropertyChanged += OnShellChanged;
        StatusRow.DataContext = shell.Active as TabViewModel;
    }

    /// <summary>Takes a tab's view from the window it came from into this one.</summary>
    public void Adopt(TabItem tab)
    {
        if (tab is TabViewModel session)
        {
            session.Host.MoveView(ViewPanel);
            return;
        }
        var view = tab.View;
        (view.Parent as Panel)?.Children.Remove(view);
        ViewPanel.Children.Add(view);
    }

    /// <summary>Whether this area holds the tab's view.</summary>
    public bool Holds(TabItem tab) => ViewPanel.Children.Contains(tab.View);

    private void OnShellChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellViewModel.Active))
            StatusRow.DataContext = _shell?.Active as TabViewModel;
    }
}
