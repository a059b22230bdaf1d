namespace DirtyTS.Sessions;

/// <summary>The key a host presented next to the one stored for it.</summary>
public sealed record HostKeyMismatchInfo(
    string Host,
    int Port,
    string TrustedKeyType,
    string TrustedFingerprint,
    string PresentedKeyType,
    string PresentedFingerprint);
