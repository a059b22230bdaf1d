using DirtyTS.Core.Sessions;

namespace DirtyTS.Core.Ssh;

/// <summary>Why a live SSH shell ended.</summary>
public static class SshDropClassifier
{
    /// <summary>A shell stream that ended cleanly was closed by the server (the shell exited); a
    /// transport fault, or a read that failed, is a lost link.</summary>
    public static DropReason Classify(bool streamEnded, bool transportError) =>
        streamEnded && !transportError ? DropReason.RemoteEnded : DropReason.Network;
}
