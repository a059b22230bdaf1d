/*
 * Turns one tree node into the row shown in the folder list. From branches on folders, then
 * serial, local and finally SSH or RDP connections, filling only the columns that apply and
 * leaving the rest empty. Credential and FirstLine derive the credential and description columns.
 */
namespace DirtyTS.Core.Tree;

using DirtyTS.Core.Local;
using DirtyTS.Core.Model;

/// <summary>
/// One row of the folder list, ready to show. Built in Core so the strings are designed and
/// tested, not improvised in the view.
/// </summary>
public sealed record FolderRow(
    Guid Id,
    string Name,
    FolderRowKind Kind,
    string TypeText,          // "SSH", "RDP", "Local", "Serial", or "" for a folder
    string HostText,          // host; the port name for a serial connection, the shortened command line for a local one; "" for a folder
    string PortText,          // the port, or the effective default when none is set; "" for a folder, serial or local connection
    bool PortIsDefault,
    string CredentialText,    // "From folder" | "Own" | "Own: " + username | saved name | "(missing)" | "None"
    string DescriptionLine)   // first non-blank line of Description, trimmed; "" if none
{
    public static FolderRow From(TreeNode node, IReadOnlyList<Credential> credentials)
    {
        var desc = FirstLine(node.Description);
        // A folder gets only its name and description; every text column is empty.
        if (node is not Connection c) return new FolderRow(node.Id, node.Name, FolderRowKind.Folder, "", "", "", false, "", desc);
        if (c.Type is ConnectionType.Serial)
            return new FolderRow(c.Id, c.Name, FolderRowKind.Serial, "Serial", c.Serial.PortName, "", false, "", desc);
        if (c.Type is ConnectionType.Local)
            return new FolderRow(c.Id, c.Name, FolderRowKind.Local, "Local", LocalText.Short(c.Local.CommandLine), "", false, "", desc);
        // Any type other than Serial, Local or Ssh is shown as RDP.
        var kind = c.Type is ConnectionType.Ssh ? FolderRowKind.Ssh : FolderRowKind.Rdp;
        var type = c.Type is ConnectionType.Ssh ? "SSH" : "RDP";
        // Shows the set port or, when none is set, EffectivePort; PortIsDefault marks the second
        // case. E.g. Port null with EffectivePort 22 gives "22" and true.
        var portText = c.Port?.ToString() ?? c.EffectivePort.ToString();
        return new FolderRow(c.Id, c.Name, kind, type, c.Host, portText, c.Port is null, Credential(c, credentials), desc);
    }

    /// <summary>
    /// What a connection will authenticate as: inherit beats own, own beats saved, and with
    /// none of them the row still has to say something.
    /// </summary>
    private static string Credential(TreeNode node, IReadOnlyList<Credential> credentials)
    {
        // The order matters: InheritCredential wins even when an own or saved credential is also
        // set.
        if (node.InheritCredential) return "From folder";
        if (node.OwnCredential is { } own)
            return string.IsNullOrWhiteSpace(own.Username) ? "Own" : "Own: " + own.Username;
        if (node.SavedCredentialId is { } id)
            return credentials.FirstOrDefault(x => x.Id == id)?.Name ?? "(missing)";
        return "None";
    }

    private static string FirstLine(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Splitting on '\n' leaves a trailing '\r' on CRLF text, which Trim removes. E.g. "\n  Web
        // box\r\nmore" gives "Web box".
        foreach (var line in text.Split('\n', StringSplitOptions.None))
            if (!string.IsNullOrWhiteSpace(line)) return line.Trim();
        return "";
    }
}
