/*
 * Holds the data the credential prompt receives and returns, the observable row for each folder or
 * connection in the open folder, and the breadcrumb segment record. A FolderRowViewModel is built
 * once per tree node and then refreshed in place through Update. Update copies the row's display
 * texts and picks an icon and badge brush from application resources.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using DirtyTS.Core.Tree;
using DirtyTS.Core.Model;

namespace DirtyTS.ViewModels;

/// <summary>The credential modal's input.</summary>
public sealed record CredentialPromptRequest(
    string ConnectionName,
    string Host,
    string Username,
    string Message,
    bool OfferSave,
    string? PassphraseForKey = null);

/// <summary>The credential modal's answer.</summary>
public sealed class CredentialPromptResult
{
    public CredentialPromptResult(string? username, string? password, bool save) { Username = username; Password = password; Save = save; }
    public string? Username { get; }
    public string? Password { get; }
    public bool Save { get; }
    /// <summary>
    /// The password is masked so that printing or logging a result never shows it.
    /// </summary>
    public override string ToString() => $"Username = {Username}, Password = ***, Save = {Save}";
}

// ---------------------------------------------------------------------- view models

/// <summary>One row of the folder-content view: a child folder or a connection in the open folder.</summary>
public sealed partial class FolderRowViewModel : ObservableObject
{
    /// <summary>
    /// Id is set from the node only here, so later Update calls with another node leave it
    /// unchanged.
    /// </summary>
    public FolderRowViewModel(TreeNode node, FolderRow row)
    {
        Id = node.Id;
        Update(node, row);
    }

    public Guid Id { get; }
    public TreeNode Node { get; private set; } = null!;
    public bool IsFolder => Node is Folder;

    public void Update(TreeNode node, FolderRow row)
    {
        Node = node;
        Name = row.Name;
        // Resources are looked up only when the kind changes or no icon is held yet. The null
        // check forces the first lookup even when the row's kind equals Kind's default value. A
        // missing resource leaves Icon null, so the lookup is tried again on the next Update.
        if (Kind != row.Kind || Icon is null)
        {
            Kind = row.Kind;
            var (icon, brush) = row.Kind switch
            {
                FolderRowKind.Ssh => (Res<System.Windows.Media.Geometry>("SshIcon"), Res<System.Windows.Media.Brush>("SshBadgeBrush")),
                FolderRowKind.Rdp => (Res<System.Windows.Media.Geometry>("RdpIcon"), Res<System.Windows.Media.Brush>("RdpBadgeBrush")),
                FolderRowKind.Serial => (Res<System.Windows.Media.Geometry>("SerialIcon"), Res<System.Windows.Media.Brush>("SerialBadgeBrush")),
                FolderRowKind.Local => (Res<System.Windows.Media.Geometry>("LocalIcon"), Res<System.Windows.Media.Brush>("LocalBadgeBrush")),
                _ => (Res<System.Windows.Media.Geometry>("FolderIcon"), Res<System.Windows.Media.Brush>("FolderBrush")),
            };
            Icon = icon;
            IconBrush = brush;
        }
        TypeText = row.TypeText;
        HostText = row.HostText;
        PortText = row.PortText;
        PortIsDefault = row.PortIsDefault;
        CredentialText = row.CredentialText;
        DescriptionLine = row.DescriptionLine;
        ToolTip = NodeTip.Build(node);
        // True only for a local connection whose Local settings exist and have Elevated set; a
        // null Local counts as not elevated.
        IsMuted = node is Connection c && c.Type == ConnectionType.Local && c.Local?.Elevated == true;
    }

    /// <summary>
    /// Returns null when there is no current WPF application, the key is not found, or the resource
    /// is not a T.
    /// </summary>
    private static T? Res<T>(string key) where T : class => System.Windows.Application.Current?.TryFindResource(key) as T;

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private FolderRowKind _kind;
    [ObservableProperty] private System.Windows.Media.Geometry? _icon;
    [ObservableProperty] private System.Windows.Media.Brush? _iconBrush;
    [ObservableProperty] private string _typeText = "";
    [ObservableProperty] private string _hostText = "";
    [ObservableProperty] private string _portText = "";
    [ObservableProperty] private bool _portIsDefault;
    [ObservableProperty] private string _credentialText = "";
    [ObservableProperty] private string _descriptionLine = "";
    [ObservableProperty] private string _toolTip = "";
    [ObservableProperty] private bool _isMuted;
}

public sealed record BreadcrumbSegment(Guid FolderId, string Name, bool IsFirst, bool IsLast);
