/*
 * Defines the saved connection node and the document that holds the folder tree and the shared
 * credential list, plus checks for whether a connection type is a network or terminal connection.
 */
using System.Text.Json.Serialization;

namespace DirtyTS.Core.Model;

public sealed class Connection : TreeNode
{
    public ConnectionType Type { get; set; }
    public string Host { get; set; } = "";
    /// <summary>null = use the default port.</summary>
    public int? Port { get; set; }
    /// <summary>
    /// This port is derived and not serialized: an unset port gives 22 for SSH and 3389 for every
    /// other type.
    /// </summary>
    [JsonIgnore] public int EffectivePort => Port ?? (Type == ConnectionType.Ssh ? 22 : 3389);

    /// <summary>
    /// All four option sets exist on every connection, whatever its Type.
    /// </summary>
    public RdpOptions Rdp { get; set; } = new();
    public SshOptions Ssh { get; set; } = new();
    public SerialOptions Serial { get; set; } = new();
    public LocalOptions Local { get; set; } = new();
}

public sealed class ConnectionDocument
{
    public int Version { get; set; } = 1;
    public Folder Root { get; set; } = new() { Name = "Root" };
    public List<Credential> Credentials { get; set; } = [];
}

public static class ConnectionTypes
{
    /// <summary>Connections that reach a host over the network.</summary>
    public static bool IsNetwork(this ConnectionType type) =>
        type is ConnectionType.Ssh or ConnectionType.Rdp;

    /// <summary>Connections shown as a terminal rather than a remote desktop.</summary>
    public static bool IsTerminal(this ConnectionType type) => type != ConnectionType.Rdp;
}
