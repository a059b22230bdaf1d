/*
 * Tests DpapiCredentialVault on a real vault.dat and the credential logic built on it. The vault
 * tests show that a single write and a batch survive reopening without the secret text in the
 * file. They also show that an unreadable file is copied aside before being rewritten, and that
 * writes are refused when that copy fails. The resolver tests walk folder inheritance through a
 * TreeIndex to a saved credential and the vault, and show where inheritance stops. The last two
 * check when a typed-in credential outlives a fresh resolve, and which credential a prompted one
 * may be saved into.
 */
using DirtyTS.Core.Model;
using DirtyTS.Core.Secrets;
using DirtyTS.Core.Tree;
using Microsoft.Extensions.Time.Testing;

namespace DirtyTS.Core.Tests;

/// <summary>The vault in vault.dat, and how a connection's credential is resolved, chosen and saved.</summary>
public sealed class SecretsTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dts-sec-" + Guid.NewGuid().ToString("N"));
    private readonly string _vaultPath;

    public SecretsTests()
    {
        Directory.CreateDirectory(_dir);
        _vaultPath = Path.Combine(_dir, "vault.dat");
    }

    public void Dispose()
    {
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public void A_saved_password_is_read_back_after_reopening_the_vault()
    {
        var vault = new DpapiCredentialVault(_vaultPath);
        Assert.Equal(VaultStatus.NewFile, vault.Status);

        vault.Set("password:a", "s3cret-one");
        // One batch adds b and c and removes a, so after reopening only b and c remain.
        vault.ApplyBatch([new("password:b", "s3cret-two"), new("password:c", "three")], ["password:a"]);

        var reopened = new DpapiCredentialVault(_vaultPath);
        Assert.Equal(VaultStatus.Loaded, reopened.Status);
        Assert.Null(reopened.Get("password:a"));
        Assert.Equal("s3cret-two", reopened.Get("password:b"));
        Assert.Equal("three", reopened.Get("password:c"));
        // The raw file text must not contain the secrets that were written.
        Assert.DoesNotContain("s3cret", File.ReadAllText(_vaultPath));
    }

    [Fact]
    public void An_unreadable_vault_is_copied_aside_and_then_written_afresh()
    {
        // Four bytes that the vault cannot read.
        File.WriteAllBytes(_vaultPath, [1, 2, 3, 4]);

        var vault = new DpapiCredentialVault(_vaultPath);

        Assert.Equal(VaultStatus.Unreadable, vault.Status);
        // The original bytes are kept unchanged at BackupPath.
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(vault.BackupPath!));
        vault.Set("password:a", "new");
        // A fresh vault on the same path reads the new entry, so the file was rewritten in a
        // readable form.
        Assert.Equal("new", new DpapiCredentialVault(_vaultPath).Get("password:a"));
    }

    [Fact]
    public void An_unreadable_vault_that_cannot_be_copied_refuses_writes()
    {
        File.WriteAllBytes(_vaultPath, [1, 2, 3, 4]);
        // A fixed clock makes the backup name predictable, so the test can occupy it in advance.
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 3, 2, 9, 30, 0, TimeSpan.Zero));
        // A folder already standing where the copy would go makes the copy fail.
        Directory.CreateDirectory(_vaultPath + ".unreadable-20260302-093000");

        var vault = new DpapiCredentialVault(_vaultPath, time);

        Assert.Equal(VaultStatus.Unreadable, vault.Status);
        // With no copy made, BackupPath is null, writes throw, and the unreadable original stays
        // in place.
        Assert.Null(vault.BackupPath);
        Assert.Throws<VaultWriteRefusedException>(() => vault.Set("password:a", "new"));
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(_vaultPath));
    }

    [Fact]
    public void A_connection_resolves_its_credential_through_folder_inheritance_and_the_vault()
    {
        var shared = new Credential { Name = "Lab admins", Username = "admin" };
        var doc = new ConnectionDocument { Credentials = [shared] };
        var lab = new Folder { Name = "Lab", SavedCredentialId = shared.Id };
        // Web inherits from Lab, which names the shared credential by ID.
        var web = new Folder { Name = "Web", InheritCredential = true };
        // Inheriting wins over the stale own credential it still carries.
        var ssh = new Connection
        {
            Name = "web1", Type = ConnectionType.Ssh, Host = "web1", InheritCredential = true,
            OwnCredential = new Credential { Username = "stale" },
            Ssh = new SshOptions { PrivateKeyPath = Path.Combine("keys", "id_ed25519") },
        };
        doc.Root.Children.Add(lab);
        lab.Children.Add(web);
        web.Children.Add(ssh);
        var vault = new DpapiCredentialVault(_vaultPath);
        vault.Set(VaultKeys.Password(shared.Id), "pw");
        vault.Set(VaultKeys.KeyPassphrase(ssh.Id), "phrase");
        // The index is built after every node has been added.
        var index = new TreeIndex(doc.Root);

        var resolved = CredentialResolver.Resolve(ssh, doc, index, vault, _dir);

        // The user name and password come from the shared credential and the domain is null. The
        // relative key path is combined with the folder passed in, and the passphrase is read
        // under the connection's own ID.
        Assert.Equal(new ResolvedCredential("admin", "pw", null, Path.Combine(_dir, "keys", "id_ed25519"), "phrase"), resolved);
        // Describe reports the shared credential, the flag true, and lab as the folder it came
        // from.
        Assert.Equal(new CredentialSource(shared, true, lab), CredentialResolver.Describe(ssh, index, doc.Credentials));
    }

    [Fact]
    public void Inheritance_stops_at_a_folder_that_chooses_none_or_a_missing_saved_credential()
    {
        var root = new Folder { Name = "Root", OwnCredential = new Credential { Username = "root-user" } };
        var none = new Folder { Name = "None" };
        var dangling = new Folder { Name = "Dangling", SavedCredentialId = Guid.NewGuid() };
        var underNone = new Connection { Type = ConnectionType.Rdp, InheritCredential = true };
        var underDangling = new Connection { Type = ConnectionType.Rdp, InheritCredential = true };
        var rootOwn = new Folder { Name = "Inherits", InheritCredential = true };
        root.Children.AddRange([none, dangling, rootOwn]);
        none.Children.Add(underNone);
        dangling.Children.Add(underDangling);
        var index = new TreeIndex(root);

        // A folder that chooses nothing ends the walk, so root's own credential is not reached.
        Assert.Null(CredentialResolver.Describe(underNone, index, []).Credential);
        // A saved-credential ID missing from the empty list also ends the walk without a
        // credential.
        Assert.Null(CredentialResolver.Describe(underDangling, index, []).Credential);
        // rootOwn inherits root's own credential directly. The flag is false here, for an own
        // credential, where above it was true for a saved one.
        Assert.Equal(new CredentialSource(root.OwnCredential, false, root), CredentialResolver.Describe(rootOwn, index, []));
    }

    [Fact]
    public void Typed_credential_is_kept_while_the_tree_is_unchanged_and_dropped_once_it_changes()
    {
        var tree = new ResolvedCredential("admin", null, "CORP", null, null);
        var prompted = new PromptedCredential("alice", "typed", tree);

        // The prompt was taken against tree, so its user name and password are used, with tree's
        // domain CORP filling the gap.
        var (used, kept) = CredentialPrecedence.Choose(tree, prompted);
        Assert.Equal(new ResolvedCredential("alice", "typed", "CORP", null, null), used);
        Assert.Same(prompted, kept);

        // The same values resolved afresh still count as unchanged.
        Assert.Same(prompted, CredentialPrecedence.Choose(tree with { }, prompted).Item2);

        var edited = tree with { Password = "saved-since" };
        // Once the resolved values differ, they are used as they are and the prompted credential
        // is dropped.
        Assert.Equal((edited, (PromptedCredential?)null), CredentialPrecedence.Choose(edited, prompted));
        // Without a prompt, the resolved values pass through unchanged.
        Assert.Equal((tree, (PromptedCredential?)null), CredentialPrecedence.Choose(tree, null));
    }

    [Fact]
    public void A_prompted_credential_is_saved_into_the_used_credential_only_when_the_username_matches()
    {
        var shared = new Credential { Name = "Admins", Username = "admin" };
        var own = new Credential { Username = "me" };
        var folder = new Folder { SavedCredentialId = shared.Id };
        var inherits = new Connection { Type = ConnectionType.Rdp, InheritCredential = true };
        var owns = new Connection { Type = ConnectionType.Rdp, OwnCredential = own };
        var none = new Connection { Type = ConnectionType.Rdp };
        folder.Children.AddRange([inherits, owns, none]);
        var root = new Folder();
        root.Children.Add(folder);
        var index = new TreeIndex(root);
        List<Credential> credentials = [shared];

        // The inherited shared credential is picked when the typed user name equals its own.
        Assert.Same(shared, CredentialSaveTarget.Pick(inherits, index, credentials, "admin"));
        Assert.Null(CredentialSaveTarget.Pick(inherits, index, credentials, "someone-else"));
        // The connection's own credential is picked even though the user names differ.
        Assert.Same(own, CredentialSaveTarget.Pick(owns, index, credentials, "someone-else"));
        // A connection with no credential has no target to save into.
        Assert.Null(CredentialSaveTarget.Pick(none, index, credentials, "admin"));
    }
}
