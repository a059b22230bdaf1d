/*
 * Sorts a failed SSH connect into the kinds the session host reports differently. The order
 * matters: a cancellation hides whatever the teardown made the connect throw, a host key problem
 * outranks the kex failure it causes, a refusal raised before connecting is reported as it is,
 * and anything that went wrong after the password was sent counts as an authentication failure,
 * so it is never retried with the same password.
 */
using Renci.SshNet.Common;
using DirtyTS.Core.Sessions;

namespace DirtyTS.Core.Ssh;

/// <summary>Classifies failed SSH connects.</summary>
public static class SshConnectFailure
{
    /// <summary>The kind of failure <paramref name="ex"/> is, given what the attempt recorded.</summary>
    public static SshConnectFailureKind Classify(SshConnectAttempt attempt, Exception ex)
    {
        if (attempt.Cancelled) return SshConnectFailureKind.Cancelled;
        if (attempt.HasHostKeyMismatch) return SshConnectFailureKind.HostKeyChanged;
        if (attempt.HostKeyRejected) return SshConnectFailureKind.HostKeyNotTrusted;
        if (Find<SessionRefusedException>(ex) is not null) return SshConnectFailureKind.Refused;
        if (Find<SessionAuthException>(ex) is not null || Find<SshAuthenticationException>(ex) is not null
            || attempt.PasswordSent)
            return SshConnectFailureKind.AuthFailed;
        // The server gave up waiting while the user read the host key prompt.
        if (attempt.HostKeyPromptShown) return SshConnectFailureKind.HostKeyPromptExpired;
        return SshConnectFailureKind.Network;
    }

    /// <summary>The first exception of type <typeparamref name="T"/> in <paramref name="ex"/> or
    /// the exceptions inside it, depth first; null when there is none.</summary>
    public static T? Find<T>(Exception? ex) where T : Exception
    {
        switch (ex)
        {
            case null:
                return null;
            case T match:
                return match;
            case AggregateException aggregate:
                foreach (var inner in aggregate.InnerExceptions)
                    if (Find<T>(inner) is { } found) return found;
                return null;
            default:
                return Find<T>(ex.InnerException);
        }
    }
}
