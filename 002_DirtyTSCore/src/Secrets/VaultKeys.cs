/*
 * The names secrets are stored under in the vault. A password belongs to a credential (a saved
 * one or a node's own), a key passphrase to the SSH connection whose key it opens; both are keyed
 * by that id, so renaming or moving anything never moves a secret. Below lists every key a subtree
 * can hold, so deleting the subtree can purge its secrets.
 */
using DirtyTS.Core.Model;

namespace DirtyTS.Core.Secrets;

/// <summary>Builds the vault keys of passwords and key passphrases.</summary>
public static class VaultKeys
{
    /// <summary>The key of a credential's password (saved or own credential).</summary>
    public static string Password(Guid credentialId) => "password:" + credentialId.ToString("D");

    /// <summary>The key of the passphrase of a connection's private key.</summary>
    public static string KeyPassphrase(Guid connectionId) => "passphrase:" + connectionId.ToString("D");

    /// <summary>
    /// Every key a secret of <paramref name="node"/> or anything below it may be stored under: each
    /// own credential's password and each connection's key passphrase. Saved credentials are shared
    /// by the whole tree, so their passwords are not listed. A key may hold nothing in the vault.
    /// </summary>
    public static IEnumerable<string> Below(TreeNode node)
    {
        if (node.OwnCredential is { } own) yield return Password(own.Id);
        if (node is Connection c) yield return KeyPassphrase(c.Id);
        if (node is Folder f)
            foreach (var child in f.Children)
                foreach (var key in Below(child))
                    yield return key;
    }
}
