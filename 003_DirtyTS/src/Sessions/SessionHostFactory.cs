/*
 * Picks the session host from the connection's type. The credential goes only to the RDP and SSH
 * hosts, and the known-hosts store and passphrase-save callback go only to SSH. Serial and local
 * hosts get the connection alone, and any other type throws NotSupportedException.
 */
using System;
using DirtyTS.Core.Model;
using DirtyTS.Core.Secrets;
using DirtyTS.Core.Ssh;

namespace DirtyTS.Sessions;

/// <summary>
/// What builds the host a tab runs in, and the only producer of <see cref="ConnectionType"/>-typed sessions
/// — so adding a type later is one arm, not a search for switch statements. The factory gets the injected
/// <see cref="KnownHostsStore"/> and the passphrase-save callback.
/// </summary>
public sealed class SessionHostFactory(KnownHostsStore knownHosts, Func<Guid, string, bool> saveKeyPassphrase)
{
    public ISessionHost Create(Connection c, ResolvedCredential cred) => c.Type switch
    {
        ConnectionType.Rdp => new RdpSessionHost(c, cred),
        ConnectionType.Ssh => new SshSessionHost(c, cred, knownHosts, saveKeyPassphrase),
        ConnectionType.Serial => new SerialSessionHost(c),
        ConnectionType.Local => new LocalSessionHost(c),
        var other => throw new NotSupportedException($"{other} sessions are not available in this build."),
    };
}
