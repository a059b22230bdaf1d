/*
 * Reduces a selection of connections to one pooled value per bulk-editable setting via
 * MultiValue<T>.From, and declares one-field records for staging edits. Color pools over every
 * connection, type, port and credential over connections that ConnectionTypes.IsNetwork accepts,
 * and font family and size over those IsTerminal accepts.
 */
using DirtyTS.Core.Model;

namespace DirtyTS.Core.Tree;

/// <summary>
/// What a multi-selection shows the editor: how many are selected, and the common value each
/// bulk-editable setting holds across them (<see cref="MultiValue{T}.Indeterminate"/> when they
/// disagree) -- a tri-state, so an indeterminate control commits nothing to a setting nobody asked
/// to change. RDP-only properties are pooled separately so a non-RDP selection is not read through
/// a default. Built only from the multi-apply vocabulary (<see cref="MultiEdit"/>).
/// </summary>
public sealed record MultiEditState(
    int Count, int NonNetworkCount,
    MultiValue<string> Color, MultiValue<ConnectionType?> Type,
    MultiValue<int?> Port, MultiValue<CredentialSetting> Credential,
    int RdpCount, MultiValue<string> FontFamily, MultiValue<double?> FontSize)
{
    /// <summary>The summary for a selection's connections.</summary>
    public static MultiEditState From(IReadOnlyList<Connection> connections)
    {
        // Materialised once, so the network count and the three network-only pools all read the
        // same subset. A selection with no network connections hands those pools an empty
        // sequence.
        var network = connections.Where(c => ConnectionTypes.IsNetwork(c.Type)).ToList();
        var terminals = connections.Where(c => ConnectionTypes.IsTerminal(c.Type)).ToList();
        // For example, three selected with two network connections gives Count 3 and
        // NonNetworkCount 1.
        return new MultiEditState(
            Count: connections.Count,
            NonNetworkCount: connections.Count - network.Count,
            Color: MultiValue<string>.From(connections.Select(c => c.Color)),
            Type: MultiValue<ConnectionType?>.From(network.Select(c => (ConnectionType?)c.Type)),
            Port: MultiValue<int?>.From(network.Select(c => c.Port == MultiEdit.DefaultPort(c.Type) ? null : c.Port)),
            Credential: MultiValue<CredentialSetting>.From(network.Select(CredentialSetting.Of)),
            RdpCount: connections.Count - terminals.Count,
            FontFamily: MultiValue<string>.From(terminals.Select(c => MultiEdit.OwnFamily(c.Font))),
            FontSize: MultiValue<double?>.From(terminals.Select(c => MultiEdit.OwnSize(c.Font))));
    }
}

/// <summary>
/// The staged data entry: an intent record carrying exactly the field that changed.
/// </summary>
public sealed record ColorChange(string? Value);

/// <summary>
/// Like ColorChange, this carries only the one changed field. Its nullable Value mirrors the Port
/// summary, where a port equal to MultiEdit.DefaultPort for the connection's type is pooled as
/// null.
/// </summary>
public sealed record PortChange(int? Value);

/// <summary>Null clears the multi-selection's own override.</summary>
public sealed record FontFamilyChange(string? Value);

/// <summary>Null clears the multi-selection's own override.</summary>
public sealed record FontSizeChange(double? Value);
