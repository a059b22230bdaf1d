/*
 * Wraps one model node as a bindable tree row. The constructor fixes the node, depth, edge brush
 * and an icon with its badge brush, chosen by connection type or as a folder, and looks the icon
 * and brush up as application resources. Name, edge brush, open, visible and expanded state are
 * observable so the view can change them, and each expander toggle is passed back to the owner
 * through the callback given at construction. Read-only helpers expose the model's id, host,
 * tooltip and elevated-local flag so callers don't touch the model type.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using DirtyTS.Core.Model;

namespace DirtyTS.ViewModels;

/// <summary>
/// One row in the tree, wrapping a model node with its name, edge colour, icon and expander state.
/// </summary>
public sealed partial class TreeNodeViewModel : ObservableObject
{
    /// <summary>
    /// Called with this row whenever IsExpanded actually changes, so the owner can track expander
    /// state across rows.
    /// </summary>
    private readonly Action<TreeNodeViewModel> _expandedChanged;

    public ObservableCollection<TreeNodeViewModel> Children { get; } = [];

    public TreeNodeViewModel(TreeNode node, int depth, string? effectiveColor,
                             Action<TreeNodeViewModel> expandedChanged)
    {
        Node = node;
        Depth = depth;
        _expandedChanged = expandedChanged;
        // Set through the field so that construction raises no property-change notification.
        // Nothing in this class writes a later rename back to node.Name.
        _name = node.Name;
        // A null colour or one that can't be parsed gives a null brush, so the row simply has no
        // edge colour.
        _edgeBrush = BrushFromHex(effectiveColor);
        (Icon, IconBrush) = node is Connection c
            ? (c.Type switch
            {
                ConnectionType.Ssh => Res<Geometry>("SshIcon"),
                ConnectionType.Serial => Res<Geometry>("SerialIcon"),
                ConnectionType.Local => Res<Geometry>("LocalIcon"),
                _ => Res<Geometry>("RdpIcon"),
            },
            c.Type switch
            {
                ConnectionType.Ssh => Res<Brush>("SshBadgeBrush"),
                ConnectionType.Serial => Res<Brush>("SerialBadgeBrush"),
                ConnectionType.Local => Res<Brush>("LocalBadgeBrush"),
                _ => Res<Brush>("RdpBadgeBrush"),
            })
            : (Res<Geometry>("FolderIcon"), Res<Brush>("FolderBrush"));
    }

    /// <summary>The model node; never null. <see cref="Connection"/> / <see cref="Folder"/> give the typed view.</summary>
    public TreeNode Node { get; }

    /// <summary>0 = top-level.</summary>
    public int Depth { get; }

    /// <summary>The model id, for selection persistence.</summary>
    public Guid Id => Node.Id;

    public bool IsFolder => Node is Folder;

    /// <summary>The typed connection view, or null for folders — keeps callers off the model type.</summary>
    public Connection? AsConnection => Node as Connection;

    /// <summary>The connection's own host, blank for folders.</summary>
    public string Host => (Node as Connection)?.Host ?? "";

    /// <summary>The hover description.</summary>
    public string ToolTip => Core.Tree.NodeTip.Build(Node);

    /// <summary>Elevated-launch marker: a local tool that runs as admin. Read-only.</summary>
    public bool IsMuted => Node is Connection { Type: ConnectionType.Local, Local.Elevated: true };

    public Geometry? Icon { get; }

    /// <summary>The icon's platform badge colour, bound as the path FILL.</summary>
    public Brush? IconBrush { get; }

    /// <summary>
    /// Returns null when there is no running Application, the key is missing, or the resource is
    /// not a T. Icon and IconBrush can therefore be null.
    /// </summary>
    private static T? Res<T>(string key) where T : class => Application.Current?.TryFindResource(key) as T;

    /// <summary>
    /// Turns a colour string into a frozen brush. For example, "#FF0000" gives a solid red brush,
    /// null gives null, and any string the converter rejects with FormatException also gives null.
    /// </summary>
    public static Brush? BrushFromHex(string? hex)
    {
        if (hex is null) return null;

        try
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // Freezing makes the brush immutable, so it can be shared between rows and used off
            // the UI thread.
            brush.Freeze();
            return brush;
        }
        catch (FormatException)
        {
            return null; // bad input can't crash the tree
        }
    }

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private Brush? _edgeBrush;

    [ObservableProperty]
    private bool _isOpen;

    [ObservableProperty]
    private bool _isVisible = true;

    // Each node owns its own expander state; toggles are reported back to the owner.
    [ObservableProperty]
    private bool _isExpanded;

    /// <summary>
    /// The toolkit calls this only after the value has changed, so setting the same value twice
    /// reports nothing.
    /// </summary>
    partial void OnIsExpandedChanged(bool value) => _expandedChanged?.Invoke(this);
}
