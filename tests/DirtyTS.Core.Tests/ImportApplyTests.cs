/*
 * Runs the .dtsx round trip from end to end. A document is exported with a password, a key
 * passphrase, a key file and a trusted host. It is then read back with its password and turned
 * into an import result against a target document that already holds content. That result is
 * applied twice, first with a commit that fails and then with one that succeeds. Other tests check
 * that the file extension picks the importer whatever its case, and that a Royal credential key
 * file replaces a connection's own key path in one mode only. Each instance works in its own temp
 * folder, which is deleted on dispose.
 */
using DirtyTS.Core.Backup;
using DirtyTS.Core.Import;
using DirtyTS.Core.Model;
using DirtyTS.Core.Secrets;
using DirtyTS.Core.Ssh;
using DirtyTS.Core.Storage;

namespace DirtyTS.Core.Tests;

/// <summary>Importing a .dtsx file into the tree, and routing a chosen file to its importer.</summary>
public sealed class ImportApplyTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dts-imp-" + Guid.NewGuid().ToString("N"));

    public ImportApplyTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        // An IOException during cleanup is swallowed, so leftover temp files never fail a test.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    // An exported .dtsx: a folder with an SSH connection using a saved credential and a key file,
    // its password and key passphrase, and one trusted host.
    private string Export(KnownHostEntry host)
    {
        var key = Path.Combine(_dir, "id_ed25519");
        File.WriteAllBytes(key, [9, 8, 7]);
        var cred = new Credential { Name = "admin", Username = "root" };
        var web = new Connection { Name = "web", Type = ConnectionType.Ssh, Host = "web", SavedCredentialId = cred.Id };
        web.Ssh.PrivateKeyPath = key;
        var doc = new ConnectionDocument { Credentials = { cred } };
        doc.Root.Children.Add(new Folder { Name = "Servers", Children = { web } });
        var vault = new DpapiCredentialVault(Path.Combine(_dir, "source-vault.dat"));
        vault.Set(VaultKeys.Password(cred.Id), "s3cret");
        vault.Set(VaultKeys.KeyPassphrase(web.Id), "phrase");

        // Both include options are on, so the password, the passphrase and the key bytes (read
        // through File.ReadAllBytes) are meant to travel in the payload; the host is keyed as
        // host:port.
        var (payload, _) = DtsxPayloadBuilder.Build(doc, vault, new Dictionary<string, KnownHostEntry> { ["web:22"] = host },
            new DtsxExportOptions(IncludePasswords: true, IncludeKeys: true), File.ReadAllBytes, p => p);
        var file = Path.Combine(_dir, "export.dtsx");
        // The payload is encrypted with "pw", the same password TryRead is given later.
        DtsxFile.Write(file, DtsxEnvelope.Encrypt(payload.Serialize(), "pw"));
        return file;
    }

    [Fact]
    public void A_dtsx_file_is_imported_with_credentials_key_files_and_known_hosts_and_rolled_back_when_the_commit_fails()
    {
        var host = new KnownHostEntry("ssh-ed25519", "SHA256:abc");
        var file = Export(host);
        var data = Path.Combine(_dir, "data");
        var keysDir = Path.Combine(data, "keys");
        Directory.CreateDirectory(data);
        var doc = new ConnectionDocument { Credentials = { new Credential { Name = "Admin", Username = "x" } } };
        doc.Root.Children.Add(new Connection { Name = "old", Host = "old" });
        var vault = new DpapiCredentialVault(Path.Combine(data, "vault.dat"));
        var hosts = new KnownHostsStore(Path.Combine(data, "known_hosts.json"));

        Assert.Equal(DtsxReadOutcome.Ok, DtsxFile.TryRead(File.ReadAllBytes(file), "pw", out var payload));
        // The second argument is false because the target already holds "old". The existing
        // credential names are passed so the imported "admin" clashes with "Admin" regardless of
        // case. The key lookup returns the bytes already under keys, or null when there are none.
        var result = DtsxImporter.Build(payload!, doc.Root.Children.Count == 0, ImportRouting.SourceName(file),
            new DateOnly(2026, 12, 18), doc.Credentials.Select(c => c.Name).ToList(),
            name => File.Exists(Path.Combine(keysDir, name)) ? File.ReadAllBytes(Path.Combine(keysDir, name)) : null, File.Exists);
        // Key files are written before Apply and are not part of what the failed attempt is
        // checked to undo.
        KeyFileWriter.WriteAll(keysDir, result.KeyFilesToWrite);
        IReadOnlyList<string> added = [];
        // The merge callback records which hosts it added, so the undo callback removes exactly
        // those and no host that was trusted before.
        bool Apply(bool commitSucceeds) => ImportApplier.Apply(doc, result, vault, () => commitSucceeds,
            () => added = hosts.MergeMissing(result.KnownHosts).Added, () => hosts.Remove(added));

        // A failed commit must leave the tree, the credential list, every imported vault entry and
        // the known hosts as they were.
        Assert.False(Apply(commitSucceeds: false));
        Assert.Equal(["old"], doc.Root.Children.Select(n => n.Name));
        Assert.Single(doc.Credentials);
        Assert.All(result.Secrets, s => Assert.Null(vault.Get(s.Name)));
        Assert.Null(hosts.Find("web", 22));

        // The same result is applied again, this time with a commit that succeeds.
        Assert.True(Apply(commitSucceeds: true));
        // Index 1 because the existing "old" connection stays first and the import is appended
        // after it.
        var imported = Assert.IsType<Folder>(doc.Root.Children[1]);
        Assert.Equal("export (imported 2026-12-18)", imported.Name);
        var web = (Connection)((Folder)imported.Children.Single()).Children.Single();
        var cred = doc.Credentials[1];
        // The clashing name gains " (2)", and the imported connection's saved-credential reference
        // points at that imported credential.
        Assert.Equal(("admin (2)", cred.Id), (cred.Name, web.SavedCredentialId));
        Assert.Equal("s3cret", vault.Get(VaultKeys.Password(cred.Id)));
        Assert.Equal("phrase", vault.Get(VaultKeys.KeyPassphrase(web.Id)));
        // The stored key path is resolved against the data folder and must lead to the bytes the
        // export carried.
        Assert.Equal([9, 8, 7], File.ReadAllBytes(KeyPaths.Resolve(web.Ssh.PrivateKeyPath, data)));
        Assert.Equal(host, hosts.Find("web", 22));
        Assert.Equal(1, result.Report.KeyFilesWritten);
    }

    [Theory]
    [InlineData("backup.DTSX", ImportFileKind.Dtsx)]
    [InlineData("servers.rtsz", ImportFileKind.RoyalDocument)]
    [InlineData("royal-export.json", ImportFileKind.RoyalHandOff)]
    [InlineData("notes.txt", ImportFileKind.Unsupported)]
    public void A_file_is_routed_to_its_importer_by_its_kind(string path, ImportFileKind kind) =>
        Assert.Equal(kind, ImportRouting.Classify(Path.Combine("C:", "Users", "me", path)));

    [Fact]
    public void A_royal_credential_key_file_counts_only_in_key_file_mode()
    {
        var document = new RoyalObject { ID = Guid.NewGuid(), Type = "RoyalDocument" };
        // Builds a one-connection export whose only connection has both a credential key file and
        // its own key path, and returns the key path it ends up with for the given
        // CredentialKeyMode.
        string KeyIn(int mode) => ((Connection)RoyalImporter.Build(new RoyalExport
        {
            Format = "dirtyts-royal-export", Version = 1, Document = document,
            Objects = [new RoyalObject { ID = Guid.NewGuid(), ParentID = document.ID, Type = "RoyalSSHConnection", Name = "s",
                URI = "s", CredentialKeyMode = mode, CredentialKeyFile = "credential.key", PrivateKeyPath = "own.key" }],
        }, _ => null, _ => true, new DateOnly(2026, 12, 18)).Root.Children.Single()).Ssh.PrivateKeyPath!;

        // Mode 1 takes the credential's key file; mode 0 keeps the connection's own key path.
        Assert.Equal("credential.key", KeyIn(1));
        Assert.Equal("own.key", KeyIn(0));
    }
}
