/*
 * Provides the common base for tabs hosted by shell windows. Display properties raise change
 * notifications through ObservableObject so bindings update. Subclasses supply the node id, the
 * view, focus, disposal and the reaction to activation. The toolkit generates an IsActive property
 * whose changes call ActiveChanged, plus CloseCommand and MoveToNewWindowCommand, which pass the
 * tab to whichever shell currently owns it.
 */
using System;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DirtyTS.ViewModels;

/// <summary>
/// A tab hosted by a shell window.
/// </summary>
public abstract partial class TabItem : ObservableObject, IDisposable
{
    private string _title = "";
    private string _toolTip = "";
    private Brush? _bandBrush;
    private bool _endedInTerminal;
    private bool _windowShown = true;

    /// <summary>
    /// Shell has an internal setter and is read at call time, so both commands act on whatever
    /// shell is assigned when they run.
    /// </summary>
    protected TabItem(ShellViewModel shell) => Shell = shell;

    /// <summary>Shell window currently displaying this tab.</summary>
    public ShellViewModel Shell { get; internal set; }

    public abstract Guid NodeId { get; }

    public abstract FrameworkElement View { get; }

    public string Title
    {
        get => _title;
        protected set => SetProperty(ref _title, value);
    }

    public string ToolTip
    {
        get => _toolTip;
        protected set => SetProperty(ref _toolTip, value);
    }

    /// <summary>Color band above the title.</summary>
    public Brush? BandBrush
    {
        get => _bandBrush;
        protected set => SetProperty(ref _bandBrush, value);
    }

    /// <summary>
    /// Unlike Title, ToolTip and BandBrush, Icon and IconBrush raise no change notification, so a
    /// binding sees only the value present when it reads them.
    /// </summary>
    public Geometry Icon { get; protected set; }

    public Brush IconBrush { get; protected set; }

    /// <summary>Shows a session state row above the content when true.</summary>
    public virtual bool HasState => false;

    /// <summary>True for serial tabs.</summary>
    public virtual bool IsSerial => false;

    /// <summary>True when the terminal emulator owns the tab body.</summary>
    public virtual bool IsTerminal => false;

    /// <summary>True for tabs that can be duplicated.</summary>
    public virtual bool CanDuplicate => false;

    /// <summary>True for RDP connection tabs.</summary>
    public virtual bool IsRdp => false;

    /// <summary>Header of the reconnect menu item.</summary>
    public virtual string ReconnectHeader => "Reconnect";

    /// <summary>True when the session ended but the tab was kept.</summary>
    public bool EndedInTerminal
    {
        get => _endedInTerminal;
        protected set => SetProperty(ref _endedInTerminal, value);
    }

    /// <summary>
    /// False while the tab lives in another window.
    /// </summary>
    internal bool WindowShown
    {
        get => _windowShown;
        set
        {
            // The early return skips SyncViewVisibility for an unchanged value; no change
            // notification is raised, so subclasses learn of changes only through
            // SyncViewVisibility.
            if (_windowShown == value) return;
            _windowShown = value;
            SyncViewVisibility();
        }
    }

    [ObservableProperty] private bool _isActive;

    /// <summary>
    /// Runs from the generated IsActive setter only when the value actually changes, so repeated
    /// assignments of the same value do not call ActiveChanged.
    /// </summary>
    partial void OnIsActiveChanged(bool value) => ActiveChanged();

    protected abstract void ActiveChanged();

    internal abstract void SyncViewVisibility();

    internal abstract void FocusContent();

    public abstract void Dispose();

    [RelayCommand]
    private void Close() => Shell.Close(this);

    [RelayCommand]
    private void MoveToNewWindow() => Shell.RequestPullOut(this);
}
