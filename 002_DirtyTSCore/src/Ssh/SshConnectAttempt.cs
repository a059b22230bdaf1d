namespace DirtyTS.Core.Ssh;

/// <summary>What happened during one SSH connect attempt that failed, as far as the exception does
/// not say it: whether it was cancelled, how the host key went, and whether the password had
/// already gone to the server.</summary>
public sealed record SshConnectAttempt(bool Cancelled, bool HasHostKeyMismatch, bool HostKeyRejected,
    bool HostKeyPromptShown, bool PasswordSent);
