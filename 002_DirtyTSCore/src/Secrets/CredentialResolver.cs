/*
 * Works out which credential a node uses and what a connection logs in with. A node's choice is
 * read in a fixed order: inheriting wins over an own credential, an own one over a saved (shared)
 * one; a node with none of them, or with a saved id that matches no shared credential, has none.
 * Inheriting walks up to the parent folder and reads its choice the same way, so a credential can
 * come from any ancestor; the root inheriting from nothing has none. Passwords are read from the
 * vault under the credential's id, the SSH key passphrase under the connection's id.
 */
using DirtyTS.Core.Model;
using DirtyTS.Core.Storage;
using DirtyTS.Core.Tree;

namespace DirtyTS.Core.Secrets;

/// <summary>
/// Where a node's credential comes from: the <paramref name="Credential"/> (null for none), whether
/// it is a shared one from the document's list, and the folder that chose it (null when the node
/// chose it itself and is a connection).
/// </summary>
public sealed record CredentialSource(Credential? Credential, bool IsShared, Folder? FromFolder);

/// <summary>Resolves credentials through folder inheritance and the vault.</summary>
public static class CredentialResolver
{
    /// <summary>
    /// What <paramref name="connection"/> logs in with: the username of the credential it
    /// resolves to and that credential's password from the vault, the RDP domain, and for SSH the
    /// key file (resolved against <paramref name="dataRoot"/>) with its passphrase from the vault.
    /// </summary>
    public static ResolvedCredential Resolve(Connection connection, ConnectionDocument document, TreeIndex index,
        ICredentialVault vault, string dataRoot)
    {
        var credential = Describe(connection, index, document.Credentials).Credential;
        var password = credential is null ? null : vault.Get(VaultKeys.Password(credential.Id));
        string? domain = null, keyPath = null, passphrase = null;
        if (connection.Type == ConnectionType.Rdp)
        {
            domain = connection.Rdp.Domain;
        }
        else if (connection.Type == ConnectionType.Ssh && !string.IsNullOrWhiteSpace(connection.Ssh.PrivateKeyPath))
        {
            keyPath = KeyPaths.Resolve(connection.Ssh.PrivateKeyPath, dataRoot);
            passphrase = vault.Get(VaultKeys.KeyPassphrase(connection.Id));
        }
        return new ResolvedCredential(credential?.Username, password, domain, keyPath, passphrase);
    }

    /// <summary>
    /// Which credential <paramref name="node"/> ends up with, following inheritance up through its
    /// folders in <paramref name="index"/>, and who chose it.
    /// </summary>
    public static CredentialSource Describe(TreeNode node, TreeIndex index, IReadOnlyList<Credential> credentials)
    {
        var current = node;
        // Each step goes to a parent, so the walk ends at the root; the visited set only guards a
        // tree that lists a folder inside itself.
        var visited = new HashSet<Guid>();
        while (current is not null && visited.Add(current.Id))
        {
            if (current.InheritCredential)
            {
                current = index.ParentOf(current.Id);
                continue;
            }
            var chooser = current as Folder;
            if (current.OwnCredential is { } own) return new CredentialSource(own, false, chooser);
            if (current.SavedCredentialId is { } id)
            {
                var shared = credentials.FirstOrDefault(c => c.Id == id);
                return shared is null ? None : new CredentialSource(shared, true, chooser);
            }
            return None;
        }
        return None;
    }

    private static CredentialSource None => new(null, false, null);
}
