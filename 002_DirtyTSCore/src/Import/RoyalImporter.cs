/*
 * Turns the export script's JSON into a new folder tree, saved credentials and vault secrets, and
 * records every skipped object and dropped setting in an ImportReport. Parse checks the shape of
 * the document and has to succeed before Build runs. Build works in a fixed order: saved
 * credentials first, so later references resolve; then every folder is created before any is
 * placed; then connections; and finally a recursive sort. Local functions share Build's lookup
 * tables.
 */
using System.IO.Ports;
using System.Text.Json;
using DirtyTS.Core.Model;
using DirtyTS.Core.Secrets;

namespace DirtyTS.Core.Import;

/// <summary>
/// Reads the exporter's file and turns it into a model tree. Decrypting a stored
/// password is left to the unprotect function the caller passes in.
/// </summary>
public static class RoyalImporter
{
    private const string NotAnExport = "This is not a DirtyTS Royal TS export (or it is from a newer version).";
    private const string Sep = " › ";

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static RoyalExport Parse(string json)
    {
        RoyalExport? export;
        try
        {
            // The JSON is read twice: once as a document, to see which top-level properties are
            // really present, and once into RoyalExport.
            using var doc = JsonDocument.Parse(json);
            export = JsonSerializer.Deserialize<RoyalExport>(json, JsonOptions);
            // A JSON 'null' body still parses, and "Format"/"Version" default to
            // null and 0 no matter what, so that alone isn't enough to tell it apart.
            List<string> props = doc.RootElement.ValueKind == JsonValueKind.Object
                ? doc.RootElement.EnumerateObject().Select(p => p.Name).ToList()
                : new List<string>();
            // Example: a body of null, an array, or an object lacking Format or Version is refused
            // here. This FormatException is not a JsonException, so it passes the catch below
            // unchanged.
            if (!props.Contains("Format", StringComparer.OrdinalIgnoreCase)
                || !props.Contains("Version", StringComparer.OrdinalIgnoreCase))
                throw new FormatException(NotAnExport);
        }
        catch (JsonException)
        {
            throw new FormatException(NotAnExport);
        }

        // A null entry in Objects is refused here, because Build reads every entry's fields
        // without checking for null.
        if (export is null || export.Format != "dirtyts-royal-export" || export.Version != 1
            || export.Document is null || export.Objects is null || export.Objects.Any(o => o is null))
            throw new FormatException(NotAnExport);
        return export;
    }

    /// <summary>
    /// Builds what an import would be without changing anything by itself:
    /// credentials first, then the folder tree, then the RDP and SSH/serial
    /// connections. Anything else is skipped and reported.
    /// </summary>
    public static ImportResult Build(RoyalExport export, Func<string, string?> unprotect, Func<string, bool> fileExists, DateOnly today)
    {
        var report = new ImportReport();
        var secrets = new List<(string, string)>();
        var credentials = new List<Credential>();

        var root = new Folder { Name = $"Royal TS import {today:yyyy-MM-dd}" };
        // Ordered by PositionNr, then by name ignoring case, with a missing name counting as
        // empty. Where two objects share an ID or a name, this order decides which one is kept.
        var objects = export.Objects.OrderBy(o => o.PositionNr).ThenBy(o => o.Name ?? "", StringComparer.OrdinalIgnoreCase).ToList();

        // Credential names are made unique; a reference by name still looks up
        // the name as it was in the export.
        var credById = new Dictionary<Guid, Guid>();
        // Maps a credential's name as it was in the export to its new Id, and credById does the
        // same for export IDs. On a duplicate, the first in sort order keeps the entry.
        var credByName = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        var usedCredNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (RoyalObject o in objects.Where(o => o.Type == "RoyalCredential"))
        {
            string orig = o.Name ?? "";
            string name = ImportNames.UniqueCredentialName(orig, usedCredNames);
            var cred = new Credential { Name = name, Username = o.UserName ?? "" };
            credentials.Add(cred);
            credById.TryAdd(o.ID, cred.Id);
            credByName.TryAdd(orig, cred.Id);
            report.Credentials++;
            // A null or empty result from unprotect counts the credential as having no password.
            // Otherwise the secret is keyed by VaultKeys.Password of the new credential's Id.
            string? raw = unprotect(o.Password);
            if (string.IsNullOrEmpty(raw))
                report.CredentialsWithoutPassword++;
            else
                secrets.Add((VaultKeys.Password(cred.Id), raw));
        }

        // The document object's own credential setting goes on the new root folder, with an empty
        // path for any report line.
        AttachCredentials(root, export.Document, "");

        var folders = objects.Where(o => o.Type == "RoyalFolder").ToList();
        var folderById = new Dictionary<Guid, Folder>();
        var folderObjById = new Dictionary<Guid, RoyalObject>();
        foreach (RoyalObject o in folders)
        {
            // The first entry with a given ID wins, and placed below skips the later duplicates
            // too.
            if (folderById.ContainsKey(o.ID)) continue;
            folderById[o.ID] = new Folder { Name = o.Name ?? "" };
            folderObjById[o.ID] = o;
        }

        // Every node added to the tree is recorded here with its source object, because
        // SortChildren looks each child up.
        var sourceOf = new Dictionary<TreeNode, RoyalObject>();
        var placed = new HashSet<Guid>();
        foreach (RoyalObject o in folders)
        {
            if (!placed.Add(o.ID)) continue;
            Folder f = folderById[o.ID];
            // Every Folder already exists at this point, so a child listed before its parent still
            // finds that parent.
            ParentFolderOf(o, o.Name ?? "", true).Children.Add(f);
            sourceOf[f] = o;
            AttachCredentials(f, o, FolderPath(o.ParentID));
            ApplyMeta(f, o);
            report.Folders++;
        }

        foreach (RoyalObject o in objects)
        {
            if (o.Type == "RoyalFolder" || o.Type == "RoyalCredential") continue;

            string name = o.Name ?? "";
            bool rds = o.Type == "RoyalRDSConnection";
            bool ssh = o.Type == "RoyalSSHConnection";
            // An unsupported object is left out whole and listed under Skipped. A setting lost
            // from an imported object goes to Dropped instead.
            if (!rds && !ssh)
            {
                report.Skipped.Add(Line(PathFor(o), name, $"{o.Type} is not supported"));
                continue;
            }

            string path = PathFor(o);
            Folder parent = ParentFolderOf(o, name, true);
            var conn = new Connection { Name = name };
            if (rds)
            {
                conn.Type = ConnectionType.Rdp;
                conn.Rdp.RedirectClipboard = o.RedirectClipboard ?? true;
                conn.Rdp.RedirectDrives = o.RedirectDrives ?? false;
                report.Rdp++;
            }
            else if (o.IsSerialPortConnection)
            {
                // An SSH object flagged as a serial-port connection becomes a Serial connection,
                // with no host, port or credentials taken from the export.
                conn.Type = ConnectionType.Serial;
                MapSerial(conn.Serial, o, path, report);
                report.Serial++;
            }
            else
            {
                conn.Type = ConnectionType.Ssh;
                MapKeyPath(conn, o, path, fileExists, report);
                report.Ssh++;
            }

            if (conn.Type != ConnectionType.Serial)
            {
                conn.Host = string.IsNullOrWhiteSpace(o.URI) ? name : o.URI!;
                int defaultPort = rds ? 3389 : 22;
                // Only a non-default port is stored. For example, SSH on 2222 sets Port, while 22
                // or a missing port leaves it unset.
                if (o.Port is int p && p != defaultPort) conn.Port = p;
                AttachCredentials(conn, o, path);
            }
            ApplyMeta(conn, o);
            parent.Children.Add(conn);
            sourceOf[conn] = o;
        }

        // Folders were added before connections, so this re-sort by PositionNr and then name
        // interleaves them in the order the export gave them.
        SortChildren(root);
        return new ImportResult(root, credentials, secrets, report);

        // Sets the node's credential reference the way the object had it attached,
        // dropping a reference it can't resolve rather than guessing one.
        void AttachCredentials(TreeNode node, RoyalObject o, string path)
        {
            if (o.CredentialFromParent)
            {
                node.InheritCredential = true;
                return;
            }

            switch (o.CredentialMode)
            {
                case 0:
                    break;
                case 2:
                    // A credential of the object's own.
                    string un = o.CredentialUsername ?? "";
                    // The node's own credential takes the node's name. It gets a secret only if
                    // the password decrypts to something non-empty, and a blank username without a
                    // password is not counted as missing.
                    var cred = new Credential { Name = node.Name, Username = un };
                    node.OwnCredential = cred;
                    string? raw = unprotect(o.CredentialPassword);
                    if (!string.IsNullOrEmpty(raw))
                        secrets.Add((VaultKeys.Password(cred.Id), raw));
                    else if (un.Length > 0)
                        report.CredentialsWithoutPassword++;
                    break;
                // The export's ID is looked up through credById, because the imported credential
                // carries a different Id.
                case 3:
                    // A saved credential, referenced by its ID.
                    if (o.CredentialId is Guid cid && credById.TryGetValue(cid, out Guid made))
                        node.SavedCredentialId = made;
                    else
                        Drop(report, path, node.Name, "saved credential (by ID) not found; no credential set");
                    break;
                case 4:
                    // A saved credential, referenced by its name.
                    string? byName = o.CredentialName;
                    // The lookup uses the original export name, ignoring case, so a credential
                    // renamed to stay unique is still found.
                    if (byName is not null && credByName.TryGetValue(byName, out Guid made2))
                        node.SavedCredentialId = made2;
                    else
                        Drop(report, path, node.Name, "saved credential (by name) not found; no credential set");
                    break;
                default:
                    Drop(report, path, node.Name, $"unknown credential mode {o.CredentialMode}; no credential set");
                    break;
            }
        }

        bool InCycle(Guid id)
        {
            // Walks up through exported folders only, and a revisited ID means the chain loops.
            // Example: if A and B name each other as parent, both return true, and so does a
            // folder C under A.
            var guard = new HashSet<Guid>();
            Guid cur = id;
            while (folderObjById.TryGetValue(cur, out RoyalObject? o))
            {
                if (!guard.Add(cur)) return true;
                cur = o.ParentID;
            }
            return false;
        }

        string FolderPath(Guid parentId)
        {
            var parts = new List<string>();
            var guard = new HashSet<Guid>();
            // Collects names from the nearest parent upward, stopping at an unexported or
            // already-seen parent, then reverses them. Example: Prod inside Servers gives "Servers
            // › Prod".
            while (folderObjById.TryGetValue(parentId, out RoyalObject? o) && guard.Add(parentId))
            {
                parts.Add(o.Name ?? "");
                parentId = o.ParentID;
            }
            parts.Reverse();
            return string.Join(Sep, parts);
        }

        Folder ParentFolderOf(RoyalObject o, string name, bool reportDrop)
        {
            // A folder in a parent loop is never placed under its stored parent, so the tree
            // cannot contain itself.
            if (folderById.TryGetValue(o.ParentID, out Folder? f)
                && !(o.Type == "RoyalFolder" && InCycle(o.ID)))
                return f;
            // The parent is the document itself (top level), or a folder that
            // wasn't exported or sits in a cycle; the latter goes to the top as
            // well, but is reported, since placing it there silently would look
            // plausible.
            if (o.ParentID == export.Document.ID)
                return root;
            if (reportDrop) Drop(report, "", name, "parent not exported; placed at top");
            return root;
        }

        void SortChildren(Folder f)
        {
            // Every child needs an entry in sourceOf, or the dictionary lookup throws. Only folders
            // are recursed into.
            f.Children = f.Children.OrderBy(c => sourceOf[c].PositionNr).ThenBy(c => sourceOf[c].Name ?? "", StringComparer.OrdinalIgnoreCase).ToList();
            foreach (Folder child in f.Children.OfType<Folder>()) SortChildren(child);
        }

        string PathFor(RoyalObject o)
        {
            // An object whose parent is not an exported folder gets an empty path, so its report
            // line shows the name alone.
            if (!folderById.ContainsKey(o.ParentID)) return "";
            return FolderPath(o.ParentID);
        }
    }

    static void ApplyMeta(TreeNode node, RoyalObject o)
    {
        string? desc = o.Description?.Trim();
        node.Description = string.IsNullOrEmpty(desc) ? null : desc;
        string? col = o.Color?.Trim();
        // A nine-character value starting with '#' loses the two characters after it: "#FF112233"
        // becomes "#112233". A value ColorValue can't parse leaves the colour unchanged.
        if (col is not null && col.Length == 9 && col[0] == '#') col = "#" + col[3..];
        if (ColorValue.TryParse(col, out string canonical)) node.Color = canonical;
    }

    static void MapSerial(SerialOptions s, RoyalObject o, string path, ImportReport report)
    {
        // A blank port name or a non-positive baud rate is ignored, leaving that setting as it
        // was.
        if (!string.IsNullOrWhiteSpace(o.PortName))
            s.PortName = o.PortName.Trim();
        if (o.BaudRate is int b && b > 0) s.BaudRate = b;
        string name = o.Name ?? "";
        if (o.DataBits is int d)
        {
            // A value of 0 is ignored silently, while other values outside 5 to 8 are reported and
            // not applied.
            if (d >= 5 && d <= 8)
                s.DataBits = d;
            else if (d != 0)
                Drop(report, path, name, $"serial data bits {d} out of range (5-8); using 8");
        }
        if (o.Parity is int p)
        {
            // A number that names no member of the System.IO.Ports enum is reported and not
            // applied. Stop bits of 0 are refused as well, even though the enum defines that
            // value.
            if (Enum.IsDefined(typeof(Parity), p)) s.Parity = (Parity)p;
            else Drop(report, path, name, $"serial parity {p} not recognised; using None");
        }
        if (o.StopBits is int sb)
        {
            if (sb != 0 && Enum.IsDefined(typeof(StopBits), sb)) s.StopBits = (StopBits)sb;
            else Drop(report, path, name, $"serial stop bits {sb} not recognised; using One");
        }
        if (o.Handshake is int h)
        {
            if (Enum.IsDefined(typeof(Handshake), h)) s.Handshake = (Handshake)h;
            else Drop(report, path, name, $"serial handshake {h} not recognised; using None");
        }
    }

    /// <summary>
    /// Looks for the key file among the paths the export carries: the
    /// credential's key file (only in key mode 1), then the connection's own private key path. The
    /// first one that exists is used; if none does, the first is reported missing.
    /// </summary>
    static void MapKeyPath(Connection conn, RoyalObject o, string path, Func<string, bool> fileExists, ImportReport report)
    {
        var candidates = new List<string>();
        // Candidates keep this order, and the first one that fileExists accepts is used. With no
        // candidate at all, nothing is counted or reported.
        if (o.CredentialKeyMode == 1 && !string.IsNullOrWhiteSpace(o.CredentialKeyFile))
            candidates.Add(o.CredentialKeyFile!);
        if (!string.IsNullOrWhiteSpace(o.PrivateKeyPath))
            candidates.Add(o.PrivateKeyPath!);
        if (candidates.Count == 0) return;

        string? found = candidates.FirstOrDefault(fileExists);
        if (found is not null)
        {
            conn.Ssh.PrivateKeyPath = found;
            report.KeyPathsImported++;
        }
        else
        {
            report.KeyPathsMissing++;
            Drop(report, path, o.Name ?? "", "key file not found on this PC: " + candidates[0]);
        }
    }

    static void Drop(ImportReport report, string path, string name, string why)
        => report.Dropped.Add(Line(path, name, why));

    /// <summary>
    /// Example: path "Servers › Prod", name web1 and reason R give "Servers › Prod › web1: R"; with
    /// an empty path the line is "web1: R".
    /// </summary>
    static string Line(string path, string name, string why)
        => (path.Length == 0 ? name : path + Sep + name) + ": " + why;
}
