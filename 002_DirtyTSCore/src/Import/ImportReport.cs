/*
 * Counts what an import brought across and lists what it left out. RoyalImporter and the .dtsx
 * importer fill it while they build; the program adds the host keys it kept and a note about the
 * backup, then shows ToText and saves it beside the log: the counts first, then the skipped
 * objects, the dropped settings and the host-key conflicts, one line each.
 */
using System.Text;

namespace DirtyTS.Core.Import;

/// <summary>What an import brought across and what it left out.</summary>
public sealed class ImportReport
{
    /// <summary>Folders created.</summary>
    public int Folders { get; set; }
    /// <summary>RDP connections created.</summary>
    public int Rdp { get; set; }
    /// <summary>SSH connections created.</summary>
    public int Ssh { get; set; }
    /// <summary>Serial connections created.</summary>
    public int Serial { get; set; }
    /// <summary>Local (console/WSL) connections created.</summary>
    public int Local { get; set; }
    /// <summary>Saved credentials created.</summary>
    public int Credentials { get; set; }
    /// <summary>Credentials that came without a usable password.</summary>
    public int CredentialsWithoutPassword { get; set; }
    /// <summary>SSH key paths found on this PC and set on the connection.</summary>
    public int KeyPathsImported { get; set; }
    /// <summary>SSH key paths the export named but this PC doesn't have.</summary>
    public int KeyPathsMissing { get; set; }
    /// <summary>Key files written into the keys folder, or null where the import carries none.</summary>
    public int? KeyFilesWritten { get; set; }
    /// <summary>Whether the file held passwords, or null where the import can't tell.</summary>
    public bool? PasswordsIncluded { get; set; }
    /// <summary>A closing note about automatic backup, or null.</summary>
    public string? BackupNote { get; set; }
    /// <summary>Objects left out whole, one line each ("path › name: why").</summary>
    public List<string> Skipped { get; } = [];
    /// <summary>Settings lost from objects that were imported, one line each.</summary>
    public List<string> Dropped { get; } = [];
    /// <summary>Hosts ("host:port") whose key in the file differs from the one already trusted
    /// here; the trusted one was kept.</summary>
    public List<string> KnownHostConflicts { get; } = [];

    /// <summary>The report as shown and saved: the counts, then the skipped, dropped and
    /// conflicting lines, each list under its own heading and left out when empty.</summary>
    public string ToText()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Folders: {Folders}");
        sb.AppendLine($"RDP connections: {Rdp}");
        sb.AppendLine($"SSH connections: {Ssh}");
        sb.AppendLine($"Serial connections: {Serial}");
        sb.AppendLine($"Local connections: {Local}");
        sb.AppendLine($"Saved credentials: {Credentials}");
        if (CredentialsWithoutPassword > 0)
            sb.AppendLine($"Credentials without a password: {CredentialsWithoutPassword}");
        if (KeyPathsImported > 0 || KeyPathsMissing > 0)
            sb.AppendLine($"SSH key paths: {KeyPathsImported} found, {KeyPathsMissing} not found on this PC");
        if (KeyFilesWritten is int written)
            sb.AppendLine($"Key files written: {written}");
        if (PasswordsIncluded is bool pw)
            sb.AppendLine($"Passwords included: {(pw ? "yes" : "no")}");
        if (!string.IsNullOrEmpty(BackupNote))
            sb.AppendLine().AppendLine(BackupNote);

        Section("Skipped (not imported)", Skipped);
        Section("Dropped settings", Dropped);
        Section("Host keys kept as they were (the file's key differs from the one trusted here)", KnownHostConflicts);
        // TrimEnd drops the line break that AppendLine left after the last line.
        return sb.ToString().TrimEnd();

        void Section(string title, List<string> lines)
        {
            if (lines.Count == 0) return;
            sb.AppendLine().AppendLine($"{title} ({lines.Count}):");
            foreach (string line in lines) sb.AppendLine("  " + line);
        }
    }
}
