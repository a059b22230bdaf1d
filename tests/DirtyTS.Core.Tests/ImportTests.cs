/*
 * Builds Royal TS export JSON by hand, parses it and builds it into an import result. The tests
 * then check the resulting tree, the credentials, the vault entries and the text report. Unprotect
 * succeeds only for strings marked "enc:", so an empty password counts as missing. The key-file
 * check always answers false, so any key path is reported as dropped. Other tests cover clashing
 * credential names, unresolved references, serial settings replaced by fallbacks, and JSON that
 * Parse must reject.
 */
using DirtyTS.Core.Import;
using DirtyTS.Core.Model;
using DirtyTS.Core.Secrets;

namespace DirtyTS.Core.Tests;

/// <summary>Importing a Royal TS export (the JSON the export script writes).</summary>
public sealed class ImportTests
{
    private static readonly DateOnly Today = new(2026, 12, 18);
    /// <summary>
    /// One random document ID is shared by every export here; objects whose ParentID is this ID
    /// land at the top of the import.
    /// </summary>
    private static readonly Guid Doc = Guid.NewGuid();

    // The export script leaves passwords protected; here "enc:" marks one that unprotects.
    private static string? Unprotect(string s) => s.StartsWith("enc:", StringComparison.Ordinal) ? s[4..] : null;

    /// <summary>
    /// Wraps the given object strings in an envelope with format, version 1 and the document. The
    /// $$ raw string keeps single braces literal, while {{...}} interpolates.
    /// </summary>
    private static string Export(params string[] objects) =>
        $$"""{"format":"dirtyts-royal-export","version":1,"document":{"ID":"{{Doc}}","Type":"RoyalDocument","Name":"d"},"objects":[{{string.Join(",", objects)}}]}""";

    [Fact]
    public void Royal_export_is_imported_into_the_document_with_a_report()
    {
        Guid cred = Guid.NewGuid(), folder = Guid.NewGuid();
        // There are five objects: a credential, a folder, an SSH connection in the folder naming
        // the credential in other case, a top-level RDP connection naming it by ID, and a VNC
        // connection in the folder.
        string json = Export(
            $$"""{"ID":"{{cred}}","ParentID":"{{Doc}}","Type":"RoyalCredential","Name":"admin","UserName":"root","Password":"enc:s3cret"}""",
            $$"""{"ID":"{{folder}}","ParentID":"{{Doc}}","Type":"RoyalFolder","Name":"Servers","PositionNr":0}""",
            $$"""{"ID":"{{Guid.NewGuid()}}","ParentID":"{{folder}}","Type":"RoyalSSHConnection","Name":"web1","URI":"web1.lan","Port":2222,"CredentialMode":4,"CredentialName":"ADMIN","PrivateKeyPath":"C:\\keys\\id_web1"}""",
            $$"""{"ID":"{{Guid.NewGuid()}}","ParentID":"{{Doc}}","Type":"RoyalRDSConnection","Name":"dc1","URI":"dc1.lan","Port":3389,"PositionNr":1,"CredentialMode":3,"CredentialId":"{{cred}}"}""",
            $$"""{"ID":"{{Guid.NewGuid()}}","ParentID":"{{folder}}","Type":"RoyalVNCConnection","Name":"kvm","PositionNr":2}""");
        var doc = new ConnectionDocument();
        var vault = new FakeVault();

        // The last arguments are the unprotect function, a key-existence check that always says
        // no, and the date used in the wrapping folder's name.
        ImportResult r = RoyalImporter.Build(RoyalImporter.Parse(json), Unprotect, _ => false, Today);
        // The commit callback returns true, so the import is kept.
        Assert.True(ImportApplier.Apply(doc, r, vault, () => true, false, null, null));

        Folder root = Assert.IsType<Folder>(Assert.Single(doc.Root.Children));
        Assert.Equal("Royal TS import 2026-12-18", root.Name);
        Credential admin = Assert.Single(doc.Credentials);
        Assert.Equal(("admin", "root"), (admin.Name, admin.Username));
        Assert.Equal("s3cret", vault.Get(VaultKeys.Password(admin.Id)));
        // PositionNr orders the children, so the folder at 0 comes before dc1 at 1; kvm, at 2, is
        // skipped and so absent.
        Assert.Equal(["Servers", "dc1"], root.Children.Select(c => c.Name));
        var web1 = Assert.IsType<Connection>(Assert.Single(((Folder)root.Children[0]).Children));
        var dc1 = (Connection)root.Children[1];
        // "ADMIN" resolves to the credential named "admin" regardless of case, and the non-default
        // port 2222 is kept.
        Assert.Equal((ConnectionType.Ssh, "web1.lan", 2222, admin.Id), (web1.Type, web1.Host, web1.Port, web1.SavedCredentialId));
        // The exported RDP port 3389 comes back as null, not 3389.
        Assert.Equal((ConnectionType.Rdp, "dc1.lan", (int?)null, admin.Id), (dc1.Type, dc1.Host, dc1.Port, dc1.SavedCredentialId));

        // The report shown and saved: the counts, then what was skipped, then what was dropped.
        string text = r.Report.ToText();
        int counts = text.IndexOf("Folders: 1", StringComparison.Ordinal);
        int skipped = text.IndexOf("Servers › kvm: RoyalVNCConnection is not supported", StringComparison.Ordinal);
        // web1 is listed as dropped because the existence check said no for its key path.
        int dropped = text.IndexOf(@"Servers › web1: key file not found on this PC: C:\keys\id_web1", StringComparison.Ordinal);
        // The IndexOf positions prove the order (counts, then skipped, then dropped), and the
        // whole report is the failure message.
        Assert.True(counts >= 0 && skipped > counts && dropped > skipped, text);
        Assert.Contains("SSH connections: 1", text);
        Assert.Contains("RDP connections: 1", text);
        Assert.Contains("Saved credentials: 1", text);
    }

    [Fact]
    public void Credential_names_are_made_unique_and_unresolved_references_are_reported()
    {
        string json = Export(
            $$"""{"ID":"{{Guid.NewGuid()}}","ParentID":"{{Doc}}","Type":"RoyalCredential","Name":"admin","Password":"enc:a","PositionNr":0}""",
            $$"""{"ID":"{{Guid.NewGuid()}}","ParentID":"{{Doc}}","Type":"RoyalCredential","Name":"Admin","Password":"","PositionNr":1}""",
            $$"""{"ID":"{{Guid.NewGuid()}}","ParentID":"{{Doc}}","Type":"RoyalSSHConnection","Name":"a","CredentialMode":4,"CredentialName":"Admin"}""",
            $$"""{"ID":"{{Guid.NewGuid()}}","ParentID":"{{Doc}}","Type":"RoyalSSHConnection","Name":"b","CredentialMode":3,"CredentialId":"{{Guid.NewGuid()}}"}""",
            $$"""{"ID":"{{Guid.NewGuid()}}","ParentID":"{{Guid.NewGuid()}}","Type":"RoyalSSHConnection","Name":"c","CredentialMode":9}""");

        ImportResult r = RoyalImporter.Build(RoyalImporter.Parse(json), Unprotect, _ => false, Today);

        // The names clash regardless of case, so the second credential keeps its own spelling and
        // gets the suffix " (2)".
        Assert.Equal(["admin", "Admin (2)"], r.Credentials.Select(c => c.Name));
        // The second credential's empty password does not unprotect, so it counts as having none.
        Assert.Equal(1, r.Report.CredentialsWithoutPassword);
        // A reference by name looks up the name as exported; on a clash the first keeps it.
        var a = r.Root.Children.OfType<Connection>().Single(c => c.Name == "a");
        // "Admin" reaches r.Credentials[0], the one named "admin", not the renamed "Admin (2)".
        Assert.Equal(r.Credentials[0].Id, a.SavedCredentialId);
        // There is one line per problem, prefixed with the connection name. b's ID matches no
        // credential, c's parent is not in the export, and mode 9 is unknown. a reports nothing.
        Assert.Equal(
            ["b: saved credential (by ID) not found; no credential set",
             "c: parent not exported; placed at top",
             "c: unknown credential mode 9; no credential set"],
            r.Report.Dropped);

        // The set ignores case and is added to: with "x" and "x (2)" taken, X gets " (3)", keeps
        // its own case and joins the set, making three entries.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "x", "x (2)" };
        Assert.Equal("X (3)", ImportNames.UniqueCredentialName("X", used));
        Assert.Equal(3, used.Count);
    }

    [Fact]
    public void Serial_settings_out_of_range_are_dropped_and_the_rest_kept()
    {
        // The port name is padded with spaces, and data bits 9 and stop bits 0 are invalid, while
        // parity 2 is accepted.
        string json = Export(
            $$"""{"ID":"{{Guid.NewGuid()}}","ParentID":"{{Doc}}","Type":"RoyalSSHConnection","Name":"con","IsSerialPortConnection":true,"PortName":" COM3 ","BaudRate":115200,"DataBits":9,"Parity":2,"StopBits":0}""");

        ImportResult r = RoyalImporter.Build(RoyalImporter.Parse(json), Unprotect, _ => false, Today);

        var con = Assert.IsType<Connection>(Assert.Single(r.Root.Children));
        Assert.Equal(ConnectionType.Serial, con.Type);
        // The name is trimmed, data bits fall back to 8 and stop bits to One, and parity 2 maps to
        // Even.
        Assert.Equal(("COM3", 115200, 8, System.IO.Ports.Parity.Even, System.IO.Ports.StopBits.One),
            (con.Serial.PortName, con.Serial.BaudRate, con.Serial.DataBits, con.Serial.Parity, con.Serial.StopBits));
        Assert.Equal(1, r.Report.Serial);
        Assert.Equal(
            ["con: serial data bits 9 out of range (5-8); using 8", "con: serial stop bits 0 not recognised; using One"],
            r.Report.Dropped);
    }

    /// <summary>
    /// Each case must throw FormatException; the last row shows that a null entry in the objects
    /// array is refused as well.
    /// </summary>
    [Theory]
    [InlineData("not json")]                                                       // unparsable
    [InlineData("""{"format":"dirtyts-royal-export","document":{},"objects":[]}""")]   // no version
    [InlineData("""{"format":"dirtyts-royal-export","version":2,"document":{},"objects":[]}""")] // newer
    [InlineData("""{"format":"dirtyts-royal-export","version":1,"document":{},"objects":[null]}""")]
    public void Parse_refuses_what_is_not_an_export(string json) =>
        Assert.Throws<FormatException>(() => RoyalImporter.Parse(json));
}
