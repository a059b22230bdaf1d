/*
 * Builds a tree node's tooltip as lines joined by "\n": the name, then a summary line chosen by
 * connection kind, then the trimmed description. Serial and local connections hand their summary
 * to SerialSummary.Format and LocalText.Short. Any other connection shows its upper-cased type,
 * host and optional ":port". A folder gets no summary line.
 */
using DirtyTS.Core.Local;
using DirtyTS.Core.Model;
using DirtyTS.Core.Serial;

namespace DirtyTS.Core.Tree;

/// <summary>The tooltip text for a tree node: the name, a one-line summary of what the node
/// opens, and the description. Pure so it can be tested without WinForms; the UI only sets it.</summary>
public static class NodeTip
{
    public static string Build(TreeNode node)
    {
        // The name is always the first line, even when it is empty.
        var lines = new List<string> { node.Name };
        if (node is Connection { Type: ConnectionType.Serial } s) lines.Add("Serial " + SerialSummary.Format(s.Serial));
        else if (node is Connection { Type: ConnectionType.Local } l)
        {
            // TrimEnd drops trailing whitespace, so when the short command line is empty the line
            // reads just "Local".
            lines.Add(("Local " + LocalText.Short(l.Local.CommandLine)).TrimEnd());
            if (l.Local.Elevated) lines.Add("Runs as administrator; DirtyTS can't host elevated shells");
        }
        else if (node is Connection c) lines.Add($"{c.Type.ToString().ToUpperInvariant()} {c.Host}{(c.Port is { } p ? $":{p}" : "")}");
        // Multi-line descriptions arrive with CRLF or LF; collapse so the tooltip never shows
        // a stray carriage return.
        if (!string.IsNullOrWhiteSpace(node.Description)) lines.Add(node.Description.Replace("\r\n", "\n").Trim());
        // Example: a connection named db with type Ssh, host h1 and port 22 gives "db\nSSH h1:22".
        return string.Join("\n", lines);
    }
}
