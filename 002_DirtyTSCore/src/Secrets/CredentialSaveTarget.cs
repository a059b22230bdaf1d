/*
 * Picks where a username and password typed at a connection's prompt are saved.
 */
using DirtyTS.Core.Model;
using DirtyTS.Core.Tree;

namespace DirtyTS.Core.Secrets;

/// <summary>Where a prompted credential is saved.</summary>
public static class CredentialSaveTarget
{
    /// <summary>
    /// The existing credential to save into, or null when the connection should get a new own
    /// credential. The connection's own credential is always the target when it is the one in
    /// use. A credential it inherits or shares is the target only when the typed
    /// <paramref name="username"/> is the one it holds, so filling in its missing password
    /// changes no login for the other connections that use it; a different username gets the
    /// connection its own.
    /// </summary>
    public static Credential? Pick(Connection connection, TreeIndex index, IReadOnlyList<Credential> credentials, string username)
    {
        var source = CredentialResolver.Describe(connection, index, credentials);
        if (source.Credential is not { } used) return null;
        if (!connection.InheritCredential && ReferenceEquals(used, connection.OwnCredential)) return used;
        return string.Equals(used.Username, username, StringComparison.Ordinal) ? used : null;
    }
}
