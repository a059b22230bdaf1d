/*
 * Lists the reasons an SSH connection attempt can end without a session.
 */
namespace DirtyTS.Core.Ssh
{
    public enum SshConnectFailureKind
    {
        Cancelled,
        HostKeyChanged,
        HostKeyNotTrusted,
        HostKeyPromptExpired,
        Refused,
        AuthFailed,
        Network
    }
}
